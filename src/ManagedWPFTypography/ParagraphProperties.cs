/*
 * Adapts native paragraph and text-run records to WPF's TextFormatting property classes so the
 * formatter can query them. ParagraphPropertiesManaged reports fixed paragraph layout (left
 * aligned, no wrap, no indent) except flow direction, which it reads from the native paragraph,
 * and hands out one DefaultTextRunPropertiesManaged holding fixed Arial 12, white-on-black, en-us
 * defaults. TextRunPropertiesManaged derives from those defaults and replaces typeface, sizes and
 * culture with values read from a native run on every access, keeping only an OpenTypeProperties
 * object built at construction. Disposal cascades downward, but the native pointers are only
 * stored and never freed by these classes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Globalization;
namespace ManagedWPFTypography
{
  partial class ParagraphPropertiesManaged : TextParagraphProperties, IDisposable
  {
    /// <summary>
    /// Native paragraph record this wrapper reads from; Dispose never frees it, so its lifetime
    /// belongs to whoever passed it in.
    /// </summary>
    unsafe ParagraphPropertiesImpl * m_nativeProperties;
    DefaultTextRunPropertiesManaged m_defaultTextProperties;
    public unsafe ParagraphPropertiesManaged(ParagraphPropertiesImpl * nativeParagraphProperties)
    {
      m_nativeProperties = nativeParagraphProperties;
      // Created once per paragraph, so DefaultTextRunProperties returns the same instance on every
      // call and Dispose has exactly one object to release.
      m_defaultTextProperties = new DefaultTextRunPropertiesManaged();
    }

    override public TextRunProperties DefaultTextRunProperties
    {
      get
      {
        return m_defaultTextProperties;
      }
    }
    override public bool FirstLineInParagraph
    {
      get
      {
        return false;
      }
    }
    override public double Indent
    {
      get
      {
        return 0.0;
      }
    }
    override public double LineHeight
    {
      get
      {
        return 0.0;
      }
    }

    override public TextAlignment TextAlignment
    {
      get
      {
        return TextAlignment.Left;
      }
    }
    override public TextMarkerProperties TextMarkerProperties
    {
      get
      {
        return null;
      }
    }
    override public TextWrapping TextWrapping
    {
      get
      {
        return TextWrapping.NoWrap;
      }
    }
    /// <summary>
    /// The only paragraph property taken from the native record; every other getter here returns a
    /// constant.
    /// </summary>
    override public unsafe FlowDirection FlowDirection
    {
      get
      {
        // The direction the host set on the native paragraph.
        return Module1.GetParagraphDirection(m_nativeProperties);
      }
    }

    /// <summary>
    /// With disposing false nothing is released; only the managed default run properties are
    /// cleaned up, and the native record is left alone.
    /// </summary>
    protected virtual void Dispose(  bool disposing)
    {
      if (disposing)
      {
        if (m_defaultTextProperties != null)
        {
          m_defaultTextProperties.Dispose();
        }
      }
    }
    public void Dispose()
    {
      this.Dispose(true);
      System.GC.SuppressFinalize(this);
    }

  }
  /// <summary>
  /// Fixed run defaults; Typeface and CultureInfo are built lazily and cached in protected fields
  /// so that Dispose, including calls from the derived class, can reach them.
  /// </summary>
  class DefaultTextRunPropertiesManaged :  TextRunProperties, IDisposable
  {
    protected Typeface m_defaultTypeface;
    protected  CultureInfo m_defaultCulture;

    public DefaultTextRunPropertiesManaged()
    {
    }
    override public Typeface Typeface
    {
      get
      {
        // Built on the first read only; later reads return the cached instance.
        if (m_defaultTypeface == null)
        {
          FontStyle fs;
          FontWeight fw;
          FontStretch fstr;

          fstr = FontStretches.Normal;
          fw = FontWeights.Normal;
          fs = FontStyles.Normal;
          // Normal style, weight and stretch; the family is resolved by name through WPF's font
          // lookup.
          m_defaultTypeface = new Typeface(new FontFamily("Arial"), fs, fw, fstr);
        }
        return m_defaultTypeface;
      }
    }
    override public double FontRenderingEmSize
    {
      get
      {
        return 12.0;
      }
    }

    override public double FontHintingEmSize
    {
      get
      {
        return 12.0;
      }
    }
    override public TextDecorationCollection TextDecorations 
    {
      get
      {
        return null;
      }
    }
    override public Brush ForegroundBrush 
    {
      get
      {
        return Brushes.White;
      }
    }
    override public Brush BackgroundBrush 
    {
      get
      {
        return Brushes.Black;
      }
    }
    override public CultureInfo CultureInfo 
    {
      get
      {
        if (m_defaultCulture == null)
        {
          m_defaultCulture = new CultureInfo("en-us");
        }
        return m_defaultCulture;
      }
    }
    override public NumberSubstitution NumberSubstitution 
    {
      get
      {
        // A new object on every call; it reads the virtual CultureInfo property, so in
        // TextRunPropertiesManaged it uses the native run's culture rather than en-us.
        return new NumberSubstitution(NumberCultureSource.Text, CultureInfo, NumberSubstitutionMethod.Traditional);
      }
    }
    override public TextRunTypographyProperties TypographyProperties
    {
      get
      {
        return null;
      }
    }
    override public TextEffectCollection TextEffects
    {
      get
      {
        return null;
      }
    }

    /// <summary>
    /// Fields are still null if their getters were never read, hence the null checks before any
    /// release.
    /// </summary>
    protected virtual void Dispose(  bool disposing)
    {
      if (disposing)
      {
        if (m_defaultTypeface != null && m_defaultTypeface is IDisposable)
        {
          ((IDisposable) m_defaultTypeface).Dispose();
        }
        if (m_defaultCulture != null && m_defaultCulture is IDisposable)
        {
          ((IDisposable)m_defaultCulture).Dispose();
        }
      }
    }
    public void Dispose()
    {
      this.Dispose(true);
      System.GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// Per-run properties backed by a native run; the OpenTypeProperties object is the only thing it
  /// owns and must dispose.
  /// </summary>
  class TextRunPropertiesManaged : DefaultTextRunPropertiesManaged
  {
    unsafe TextRunImpl * m_nativeProperties;
    OpenTypeProperties m_openTypeProperties;
    public unsafe TextRunPropertiesManaged(TextRunImpl * nativeProperties)
    {
      m_nativeProperties = nativeProperties;
      m_openTypeProperties = null;

      // Set only after OpenTypeProperties is built, so if that constructor throws, the finally
      // block disposes the base defaults before the exception leaves.
      bool successfulConstruction = false;
      try
      {
        //all we cache is the openType
        m_openTypeProperties = new OpenTypeProperties(nativeProperties);

        successfulConstruction = true;
      }
      finally
      {
        if (!successfulConstruction)
        {
          //ensure dispose is called on the base to kill any default 
          //members that might have been consumed.
          base.Dispose(true);
        }
      }
    }

    // The rest is read from the run each time, so it follows what the host set.
    override public unsafe Typeface Typeface
    {
      get
      {
        // Builds the family name from the native string buffer, taking characters from index 0 for
        // the count stored in the int beside it; a new Typeface is made on every read.
        string family = new string(Module1.GetStringBuffer((std.NativeString *)((nint) m_nativeProperties + 32)), 0, *(int *)((nint) m_nativeProperties + 48));
        FontStyle fs = Module1.IsFontItalic(m_nativeProperties) ? FontStyles.Italic : FontStyles.Normal;
        // OpenType values map to WPF constants, e.g. weight 700 gives Bold; FromOpenTypeWeight
        // accepts 1–999 and FromOpenTypeStretch 1–9, and both throw outside those ranges.
        FontWeight fw = FontWeight.FromOpenTypeWeight(Module1.GetFontWeight(m_nativeProperties));
        FontStretch fstr = FontStretch.FromOpenTypeStretch(Module1.GetFontStretch(m_nativeProperties));
        return new Typeface(new FontFamily(family), fs, fw, fstr);
      }
    }
    override public unsafe double FontRenderingEmSize
    {
      get
      {
        return Module1.GetFontSize(m_nativeProperties);
      }
    }
    override public unsafe double FontHintingEmSize
    {
      get
      {
        return Module1.GetFontHinting(m_nativeProperties);
      }
    }
    override public unsafe CultureInfo CultureInfo
    {
      get
      {
        // The run keeps its culture as an LCID.
        return CultureInfo.GetCultureInfo(Module1.GetCultureId(m_nativeProperties));
      }
    }

    override public TextRunTypographyProperties TypographyProperties
    {
      get
      {
        // Unlike the base, which returns null, this hands out the object built in the constructor.
        return m_openTypeProperties;
      }
    }

    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    override protected void Dispose(bool disposing)
    {
      if (disposing)
      {
        // The finally block makes sure the base defaults are released even if disposing
        // OpenTypeProperties throws.
        try
        {
          if (m_openTypeProperties != null)
          {
            m_openTypeProperties.Dispose();
          }
        }
        finally
        {
          base.Dispose(true);
        }
      }
      else
      {
        base.Dispose(false);
      }
    }

  }
  //just overwriting the typographic features
  partial class OpenTypeProperties : TextRunTypographyProperties, IDisposable
  {
    /// <summary>
    /// Only stored; the empty Dispose(bool) means this object never releases the run.
    /// </summary>
    protected unsafe TextRunImpl * m_nativeProperties;
    public unsafe OpenTypeProperties(TextRunImpl * nativeProperties)
    {
      m_nativeProperties = nativeProperties;
    }

    protected virtual void Dispose(  bool disposing)
    {
    }
    public void Dispose()
    {
      this.Dispose(true);
      System.GC.SuppressFinalize(this);
    }

  }
}
