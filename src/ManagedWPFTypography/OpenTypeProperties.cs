/*
 * Exposes the OpenType features of a text run as read-only overrides. Every read passes the shared
 * m_nativeProperties pointer to a Module1 accessor. Nothing is cached here, so each getter returns
 * whatever the native setters last stored. The boolean features each map to one flag number, the
 * settings to accessors that return the WPF enum type, and the alternates to int accessors. No
 * getter changes state, and none depends on the order of calls.
 */
using System.Windows;
using System.Windows.Media.TextFormatting;
namespace ManagedWPFTypography
{
  // Every typographic feature is read from the native run through Module1. The host turns a
  // feature on with its flag setter:
  //   SetTextRunFlag100 CapitalSpacing, 101 CaseSensitiveForms, 102 ContextualAlternates,
  //   103 ContextualLigatures, 104 DiscretionaryLigatures, 105 EastAsianExpertForms,
  //   106 HistoricalForms, 107 HistoricalLigatures, 108 Kerning, 109 MathematicalGreek,
  //   110 SlashedZero, 111 StandardLigatures, 112 to 131 StylisticSet1 to StylisticSet20.
  // The settings and alternates have setters of their own: SetFontVariant, SetFontCapital,
  // SetFontFraction, SetNumeralStyle, SetNumeralAlignment, SetEastAsianWidths,
  // SetEastAsianLanguage, SetSwashes (StandardSwashes), SetSwashVariants (ContextualSwashes),
  // SetStylisticAlternates and SetAnnotationAlternates.
  unsafe partial class OpenTypeProperties
  {
    /// <summary>
    /// Each getter passes m_nativeProperties straight on without a null check, so the pointer must
    /// stay valid for as long as these properties can be read.
    /// </summary>
    override public bool CapitalSpacing
    {
      get
      {
        return Module1.IsTextRunFlag100(m_nativeProperties);
      }
    }
    override public bool CaseSensitiveForms
    {
      get
      {
        return Module1.IsTextRunFlag101(m_nativeProperties);
      }
    }
    override public bool ContextualAlternates
    {
      get
      {
        return Module1.IsTextRunFlag102(m_nativeProperties);
      }
    }
    override public bool ContextualLigatures
    {
      get
      {
        return Module1.IsTextRunFlag103(m_nativeProperties);
      }
    }
    override public bool DiscretionaryLigatures
    {
      get
      {
        return Module1.IsTextRunFlag104(m_nativeProperties);
      }
    }
    override public bool EastAsianExpertForms
    {
      get
      {
        return Module1.IsTextRunFlag105(m_nativeProperties);
      }
    }
    override public bool HistoricalForms
    {
      get
      {
        return Module1.IsTextRunFlag106(m_nativeProperties);
      }
    }
    override public bool HistoricalLigatures
    {
      get
      {
        return Module1.IsTextRunFlag107(m_nativeProperties);
      }
    }
    /// <summary>
    /// The flag numbers follow the property order from 100 upward with no gaps: Kerning is the
    /// ninth boolean, so it reads flag 108.
    /// </summary>
    override public bool Kerning
    {
      get
      {
        return Module1.IsTextRunFlag108(m_nativeProperties);
      }
    }
    override public bool MathematicalGreek
    {
      get
      {
        return Module1.IsTextRunFlag109(m_nativeProperties);
      }
    }
    override public bool SlashedZero
    {
      get
      {
        return Module1.IsTextRunFlag110(m_nativeProperties);
      }
    }
    /// <summary>
    /// This is the last of the twelve named flags, and the stylistic sets continue directly at 112.
    /// </summary>
    override public bool StandardLigatures
    {
      get
      {
        return Module1.IsTextRunFlag111(m_nativeProperties);
      }
    }
    /// <summary>
    /// Stylistic set N reads flag 111 + N; for example, StylisticSet9 reads 111 + 9 = 120.
    /// </summary>
    override public bool StylisticSet1
    {
      get
      {
        return Module1.IsTextRunFlag112(m_nativeProperties);
      }
    }
    override public bool StylisticSet2
    {
      get
      {
        return Module1.IsTextRunFlag113(m_nativeProperties);
      }
    }
    override public bool StylisticSet3
    {
      get
      {
        return Module1.IsTextRunFlag114(m_nativeProperties);
      }
    }
    override public bool StylisticSet4
    {
      get
      {
        return Module1.IsTextRunFlag115(m_nativeProperties);
      }
    }
    override public bool StylisticSet5
    {
      get
      {
        return Module1.IsTextRunFlag116(m_nativeProperties);
      }
    }
    override public bool StylisticSet6
    {
      get
      {
        return Module1.IsTextRunFlag117(m_nativeProperties);
      }
    }
    override public bool StylisticSet7
    {
      get
      {
        return Module1.IsTextRunFlag118(m_nativeProperties);
      }
    }
    override public bool StylisticSet8
    {
      get
      {
        return Module1.IsTextRunFlag119(m_nativeProperties);
      }
    }
    override public bool StylisticSet9
    {
      get
      {
        return Module1.IsTextRunFlag120(m_nativeProperties);
      }
    }
    override public bool StylisticSet10
    {
      get
      {
        return Module1.IsTextRunFlag121(m_nativeProperties);
      }
    }
    override public bool StylisticSet11
    {
      get
      {
        return Module1.IsTextRunFlag122(m_nativeProperties);
      }
    }
    override public bool StylisticSet12
    {
      get
      {
        return Module1.IsTextRunFlag123(m_nativeProperties);
      }
    }
    override public bool StylisticSet13
    {
      get
      {
        return Module1.IsTextRunFlag124(m_nativeProperties);
      }
    }
    override public bool StylisticSet14
    {
      get
      {
        return Module1.IsTextRunFlag125(m_nativeProperties);
      }
    }
    override public bool StylisticSet15
    {
      get
      {
        return Module1.IsTextRunFlag126(m_nativeProperties);
      }
    }
    override public bool StylisticSet16
    {
      get
      {
        return Module1.IsTextRunFlag127(m_nativeProperties);
      }
    }
    override public bool StylisticSet17
    {
      get
      {
        return Module1.IsTextRunFlag128(m_nativeProperties);
      }
    }
    override public bool StylisticSet18
    {
      get
      {
        return Module1.IsTextRunFlag129(m_nativeProperties);
      }
    }
    override public bool StylisticSet19
    {
      get
      {
        return Module1.IsTextRunFlag130(m_nativeProperties);
      }
    }
    /// <summary>
    /// Each flag has its own Module1 function rather than an index argument, so adding a feature
    /// flag means adding a new accessor, not just passing a new number.
    /// </summary>
    override public bool StylisticSet20
    {
      get
      {
        return Module1.IsTextRunFlag131(m_nativeProperties);
      }
    }
    /// <summary>
    /// The accessor already returns FontVariants, so no cast happens here. The stored value is
    /// handed over unchanged, even one that matches no named member of the enum.
    /// </summary>
    override public FontVariants Variants
    {
      get
      {
        return Module1.GetFontVariant(m_nativeProperties);
      }
    }
    override public FontCapitals Capitals
    {
      get
      {
        return Module1.GetFontCapital(m_nativeProperties);
      }
    }
    override public FontFraction Fraction
    {
      get
      {
        return Module1.GetFontFraction(m_nativeProperties);
      }
    }
    override public FontNumeralStyle NumeralStyle
    {
      get
      {
        return Module1.GetNumeralStyle(m_nativeProperties);
      }
    }
    override public FontNumeralAlignment NumeralAlignment
    {
      get
      {
        return Module1.GetNumeralAlignment(m_nativeProperties);
      }
    }
    override public FontEastAsianWidths EastAsianWidths
    {
      get
      {
        return Module1.GetEastAsianWidths(m_nativeProperties);
      }
    }
    override public FontEastAsianLanguage EastAsianLanguage
    {
      get
      {
        return Module1.GetEastAsianLanguage(m_nativeProperties);
      }
    }
    /// <summary>
    /// The alternates are plain ints returned without clamping or a range check, so 0 and negative
    /// values reach the caller exactly as stored.
    /// </summary>
    override public int StandardSwashes
    {
      get
      {
        return Module1.GetSwashes(m_nativeProperties);
      }
    }
    override public int ContextualSwashes
    {
      get
      {
        return Module1.GetSwashVariants(m_nativeProperties);
      }
    }
    override public int StylisticAlternates
    {
      get
      {
        return Module1.GetStylisticAlternates(m_nativeProperties);
      }
    }
    override public int AnnotationAlternates
    {
      get
      {
        // This is the fourth int alternate. Together with the seven enum settings and 32 boolean
        // flags, this part of the class exposes 43 getters, each a single native read.
        return Module1.GetAnnotationAlternates(m_nativeProperties);
      }
    }
  }
}
