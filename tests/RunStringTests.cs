/*
 * Builds a bare native run and sets its text and family through Module1. It checks that each value
 * comes back with the right length and a terminating zero, whether it is stored inline or on the
 * heap, and then frees the run.
 */
using ManagedWPFTypography;
using Xunit;

public unsafe class RunStringTests
{
  // The native part of NativeMethods.ConstructTextRun (whose WPF types cannot load here):
  // allocated, zeroed, both strings reset.
  static TextRunImpl* NewRun()
  {
    TextRunImpl* run = (TextRunImpl*)Module1.@new((uint)sizeof(TextRunImpl));
    *run = default;
    Module1.ResetStringBuffer(Text(run));
    Module1.ResetStringBuffer(Family(run));
    return run;
  }

  static std.NativeString* Text(TextRunImpl* run)
  {
    return (std.NativeString*)((nint)run + 4);
  }

  static std.NativeString* Family(TextRunImpl* run)
  {
    return (std.NativeString*)((nint)run + 32);
  }

  static string Read(std.NativeString* s)
  {
    // Reads exactly the stored length from +16; the assert then checks that the character just
    // past it is the terminating zero.
    string text = new string(Module1.GetStringBuffer(s), 0, *(int*)((nint)s + 16));
    Assert.Equal(0, Module1.GetStringBuffer(s)[text.Length]);
    return text;
  }

  static void SetText(TextRunImpl* run, string text)
  {
    fixed (char* p = text)
    {
      Module1.SetTextRunText(run, p);
    }
  }

  [Fact]
  public void TextAndFamilyHoldWhatWasSetAcrossTheInlineAndHeapBuffers()
  {
    TextRunImpl* run = NewRun();
    try
    {
      fixed (char* family = "Segoe UI Symbol")
      {
        Module1.SetFontFamily(run, family);
      }
      // "short" and "tiny" fit inline, while "longer than seven" needs the heap. The order goes
      // inline, heap, inline, empty, so shrinking after a heap buffer is covered.
      foreach (string text in new[] { "short", "longer than seven", "tiny", "" })
      {
        SetText(run, text);
        Assert.Equal((uint)text.Length, Module1.GetTextRunTextLength(run));
        Assert.Equal(text, Read(Text(run)));
      }
      Assert.Equal("Segoe UI Symbol", Read(Family(run)));

      // A substring of the run's own text, on the heap and inline.
      SetText(run, "the quick brown fox");
      // The source overlaps the destination: skipping 10 characters of the 19-character heap text
      // leaves "brown fox", 9 characters.
      Module1.SetTextRunText(run, Module1.GetStringBuffer(Text(run)) + 10);
      Assert.Equal("brown fox", Read(Text(run)));
      Assert.Equal(9u, Module1.GetTextRunTextLength(run));
      SetText(run, "abcdef");
      // The same overlap inside the inline buffer: "abcdef" starting at offset 2 leaves "cdef".
      Module1.SetTextRunText(run, Module1.GetStringBuffer(Text(run)) + 2);
      Assert.Equal("cdef", Read(Text(run)));
      Assert.Equal("Segoe UI Symbol", Read(Family(run)));
    }
    finally
    {
      // Both strings are reset before the block is deleted, as DestroyTextRun does.
      Module1.ResetStringBuffer(Text(run));
      Module1.ResetStringBuffer(Family(run));
      Module1.delete(run);
    }
  }
}
