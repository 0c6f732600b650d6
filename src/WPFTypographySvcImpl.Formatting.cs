using System;
using System.Collections.Generic;

using System.Windows.Media.TextFormatting;

using ManagedWPFTypography;

unsafe partial class WPFTypographySvcImpl
{
  // FormatLine refuses an infinite paragraph width; the paragraph does not wrap (NoWrap), so the
  // width itself breaks no line.
  const double ParagraphWidth = 1000000.0;

  ~WPFTypographySvcImpl()
  {
    Dispose(false);
  }

  /// <summary>
  /// The run that holds the index, from the index to the run's end. Empty runs are passed over.
  /// The characters are the run's own: its memory outlives the formatting.
  /// </summary>
  public override TextRun GetTextRun(int textSourceCharacterIndex)
  {
    int runStart = 0;
    foreach(var run in m_activeRuns)
    {
      TextRunImpl * pRun = (TextRunImpl *) run.ToPointer();
      int runLength = (int) NativeMethods.GetTextRunTextLength(pRun);
      if (textSourceCharacterIndex < runStart + runLength)
      {
        int offset = textSourceCharacterIndex - runStart;
        char * text = Module1.GetStringBuffer((std.NativeString *)((nint) pRun + 4));
        return new TextCharacters(text + offset, runLength - offset, Module1.GetTextRunProperties(pRun));
      }
      runStart += runLength;
    }
    return new TextEndOfParagraph(1);
  }

  /// <summary>
  /// The characters of the run that holds the index before the limit, from that run's start up to
  /// the limit, with that run's culture.
  /// </summary>
  public override TextSpan<CultureSpecificCharacterBufferRange> GetPrecedingText(int textSourceCharacterIndexLimit)
  {
    int runStart = 0;
    foreach(var run in m_activeRuns)
    {
      TextRunImpl * pRun = (TextRunImpl *) run.ToPointer();
      int runLength = (int) NativeMethods.GetTextRunTextLength(pRun);
      if (textSourceCharacterIndexLimit > runStart && textSourceCharacterIndexLimit <= runStart + runLength)
      {
        int length = textSourceCharacterIndexLimit - runStart;
        char * text = Module1.GetStringBuffer((std.NativeString *)((nint) pRun + 4));
        CharacterBufferRange characters = new CharacterBufferRange(text, length);
        return new TextSpan<CultureSpecificCharacterBufferRange>(length, new CultureSpecificCharacterBufferRange(Module1.GetTextRunProperties(pRun).CultureInfo, characters));
      }
      runStart += runLength;
    }
    return new TextSpan<CultureSpecificCharacterBufferRange>(0, new CultureSpecificCharacterBufferRange(null, CharacterBufferRange.Empty));
  }

  /// <summary>
  /// Shapes the active runs as one paragraph and fills the shaping output with a native glyph run
  /// for each glyph run WPF gives. False when there is no text.
  /// </summary>
  public bool ReformatText()
  {
    NativeMethods.ClearShapingOutput(m_shapingOutput);
    int totalLength = (int) TotalLength();
    if (totalLength == 0)
    {
      return false;
    }

    using (TextFormatter formatter = TextFormatter.Create())
    {
      TextParagraphProperties paragraphProperties = Module1.GetParagraphProperties(m_paragraphProperties);
      int index = 0;
      while (index < totalLength)
      {
        using (TextLine line = formatter.FormatLine(this, index, ParagraphWidth, paragraphProperties, null))
        {
          // A line with nothing to draw gives no glyph runs (null).
          IEnumerable<IndexedGlyphRun> glyphRuns = line.GetIndexedGlyphRuns();
          if (glyphRuns != null)
          {
            foreach(IndexedGlyphRun indexedRun in glyphRuns)
            {
              AppendShapedRun(indexedRun);
            }
          }
          index += line.Length;
        }
      }
    }
    return true;
  }

