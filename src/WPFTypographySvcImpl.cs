/*
 * Manages the native paragraph properties, the shaping output and a pool of native text-run blocks
 * on behalf of a WPF TextSource. The constructor allocates and constructs one
 * ParagraphPropertiesImpl and one ShapingOutput through NativeMethods, handing itself to the
 * paragraph and run constructors. Runs move between an ordered active list (constructed) and an
 * unused set (destroyed but still allocated): NewTextRun takes a block from the set or allocates a
 * new one, ClearTextRuns destroys every active run and parks its block, and ReleaseTextRuns frees
 * the parked blocks as well. Dispose forwards to InternalDispose.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Media.TextFormatting;

using ManagedWPFTypography; 

unsafe partial class WPFTypographySvcImpl : TextSource, IDisposable
{
  unsafe protected ParagraphPropertiesImpl * m_paragraphProperties;

  /// <summary>
  /// Blocks whose runs were destroyed but whose memory is still allocated, waiting for NewTextRun
  /// to reuse them.
  /// </summary>
  protected  HashSet<System.IntPtr> m_unusedRuns;
  /// <summary>
  /// Kept in creation order so LastTextRun returns the most recently added run.
  /// </summary>
  protected List<System.IntPtr> m_activeRuns;

  unsafe protected ShapingOutput * m_shapingOutput;

  unsafe internal WPFTypographySvcImpl()
  {
    bool successfulConstruction = false;
    ParagraphPropertiesImpl * pProperties;
    ShapingOutput * pShapingOutput;

    // Allocation and construction are separate steps; if construction throws, the finally block
    // deletes the raw block, and a null allocation is stored as null without any construction.
    pProperties = (ParagraphPropertiesImpl *) NativeMethods.New((uint) sizeof(ParagraphPropertiesImpl));
    try
    {
      if (pProperties != null)
      {
        pProperties = NativeMethods.ConstructParagraphProperties(pProperties, this);
        successfulConstruction = true;
      }
      else
      {
        successfulConstruction = true;
      }
    }
    finally
    {   
      if (!successfulConstruction)
      {
        NativeMethods.Delete(pProperties);
      }
    }
    
    m_paragraphProperties = pProperties;

    pShapingOutput = (ShapingOutput *) NativeMethods.New((uint) sizeof(ShapingOutput));
    successfulConstruction = false;
    try
    {
      if (pShapingOutput != null)
      {
        pShapingOutput = NativeMethods.ConstructShapingOutput(pShapingOutput);
        successfulConstruction = true;
      }
      else
      {
        successfulConstruction = true;
      }
    }
    finally
    {   
      if (!successfulConstruction)
      {
        NativeMethods.Delete(pShapingOutput);
      }
    }
    m_shapingOutput = pShapingOutput;

    m_unusedRuns  = new HashSet<System.IntPtr>(  );
    m_activeRuns = new List<System.IntPtr>(  );

  }

  unsafe public virtual ParagraphPropertiesImpl * ParagraphProperties()
  {
    return m_paragraphProperties;
  }

  unsafe public void ClearTextRuns()
  {
    IntPtr ptr;
    // Each run is destroyed but its block is kept, so the next NewTextRun can reconstruct it in
    // place.
    foreach(var t in m_activeRuns)
    {
      ptr = t;
      NativeMethods.DestroyTextRun((TextRunImpl *) ptr.ToPointer());
      m_unusedRuns.Add(ptr);
    }
    m_activeRuns.Clear();
  }
  public void ReleaseTextRuns()
  {
    this.ClearTextRuns();
    // ClearTextRuns destroyed every run, so the unused blocks are only freed here.
    foreach(var ptr in m_unusedRuns)
    {
      NativeMethods.Delete(ptr.ToPointer());
    }
    m_unusedRuns.Clear();
  }

  unsafe public TextRunImpl * LastTextRun()
  {
    TextRunImpl * pLastRun;
    // When there are no active runs a fresh run is created and added, so callers never receive an
    // empty result from this path.
    if (m_activeRuns.Count > 0)
    {
      IntPtr ptr = m_activeRuns[m_activeRuns.Count - 1];
      pLastRun =  (TextRunImpl *) ptr.ToPointer();
      
    }
    else
    {
      pLastRun = NewTextRun();
    }
    return pLastRun;
  }
  unsafe public TextRunImpl * NewTextRun()
  {
    TextRunImpl * pRun = null;

    if (m_unusedRuns.Count > 0)
    {
      // HashSet has no indexer, so the loop simply takes the first enumerated block; which block
      // comes first is unspecified.
      foreach(var run in m_unusedRuns)
      {
        pRun = (TextRunImpl *) run.ToPointer();
        break;
      }
      // ClearTextRuns destroyed the block, so it is constructed again.
      NativeMethods.ConstructTextRun(pRun, this);
      System.IntPtr reused = new IntPtr(pRun);
      // IntPtr compares by address, so Remove finds the same entry that ClearTextRuns added.
      m_unusedRuns.Remove(reused);
      m_activeRuns.Add(reused);
    }
    else
    {
      pRun = (TextRunImpl *) NativeMethods.New((uint) sizeof(ManagedWPFTypography.TextRunImpl));
      bool successfulConstruction = false;
      try
      {
        if (pRun != null)
        {
          pRun = NativeMethods.ConstructTextRun(pRun, this);
          successfulConstruction = true;
        }
        else
        {
          successfulConstruction = true;
        }
      }
      finally
      {   
        if (!successfulConstruction)
        {
          NativeMethods.Delete(pRun);
        }
      }

      System.IntPtr ptr = new IntPtr(pRun);
      m_activeRuns.Add(ptr);
    }
    return pRun;
  }

  unsafe public uint TotalLength()
  {
    uint totalLength = 0;
    foreach(var run in m_activeRuns)
    {
      // uint sum of each active run's length; it wraps on overflow unless checked arithmetic is
      // enabled.
      totalLength = totalLength + NativeMethods.GetTextRunTextLength((TextRunImpl *) run.ToPointer());
    }
    return totalLength;
  }

  unsafe public ShapingOutput * ShapingOutput
  {
    get
    {
      return m_shapingOutput;
    }
  }
  
  public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int textSourceCharacterIndex)
  {
    // Effect indices and source indices are treated as the same position, an identity mapping.
    return textSourceCharacterIndex;
  }

  //Dispose is part of our external API
  [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
  virtual protected unsafe void Dispose(bool disposing)
  {
    // Both branches pass the disposing flag straight through to InternalDispose.
    if (disposing)
    {
      InternalDispose(true);
    }
    else
    {
      InternalDispose(false);
    }
  }

  public void Dispose()
  {
    this.Dispose(true);
    System.GC.SuppressFinalize(this);
  }
}
