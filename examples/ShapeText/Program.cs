/*
 * Drives the typography service as a native host would, through raw pointers into fixed x86
 * layouts. AddRun creates each run through the service and then sets its text, family, size and
 * weight. After ReformatText2 succeeds, Main reads the shaping output's glyph-run list by offset
 * and prints each run. The finally block tears the service down in two steps, which also covers
 * the early return.
 */
using System;
using System.Windows;

using ManagedWPFTypography;

// Does the native host's part: creates the service, sets the paragraph direction, adds two runs,
// shapes them and prints the glyph runs. It needs .NET Framework 4.8 with WPF, as a 32-bit process.
unsafe static class Program
{
  static TextRunImpl * AddRun(WPFTypographySvc * service, string text, string family, double size, int weight)
  {
    TextRunImpl * run = (TextRunImpl *) Module1.CreateTextRunInterface(service);
    // The strings stay pinned only for the two setter calls inside this block.
    fixed (char * pText = text)
    fixed (char * pFamily = family)
    {
      Module1.SetTextRunText(run, pText);
      Module1.SetFontFamily(run, pFamily);
    }
    Module1.SetFontSize(run, size);
    Module1.SetFontWeight(run, weight);
    return run;
  }

  static void Main()
  {
    WPFTypographySvc * service = (WPFTypographySvc *) NativeMethods.New((uint) sizeof(WPFTypographySvc));
    NativeMethods.ConstructService(service);
    try
    {
      Module1.SetParagraphDirection((ParagraphPropertiesImpl *) Module1.GetParagraphPropertiesInterface(service), FlowDirection.LeftToRight);
      // Kerning (flag 108) on the first run, slashed zero (flag 110) on the second.
      Module1.SetTextRunFlag108(AddRun(service, "AVATAR Wave ", "Times New Roman", 24.0, 400));
      Module1.SetTextRunFlag110(AddRun(service, "2010", "Consolas", 18.0, 700));

      if (!Module1.ReformatText2(service))
      {
        Console.WriteLine("No text to shape.");
        return;
      }

      ShapingOutput * output = (ShapingOutput *) Module1.GetShapingOutputInterface(service);
      uint runCount = Module1.GetShapingGlyphCount(output);
      Console.WriteLine("glyph runs: " + runCount);
      // The GlyphRunList sits at +4 of the output, and its first field is the begin pointer, read
      // as a 4-byte x86 pointer.
      nint runs = *(int *)((nint) output + 4);
      for (uint i = 0; i < runCount; i++)
      {
        // Entries are 4-byte GlyphRun pointers, so with i = 2 the entry is read at runs + 8.
        GlyphRun * run = (GlyphRun *) *(int *)(runs + 4 * i);
        uint glyphCount = Module1.GetGlyphCount(run);
        double * advances = Module1.GetGlyphAdvances(run);
        string[] widths = new string[glyphCount];
        for (uint g = 0; g < glyphCount; g++)
        {
          widths[g] = advances[g].ToString("0.##");
        }
        Console.WriteLine("run {0}: text index {1}, glyphs {2}, bidi level {3}, fallback {4}, advances {5}",
          i, Module1.GetGlyphRunIndex(run), glyphCount, Module1.GetBidiLevel(run), Module1.IsFontFallback(run), string.Join(" ", widths));
      }
    }
    finally
    {
      // DestroyService disposes the implementation and frees the handle at +4, and only then can
      // Delete release the 8-byte block.
      NativeMethods.DestroyService(service);
      NativeMethods.Delete(service);
    }
  }
}
