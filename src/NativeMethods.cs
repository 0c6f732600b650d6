using System;
using System.Runtime.InteropServices;
using System.Windows;

using ManagedWPFTypography;

/// <summary>
/// The native calls of the module: allocation, the constructors and destructors of the native
/// blocks, and the start of the service the host holds.
/// </summary>
internal unsafe static class NativeMethods
{
  /// <summary>
  /// Every path of the host goes through NativeMethods first, so the module starts here, before
  /// its first native call.
  /// </summary>
  static NativeMethods()
  {
    LanguageSupport languageSupport;
    Module1.AllocNativeLanguageSupport(&languageSupport);
    try
    {
      Module1.InitializeNativeModule(&languageSupport);
    }
    finally
    {
      Module1.FreeNativeLanguageSupport(&languageSupport);
    }
  }

  internal static void* New(uint size)
  {
    return Module1.@new(size);
  }

  internal static void Delete(void* p)
  {
    Module1.delete(p);
  }

  internal static uint GetTextRunTextLength(TextRunImpl* p)
  {
    return Module1.GetTextRunTextLength(p);
  }

  internal static ParagraphPropertiesImpl* ConstructParagraphProperties(ParagraphPropertiesImpl* p, WPFTypographySvcImpl owner)
  {
    *p = default;
    ParagraphHandle* handle = Module1.AllocParagraphHandle((ParagraphHandle*)((nint)p + 8));
    Module1.SetParagraphHandleTarget(handle, new ParagraphPropertiesManaged(p));
    Module1.SetParagraphDirection(p, FlowDirection.LeftToRight);
    return p;
  }

  internal static ShapingOutput* ConstructShapingOutput(ShapingOutput* p)
  {
    // Zeroed, the glyph-run list at +4 is empty: begin, end and capacity end are null.
    *p = default;
    return p;
  }

  /// <summary>
  /// Empty strings and the defaults of DefaultTextRunPropertiesManaged: Arial 12, normal weight
  /// and stretch, upright, en-US. Feature flags and settings stay 0.
  /// </summary>
  internal static TextRunImpl* ConstructTextRun(TextRunImpl* p, WPFTypographySvcImpl owner)
  {
    *p = default;
    Module1.ResetStringBuffer((std.NativeString*)((nint)p + 4));
    Module1.ResetStringBuffer((std.NativeString*)((nint)p + 32));
    fixed (char* family = "Arial")
    {
      Module1.SetFontFamily(p, family);
    }
    Module1.SetFontSize(p, 12.0);
    Module1.SetFontHinting(p, 12.0);
    Module1.SetFontWeight(p, 400);
    Module1.SetFontStretch(p, 5);
    Module1.SetCultureId(p, 1033);
    RunHandle* handle = Module1.AllocRunHandle((RunHandle*)((nint)p + 180));
    Module1.SetRunHandleTarget(handle, new TextRunPropertiesManaged(p));
    return p;
  }

  /// <summary>
  /// Releases what ConstructTextRun made; the block itself stays for reuse.
  /// </summary>
  internal static void DestroyTextRun(TextRunImpl* p)
  {
    Module1.GetTextRunProperties(p).Dispose();
    Module1.FreeRunHandle((RunHandle*)((nint)p + 180));
    Module1.ResetStringBuffer((std.NativeString*)((nint)p + 4));
    Module1.ResetStringBuffer((std.NativeString*)((nint)p + 32));
  }

  /// <summary>
  /// Frees each glyph run in the list, its five arrays first, and empties the list.
  /// </summary>
  internal static void ClearShapingOutput(ShapingOutput* p)
  {
    uint count = Module1.GetShapingGlyphCount(p);
    nint runs = *(int*)((nint)p + 4);
    for (uint i = 0; i < count; i++)
    {
      GlyphRun* run = (GlyphRun*)*(int*)(runs + 4 * i);
      Delete(Module1.GetGlyphAdvances(run));
      Delete(Module1.GetGlyphOffsets(run));
      Delete(Module1.GetGlyphCodes(run));
      Delete(Module1.GetClusterMap(run));
      Delete(Module1.GetGlyphFlags(run));
      Delete(run);
    }
    Module1.ClearGlyphRunList((std.GlyphRunList*)((nint)p + 4));
  }

  /// <summary>
  /// Stores a GC handle to a new WPFTypographySvcImpl at +4, as the Alloc*Handle functions store
  /// theirs. The four entry points in Module1 run on it.
  /// </summary>
  internal static WPFTypographySvc* ConstructService(WPFTypographySvc* t)
  {
    IntPtr handle = (IntPtr)GCHandle.Alloc(new WPFTypographySvcImpl());
    *(int*)((nint)t + 4) = (int)handle.ToPointer();
    return t;
  }

  internal static void DestroyService(WPFTypographySvc* t)
  {
    ServiceHandle* handle = (ServiceHandle*)((nint)t + 4);
    Module1.GetServiceImpl(handle).Dispose();
    Module1.FreeServiceHandle(handle);
  }
}
