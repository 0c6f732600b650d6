/*
 * Checks that the value lock is counted by scope: it can be entered only while the depth is above
 * zero.
 */
using Xunit;

public class ValueLockTests
{
  [Fact]
  public void TheLockExistsFromTheFirstScopeUntilTheLastClosesIt()
  {
    Assert.False(Module1.TryEnterValueLock());

    Assert.True(Module1.BeginValueLockScope());
    Assert.True(Module1.BeginValueLockScope());
    Assert.Equal(2, Module1.ValueLockDepth);
    Assert.True(Module1.TryEnterValueLock());
    Assert.True(Module1.TryExitValueLock());

    Module1.EndValueLockScope();
    // One scope is still open, so the managed value remains.
    Assert.True(Module1.HasManagedValue());
    Module1.EndValueLockScope();
    Assert.Equal(0, Module1.ValueLockDepth);
    Assert.False(Module1.HasManagedValue());
    Assert.False(Module1.TryEnterValueLock());
  }
}