  /// <summary>
  /// Copies one WPF glyph run into a new native GlyphRun and appends it to the shaping output.
  /// Where WPF gives no offsets, cluster map or caret stops, they are zeros, character i to glyph
  /// i, and all true.
  /// </summary>
  void AppendShapedRun(IndexedGlyphRun indexedRun)
  {
    var wpfRun = indexedRun.GlyphRun;
    int glyphCount = wpfRun.GlyphIndices.Count;
    int characterCount = indexedRun.TextSourceLength;

    GlyphRun * pRun = (GlyphRun *) NativeMethods.New((uint) sizeof(GlyphRun));
    *pRun = default;
    Module1.SetGlyphRunIndex(pRun, (uint) indexedRun.TextSourceCharacterIndex);
    *(int *)((nint) pRun + 8) = glyphCount;
    *(int *)((nint) pRun + 12) = characterCount;

    double * advances = (double *) NativeMethods.New((uint) (glyphCount * sizeof(double)));
    double * offsets = (double *) NativeMethods.New((uint) (glyphCount * 2 * sizeof(double)));
    ushort * glyphIndices = (ushort *) NativeMethods.New((uint) (glyphCount * sizeof(ushort)));
    for (int i = 0; i < glyphCount; i++)
    {
      advances[i] = wpfRun.AdvanceWidths[i];
      offsets[2 * i] = wpfRun.GlyphOffsets != null ? wpfRun.GlyphOffsets[i].X : 0.0;
      offsets[2 * i + 1] = wpfRun.GlyphOffsets != null ? wpfRun.GlyphOffsets[i].Y : 0.0;
      glyphIndices[i] = wpfRun.GlyphIndices[i];
    }

    IList<ushort> wpfClusterMap = wpfRun.ClusterMap;
    ushort * clusterMap = (ushort *) NativeMethods.New((uint) (characterCount * sizeof(ushort)));
    for (int i = 0; i < characterCount; i++)
    {
      clusterMap[i] = wpfClusterMap != null && i < wpfClusterMap.Count ? wpfClusterMap[i] : (ushort) i;
    }

    IList<bool> wpfCaretStops = wpfRun.CaretStops;
    bool * caretStops = (bool *) NativeMethods.New((uint) (characterCount + 1));
    for (int i = 0; i <= characterCount; i++)
    {
      caretStops[i] = wpfCaretStops == null || i >= wpfCaretStops.Count || wpfCaretStops[i];
    }

    *(int *)((nint) pRun + 16) = (int) advances;
    *(int *)((nint) pRun + 20) = (int) offsets;
    *(int *)((nint) pRun + 32) = (int) glyphIndices;
    *(int *)((nint) pRun + 36) = (int) clusterMap;
    *(int *)((nint) pRun + 40) = (int) caretStops;
    Module1.SetBidiLevel(pRun, wpfRun.BidiLevel);

    // A fallback font shaped the run when its glyphs come from another font file than the one
    // the run's own typeface resolves to.
    System.Windows.Media.GlyphTypeface runGlyphTypeface;
    System.Windows.Media.Typeface runTypeface = GetTextRun(indexedRun.TextSourceCharacterIndex).Properties.Typeface;
    Module1.SetIsFontFallback(pRun, !runTypeface.TryGetGlyphTypeface(out runGlyphTypeface) || runGlyphTypeface.FontUri != wpfRun.GlyphTypeface.FontUri);

    Module1.AppendGlyphRun((std.GlyphRunList *)((nint) m_shapingOutput + 4), &pRun);
  }

  /// <summary>
  /// Frees what the constructor and NewTextRun made. Each pointer is nulled, so a second call does
  /// nothing.
  /// </summary>
  unsafe void InternalDispose(bool disposing)
  {
    // The run lists are null when the constructor threw before it made them; the finalizer still
    // runs then.
    if (m_activeRuns != null)
    {
      ReleaseTextRuns();
    }
    if (m_paragraphProperties != null)
    {
      Module1.GetParagraphProperties(m_paragraphProperties).Dispose();
      Module1.FreeParagraphHandle((ParagraphHandle *)((nint) m_paragraphProperties + 8));
      NativeMethods.Delete(m_paragraphProperties);
      m_paragraphProperties = null;
    }
    if (m_shapingOutput != null)
    {
      NativeMethods.ClearShapingOutput(m_shapingOutput);
      NativeMethods.Delete(m_shapingOutput);
      m_shapingOutput = null;
    }
  }
}
