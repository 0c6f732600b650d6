/*
 * Gives native C++ data structures a managed face by reading and writing their fields at fixed
 * byte offsets, and carries the runtime plumbing that loads and unloads the mixed module.
 * Text-run, paragraph and glyph-run accessors work on raw pointers. Strings use a small-buffer
 * layout: characters sit inline until the capacity reaches 8, then in a heap block, managed by
 * AssignString, ResizeStringBuffer and ResetStringBuffer. The glyph-run list is a
 * begin/end/capacity-end triple grown by GrowGlyphRunList. Managed objects are tied to native
 * structs through GCHandles kept in their first 32-bit slot, which must be allocated, targeted,
 * read and freed in that order. Startup counts loads in LoadCount, stores a failure message before
 * each stage, and on unload or failure runs the app exit callback, exiting the default domain when
 * the count reaches zero.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows;
using ManagedWPFTypography;
using CrtImplementationDetails;

internal unsafe partial class Module1
{
    /// <summary>
    /// Every static field below carries FixedAddressValueType, so it keeps one address that native
    /// code can hold on to. UnloadGuard is swapped to 1 by OnModuleUnloading so that the unload
    /// work runs once, until ResetUnloadGuard sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int UnloadGuard;

    [FixedAddressValueType]
    internal unsafe static Progress.State StartupProgress;

    [FixedAddressValueType]
    internal unsafe static bool IsShuttingDown;

    [FixedAddressValueType]
    internal unsafe static Progress.State UnloadProgress;

    /// <summary>
    /// OnModuleUnloading does nothing while this count is 0; ResetProcessAttachCount sets it back
    /// to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int ProcessAttachCount;

    [FixedAddressValueType]
    internal unsafe static Progress.State RegistrationProgress;

    [FixedAddressValueType]
    internal unsafe static Progress.State ExitProgress;

    /// <summary>
    /// Capacity of the per-domain exit list in entries, not bytes; _initatexit_app_domain starts it
    /// at 32.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Begin and end of the per-domain exit list are stored as EncodePointer results, so they must
    /// pass through DecodePointer before they are used as addresses.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Raw GCHandle value for the shared lock object that the exit-list helpers synchronize on;
    /// null means no lock object exists yet.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* ManagedValueHandle;

    /// <summary>
    /// Number of open lock scopes. IncrementValueLockDepth raises it, and DecrementValueLockDepth
    /// frees the lock object's handle when it falls back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int ValueLockDepth;

    /// <summary>
    /// Encoded and decoded pointers are paired: a value stored after EncodePointer is only
    /// meaningful after DecodePointer, which is how the exit-list ends are read and written.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    public static unsafe extern void* DecodePointer([In] void* Ptr);

    [DllImport("MSVCR100.dll", EntryPoint = "_encoded_null", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static unsafe extern void* _encoded_null();

    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static unsafe extern void* EncodePointer([In] void* Ptr);

    /// <summary>
    /// Native-style allocation goes through the HGlobal heap, so any block obtained here or from
    /// AllocateArray must be released with delete or FreeArray, which call FreeHGlobal.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe void* @new(uint size)
    {
        return Marshal.AllocHGlobal(new IntPtr(size)).ToPointer();
    }

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe void* memmove(void* destination, void* source, uint count)
    {
        // Buffer.MemoryCopy copies overlapping ranges correctly, as memmove must.
        Buffer.MemoryCopy(source, destination, count, count);
        return destination;
    }

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe void FreeArray(void* block)
    {
        Marshal.FreeHGlobal(new IntPtr(block));
    }

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe void delete(void* block)
    {
        Marshal.FreeHGlobal(new IntPtr(block));
    }

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe void OrphanAll(std._Container_base0* container)
    {
        // The glyph-run list tracks no iterators, so there is nothing to detach.
    }

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe void* AllocateArray(uint size)
    {
        return Marshal.AllocHGlobal(new IntPtr(size)).ToPointer();
    }

    [DllImport("msvcrt", EntryPoint = "_cexit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    /// <summary>
    /// The paragraph's flow direction lives as an int at byte offset 12, and the store happens only
    /// when the new value differs from it.
    /// </summary>
    internal unsafe static void SetParagraphDirection(ParagraphPropertiesImpl* t, FlowDirection direction)
    {
        if (*(int*)((nint)t + 12) != (int)direction)
        {
            *(int*)((nint)t + 12) = (int)direction;
        }
    }

    internal unsafe static FlowDirection GetParagraphDirection(ParagraphPropertiesImpl* t)
    {
        return (FlowDirection)(*(int*)((nint)t + 12));
    }

    /// <summary>
    /// The paragraph struct holds a GCHandle slot at offset 8 whose target is the managed paragraph
    /// properties object.
    /// </summary>
    internal unsafe static ParagraphPropertiesManaged GetParagraphProperties(ParagraphPropertiesImpl* t)
    {
        return GetParagraphHandleTarget((ParagraphHandle*)((nint)t + 8));
    }

    /// <summary>
    /// Measures the NUL-terminated text by walking to its terminator, then copies it into the run's
    /// string at offset 4. For "ab", ptr moves 2 characters (4 bytes) and the shift by 1 gives a
    /// length of 2. Empty text skips the loop and stores 0 characters.
    /// </summary>
    internal unsafe static void SetTextRunText(TextRunImpl* t, char* text)
    {
        char* ptr = text;
        if (*(short*)text != 0)
        {
            do
            {
                ptr = (char*)((nint)ptr + 2);
            }
            while (*(short*)ptr != 0);
        }

        uint size = (uint)((int)((nint)ptr - (nint)text) >> 1);
        AssignString((std.NativeString*)((nint)t + 4), text, size);
    }

    /// <summary>
    /// Reads offset 20, which is the size field of the string at offset 4 (4 + 16), so this is the
    /// length last stored by SetTextRunText.
    /// </summary>
    internal unsafe static uint GetTextRunTextLength(TextRunImpl* t)
    {
        return (uint)(*(int*)((nint)t + 20));
    }

    /// <summary>
    /// Same length scan as SetTextRunText, but the copy goes into a second string embedded at
    /// offset 32.
    /// </summary>
    internal unsafe static void SetFontFamily(TextRunImpl* t, char* fontFamily)
    {
        char* ptr = fontFamily;
        if (*(short*)fontFamily != 0)
        {
            do
            {
                ptr = (char*)((nint)ptr + 2);
            }
            while (*(short*)ptr != 0);
        }

        uint size = (uint)((int)((nint)ptr - (nint)fontFamily) >> 1);
        AssignString((std.NativeString*)((nint)t + 32), fontFamily, size);
    }

    /// <summary>
    /// Font hinting and size are 8-byte doubles at offsets 64 and 72; weight, stretch, orientation
    /// and culture are 4-byte ints at 80, 88, 92 and 96.
    /// </summary>
    internal unsafe static void SetFontHinting(TextRunImpl* t, double fontHinting)
    {
        *(double*)((nint)t + 64) = fontHinting;
    }

    internal unsafe static double GetFontHinting(TextRunImpl* t)
    {
        return *(double*)((nint)t + 64);
    }

    internal unsafe static void SetFontSize(TextRunImpl* t, double fontSize)
    {
        *(double*)((nint)t + 72) = fontSize;
    }

    internal unsafe static double GetFontSize(TextRunImpl* t)
    {
        return *(double*)((nint)t + 72);
    }

    internal unsafe static void SetFontWeight(TextRunImpl* t, int weight)
    {
        *(int*)((nint)t + 80) = weight;
    }

    internal unsafe static int GetFontWeight(TextRunImpl* t)
    {
        return *(int*)((nint)t + 80);
    }

    /// <summary>
    /// Italic is a single byte at offset 84, read back as true for any non-zero value.
    /// </summary>
    internal unsafe static void SetFontItalic(TextRunImpl* t, [MarshalAs(UnmanagedType.U1)] bool italic)
    {
        *(bool*)((nint)t + 84) = italic;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsFontItalic(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 84) != 0;
    }

    internal unsafe static void SetFontOblique(TextRunImpl* t, [MarshalAs(UnmanagedType.U1)] bool oblique)
    {
    }

    internal unsafe static void ClearFontOblique(TextRunImpl* t)
    {
    }

    internal unsafe static void SetFontStretch(TextRunImpl* t, int stretch)
    {
        *(int*)((nint)t + 88) = stretch;
    }

    internal unsafe static int GetFontStretch(TextRunImpl* t)
    {
        return *(int*)((nint)t + 88);
    }

    internal unsafe static void SetFontOrientation(TextRunImpl* t, int orientation)
    {
        *(int*)((nint)t + 92) = orientation;
    }

    internal unsafe static int GetFontOrientation(TextRunImpl* t)
    {
        return *(int*)((nint)t + 92);
    }

    internal unsafe static void SetCultureId(TextRunImpl* t, int cultureID)
    {
        *(int*)((nint)t + 96) = cultureID;
    }

    internal unsafe static int GetCultureId(TextRunImpl* t)
    {
        return *(int*)((nint)t + 96);
    }

    /// <summary>
    /// Offsets 100 through 131 each hold one byte flag. Every SetTextRunFlag method only writes 1,
    /// and no method here writes a flag back to 0, so once set a flag stays set for the life of the
    /// struct.
    /// </summary>
    internal unsafe static void SetTextRunFlag100(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 100) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag100(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 100) != 0;
    }

    internal unsafe static void SetTextRunFlag101(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 101) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag101(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 101) != 0;
    }

    internal unsafe static void SetTextRunFlag102(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 102) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag102(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 102) != 0;
    }

    internal unsafe static void SetTextRunFlag103(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 103) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag103(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 103) != 0;
    }

    internal unsafe static void SetTextRunFlag104(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 104) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag104(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 104) != 0;
    }

    internal unsafe static void SetTextRunFlag105(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 105) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag105(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 105) != 0;
    }

    internal unsafe static void SetTextRunFlag106(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 106) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag106(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 106) != 0;
    }

    internal unsafe static void SetTextRunFlag107(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 107) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag107(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 107) != 0;
    }

    internal unsafe static void SetTextRunFlag108(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 108) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag108(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 108) != 0;
    }

    internal unsafe static void SetTextRunFlag109(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 109) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag109(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 109) != 0;
    }

    internal unsafe static void SetTextRunFlag110(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 110) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag110(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 110) != 0;
    }

    internal unsafe static void SetTextRunFlag111(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 111) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag111(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 111) != 0;
    }

    internal unsafe static void SetTextRunFlag112(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 112) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag112(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 112) != 0;
    }

    internal unsafe static void SetTextRunFlag113(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 113) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag113(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 113) != 0;
    }

    internal unsafe static void SetTextRunFlag114(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 114) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag114(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 114) != 0;
    }

    internal unsafe static void SetTextRunFlag115(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 115) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag115(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 115) != 0;
    }

    internal unsafe static void SetTextRunFlag116(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 116) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag116(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 116) != 0;
    }

    internal unsafe static void SetTextRunFlag117(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 117) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag117(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 117) != 0;
    }

    internal unsafe static void SetTextRunFlag118(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 118) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag118(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 118) != 0;
    }

    internal unsafe static void SetTextRunFlag119(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 119) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag119(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 119) != 0;
    }

    internal unsafe static void SetTextRunFlag120(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 120) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag120(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 120) != 0;
    }

    internal unsafe static void SetTextRunFlag121(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 121) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag121(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 121) != 0;
    }

    internal unsafe static void SetTextRunFlag122(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 122) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag122(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 122) != 0;
    }

    internal unsafe static void SetTextRunFlag123(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 123) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag123(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 123) != 0;
    }

    internal unsafe static void SetTextRunFlag124(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 124) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag124(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 124) != 0;
    }

    internal unsafe static void SetTextRunFlag125(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 125) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag125(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 125) != 0;
    }

    internal unsafe static void SetTextRunFlag126(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 126) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag126(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 126) != 0;
    }

    internal unsafe static void SetTextRunFlag127(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 127) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag127(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 127) != 0;
    }

    internal unsafe static void SetTextRunFlag128(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 128) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag128(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 128) != 0;
    }

    internal unsafe static void SetTextRunFlag129(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 129) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag129(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 129) != 0;
    }

    internal unsafe static void SetTextRunFlag130(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 130) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag130(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 130) != 0;
    }

    internal unsafe static void SetTextRunFlag131(TextRunImpl* t)
    {
        *(sbyte*)((nint)t + 131) = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsTextRunFlag131(TextRunImpl* t)
    {
        return *(sbyte*)((nint)t + 131) != 0;
    }

    /// <summary>
    /// The OpenType feature settings from offset 132 to 172 are 4-byte ints: the enum values are
    /// stored through their integer form and cast back on read.
    /// </summary>
    internal unsafe static void SetFontVariant(TextRunImpl* t, FontVariants variant)
    {
        *(int*)((nint)t + 132) = (int)variant;
    }

    internal unsafe static FontVariants GetFontVariant(TextRunImpl* t)
    {
        return (FontVariants)(*(int*)((nint)t + 132));
    }

    internal unsafe static void SetFontCapital(TextRunImpl* t, FontCapitals capitals)
    {
        *(int*)((nint)t + 136) = (int)capitals;
    }

    internal unsafe static FontCapitals GetFontCapital(TextRunImpl* t)
    {
        return (FontCapitals)(*(int*)((nint)t + 136));
    }

    internal unsafe static void SetFontFraction(TextRunImpl* t, FontFraction fraction)
    {
        *(int*)((nint)t + 140) = (int)fraction;
    }

    internal unsafe static FontFraction GetFontFraction(TextRunImpl* t)
    {
        return (FontFraction)(*(int*)((nint)t + 140));
    }

    internal unsafe static void SetNumeralStyle(TextRunImpl* t, FontNumeralStyle numeralStyle)
    {
        *(int*)((nint)t + 144) = (int)numeralStyle;
    }

    internal unsafe static FontNumeralStyle GetNumeralStyle(TextRunImpl* t)
    {
        return (FontNumeralStyle)(*(int*)((nint)t + 144));
    }

    internal unsafe static void SetNumeralAlignment(TextRunImpl* t, FontNumeralAlignment numeralAlignment)
    {
        *(int*)((nint)t + 148) = (int)numeralAlignment;
    }

    internal unsafe static FontNumeralAlignment GetNumeralAlignment(TextRunImpl* t)
    {
        return (FontNumeralAlignment)(*(int*)((nint)t + 148));
    }

    internal unsafe static void SetEastAsianWidths(TextRunImpl* t, FontEastAsianWidths eastAsianWidths)
    {
        *(int*)((nint)t + 152) = (int)eastAsianWidths;
    }

    internal unsafe static FontEastAsianWidths GetEastAsianWidths(TextRunImpl* t)
    {
        return (FontEastAsianWidths)(*(int*)((nint)t + 152));
    }

    internal unsafe static void SetEastAsianLanguage(TextRunImpl* t, FontEastAsianLanguage eastAsianLanguage)
    {
        *(int*)((nint)t + 156) = (int)eastAsianLanguage;
    }

    internal unsafe static FontEastAsianLanguage GetEastAsianLanguage(TextRunImpl* t)
    {
        return (FontEastAsianLanguage)(*(int*)((nint)t + 156));
    }

    internal unsafe static void SetSwashes(TextRunImpl* t, int swashes)
    {
        *(int*)((nint)t + 160) = swashes;
    }

    internal unsafe static int GetSwashes(TextRunImpl* t)
    {
        return *(int*)((nint)t + 160);
    }

    internal unsafe static void SetSwashVariants(TextRunImpl* t, int swashes)
    {
        *(int*)((nint)t + 164) = swashes;
    }

    internal unsafe static int GetSwashVariants(TextRunImpl* t)
    {
        return *(int*)((nint)t + 164);
    }

    internal unsafe static void SetStylisticAlternates(TextRunImpl* t, int stylisticAlternates)
    {
        *(int*)((nint)t + 168) = stylisticAlternates;
    }

    internal unsafe static int GetStylisticAlternates(TextRunImpl* t)
    {
        return *(int*)((nint)t + 168);
    }

    internal unsafe static void SetAnnotationAlternates(TextRunImpl* t, int annotationAlternates)
    {
        *(int*)((nint)t + 172) = annotationAlternates;
    }

    internal unsafe static int GetAnnotationAlternates(TextRunImpl* t)
    {
        return *(int*)((nint)t + 172);
    }

    /// <summary>
    /// The run's GCHandle slot is at offset 180, and its target is the managed run-properties
    /// object set with SetRunHandleTarget.
    /// </summary>
    internal unsafe static TextRunPropertiesManaged GetTextRunProperties(TextRunImpl* t)
    {
        return GetRunHandleTarget((RunHandle*)((nint)t + 180));
    }

    /// <summary>
    /// Frees the heap block only when the capacity at offset 20 is 8 or more. It then restores the
    /// inline state: capacity 7, size 0 at offset 16, and a NUL in the first inline character.
    /// </summary>
    internal unsafe static void ResetStringBuffer(std.NativeString* t)
    {
        if (8u <= (uint)(*(int*)((nint)t + 20)))
        {
            delete((void*)*(nint*)t);
        }

        *(int*)((nint)t + 20) = 7;
        *(int*)((nint)t + 16) = 0;
        *(short*)t = 0;
    }

    /// <summary>
    /// Every handle slot in this code holds the GCHandle value as a 32-bit int in its first field;
    /// freeing it zeroes the slot, so a second free would act on handle 0.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeServiceHandle(ServiceHandle* t)
    {
        nint lhs = new IntPtr(*(int*)t);
        GCHandle handle = (GCHandle)lhs;
        handle.Free();
        *(int*)t = 0;
    }

    /// <summary>
    /// Resolves the service slot's GCHandle back to the managed service object; the slot must hold
    /// a live handle.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static WPFTypographySvcImpl GetServiceImpl(ServiceHandle* t)
    {
        nint lhs = new IntPtr(*(int*)t);
        GCHandle handle = (GCHandle)lhs;
        return (WPFTypographySvcImpl)handle.Target;
    }

    /// <summary>
    /// The handle starts with a null target; SetParagraphHandleTarget must attach the managed
    /// object before GetParagraphHandleTarget returns anything useful.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static ParagraphHandle* AllocParagraphHandle(ParagraphHandle* t)
    {
        IntPtr lhs = (IntPtr)GCHandle.Alloc(null);
        *(int*)t = (int)lhs.ToPointer();
        return t;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeParagraphHandle(ParagraphHandle* t)
    {
        nint lhs = new IntPtr(*(int*)t);
        GCHandle handle = (GCHandle)lhs;
        handle.Free();
        *(int*)t = 0;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static ParagraphHandle* SetParagraphHandleTarget(ParagraphHandle* @this, ParagraphPropertiesManaged t)
    {
        nint lhs = new IntPtr(*(int*)@this);
        GCHandle handle = (GCHandle)lhs;
        handle.Target = t;
        return @this;
    }

    [SecuritySafeCritical]
    internal unsafe static ParagraphPropertiesManaged GetParagraphHandleTarget(ParagraphHandle* t)
    {
        nint lhs = new IntPtr(*(int*)t);
        GCHandle handle = (GCHandle)lhs;
        return (ParagraphPropertiesManaged)handle.Target;
    }

    /// <summary>
    /// Run handles follow the same allocate, set-target, read and free cycle as paragraph handles,
    /// with a TextRunPropertiesManaged target.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static RunHandle* AllocRunHandle(RunHandle* t)
    {
        IntPtr lhs = (IntPtr)GCHandle.Alloc(null);
        *(int*)t = (int)lhs.ToPointer();
        return t;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeRunHandle(RunHandle* t)
    {
        nint lhs = new IntPtr(*(int*)t);
        GCHandle handle = (GCHandle)lhs;
        handle.Free();
        *(int*)t = 0;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static RunHandle* SetRunHandleTarget(RunHandle* @this, TextRunPropertiesManaged t)
    {
        nint lhs = new IntPtr(*(int*)@this);
        GCHandle handle = (GCHandle)lhs;
        handle.Target = t;
        return @this;
    }

    [SecuritySafeCritical]
    internal unsafe static TextRunPropertiesManaged GetRunHandleTarget(RunHandle* t)
    {
        nint lhs = new IntPtr(*(int*)t);
        GCHandle handle = (GCHandle)lhs;
        return (TextRunPropertiesManaged)handle.Target;
    }

    /// <summary>
    /// Sets the size, then writes a NUL just past the last character in whichever buffer is active.
    /// For a new size of 3 the terminator goes at byte 6 of that buffer. The buffer must already
    /// hold at least size + 1 characters.
    /// </summary>
    internal unsafe static void ResizeStringBuffer(std.NativeString* t, uint _Newsize)
    {
        *(int*)((nint)t + 16) = (int)_Newsize;
        char* ptr;
        if (8u <= (uint)(*(int*)((nint)t + 20)))
        {
            ptr = (char*)*(nint*)t;
        }
        else
        {
            ptr = (char*)t;
        }

        *(short*)((int)(_Newsize * 2) + (nint)ptr) = 0;
    }

    /// <summary>
    /// True only when the pointer falls inside the characters in use, that is in [buffer, buffer +
    /// size * 2). A null pointer or one past the last used character gives false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsPointerInString(std.NativeString* t, char* _Ptr)
    {
        if (_Ptr != null)
        {
            char* ptr;
            uint num = (uint)(*(int*)((nint)t + 20));
            if (8u <= num)
            {
                ptr = (char*)*(nint*)t;
            }
            else
            {
                ptr = (char*)t;
            }

            if ((nuint)_Ptr >= (nuint)ptr)
            {
                char* ptr2;
                if (8u <= num)
                {
                    ptr2 = (char*)*(nint*)t;
                }
                else
                {
                    ptr2 = (char*)t;
                }

                if ((nuint)(*(int*)((nint)t + 16) * 2 + (nint)ptr2) > (nuint)_Ptr)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the characters by the capacity rule of ResetStringBuffer: the heap buffer from a
    /// capacity of 8, the inline buffer below it.
    /// </summary>
    internal unsafe static char* GetStringBuffer(std.NativeString* t)
    {
        if (8u <= (uint)(*(int*)((nint)t + 20)))
        {
            return (char*)*(nint*)t;
        }

        return (char*)t;
    }

    /// <summary>
    /// Stores exactly count characters of text. Past the capacity a heap buffer of count + 1
    /// characters replaces the old one. Text that lies inside the string's own characters is moved
    /// within the buffer and takes no new buffer.
    /// </summary>
    internal unsafe static void AssignString(std.NativeString* t, char* text, uint count)
    {
        // A new block is taken only when the text comes from elsewhere and needs more than the
        // current capacity. For count 10 with capacity 7 it allocates 22 bytes and the capacity
        // becomes 10. Text inside the string already fits, so the copy can move it in place.
        if (!IsPointerInString(t, text) && (uint)(*(int*)((nint)t + 20)) < count)
        {
            void* ptr = @new((count + 1) * 2);
            if (8u <= (uint)(*(int*)((nint)t + 20)))
            {
                delete((void*)*(nint*)t);
            }

            *(nint*)t = (nint)ptr;
            *(int*)((nint)t + 20) = (int)count;
        }

        // Copies count * 2 bytes with overlap allowed, then ResizeStringBuffer sets the size and
        // terminator.
        memmove(GetStringBuffer(t), text, count * 2);
        ResizeStringBuffer(t, count);
    }

    /// <summary>
    /// The glyph index is an int at offset 4, the glyph count at 8 and the glyph-index count at 12.
    /// </summary>
    internal unsafe static void SetGlyphRunIndex(GlyphRun* t, uint index)
    {
        *(int*)((nint)t + 4) = (int)index;
    }

    internal unsafe static uint GetGlyphRunIndex(GlyphRun* t)
    {
        return (uint)(*(int*)((nint)t + 4));
    }

    internal unsafe static uint GetGlyphCount(GlyphRun* t)
    {
        return (uint)(*(int*)((nint)t + 8));
    }

    internal unsafe static uint GetGlyphIndexCount(GlyphRun* t)
    {
        return (uint)(*(int*)((nint)t + 12));
    }

    /// <summary>
    /// GetGlyphAdvances and GetGlyphWidths read the same pointer at offset 16, and the two offset
    /// getters both read offset 20, so each pair returns one array.
    /// </summary>
    internal unsafe static double* GetGlyphAdvances(GlyphRun* t)
    {
        return (double*)*(int*)((nint)t + 16);
    }

    internal unsafe static double* GetGlyphWidths(GlyphRun* t)
    {
        return (double*)*(int*)((nint)t + 16);
    }

    internal unsafe static double* GetGlyphOffsets(GlyphRun* t)
    {
        return (double*)*(int*)((nint)t + 20);
    }

    internal unsafe static double* GetGlyphPositions(GlyphRun* t)
    {
        return (double*)*(int*)((nint)t + 20);
    }

    internal unsafe static void SetBidiLevel(GlyphRun* t, int bidiLevel)
    {
        *(int*)((nint)t + 24) = bidiLevel;
    }

    internal unsafe static int GetBidiLevel(GlyphRun* t)
    {
        return *(int*)((nint)t + 24);
    }

    /// <summary>
    /// The font-fallback flag is one byte at offset 28.
    /// </summary>
    internal unsafe static void SetIsFontFallback(GlyphRun* t, [MarshalAs(UnmanagedType.U1)] bool bIsFontFallBack)
    {
        *(bool*)((nint)t + 28) = bIsFontFallBack;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsFontFallback(GlyphRun* t)
    {
        return *(sbyte*)((nint)t + 28) != 0;
    }

    /// <summary>
    /// Codes and characters share the pointer at offset 32, cluster map and indices share 36, and
    /// flags and attributes share 40.
    /// </summary>
    internal unsafe static ushort* GetGlyphCodes(GlyphRun* t)
    {
        return (ushort*)*(int*)((nint)t + 32);
    }

    internal unsafe static ushort* GetGlyphCharacters(GlyphRun* t)
    {
        return (ushort*)*(int*)((nint)t + 32);
    }

    internal unsafe static ushort* GetClusterMap(GlyphRun* t)
    {
        return (ushort*)*(int*)((nint)t + 36);
    }

    internal unsafe static ushort* GetClusterIndices(GlyphRun* t)
    {
        return (ushort*)*(int*)((nint)t + 36);
    }

    internal unsafe static bool* GetGlyphFlags(GlyphRun* t)
    {
        return (bool*)*(int*)((nint)t + 40);
    }

    internal unsafe static bool* GetGlyphAttributes(GlyphRun* t)
    {
        return (bool*)*(int*)((nint)t + 40);
    }

    /// <summary>
    /// Returns the number of 4-byte entries between the begin pointer at offset 4 and the end
    /// pointer at offset 8; 40 bytes give 10 glyphs.
    /// </summary>
    internal unsafe static uint GetShapingGlyphCount(ShapingOutput* t)
    {
        return (uint)(*(int*)((nint)t + 4 + 4) - *(int*)((nint)t + 4)) >> 2;
    }

    /// <summary>
    /// The list is begin, end and capacity end at offsets 0, 4 and 8. The storage is freed only
    /// when begin is non-null, and all three are zeroed afterwards, so the list can be reused as
    /// empty.
    /// </summary>
    internal unsafe static void ClearGlyphRunList(std.GlyphRunList* t)
    {
        if (*(int*)t != 0)
        {
            OrphanAll((std._Container_base0*)t);
            delete((void*)*(int*)t);
        }

        *(int*)t = 0;
        *(int*)((nint)t + 4) = 0;
        *(int*)((nint)t + 8) = 0;
    }

    /// <summary>
    /// The value counts as inside the list when it lies in [begin, end). In that case its index is
    /// saved before any growth and the element is re-read from the new block, since growth frees
    /// the old one. For a value at begin + 8 the index is 2, and after growth the source is new
    /// begin + 8.
    /// </summary>
    internal unsafe static void AppendGlyphRun(std.GlyphRunList* t, GlyphRun** _Val)
    {
        uint num = (uint)(*(int*)((nint)t + 4));
        int num2;
        if ((nuint)_Val >= num || (uint)(*(int*)t) > (nuint)_Val)
        {
            num2 = 0;
        }
        else
        {
            num2 = 1;
        }

        GlyphRun** source;
        if (num2 != 0)
        {
            // The value lives inside the list, so find it again after a possible reallocation.
            nint num3 = (nint)_Val - *(int*)t >> 2;
            if ((int)num == *(int*)((nint)t + 8))
            {
                GrowGlyphRunList(t, 1u);
            }

            source = (GlyphRun**)(num3 * 4 + *(int*)t);
        }
        else
        {
            // Growth happens only when end has reached capacity end, that is when no free slot
            // remains.
            if ((int)num == *(int*)((nint)t + 8))
            {
                GrowGlyphRunList(t, 1u);
            }

            source = _Val;
        }

        // The element is written at end, and end then moves on by one 4-byte entry.
        GlyphRun** ptr = (GlyphRun**)*(int*)((nint)t + 4);
        if (ptr != null)
        {
            *(int*)ptr = *(int*)source;
        }

        *(int*)((nint)t + 4) = *(int*)((nint)t + 4) + 4;
    }

    /// <summary>
    /// Grows the storage so that count more entries fit, at least doubling it. The entries move to
    /// the new block and begin, end and capacity end are set on it.
    /// </summary>
    internal unsafe static void GrowGlyphRunList(std.GlyphRunList* t, uint count)
    {
        // Size and capacity are counted in 4-byte entries. With size 4, capacity 4 and count 1 the
        // new capacity is 8. From an empty list, doubling 0 gives 0, so it becomes 1.
        uint size = (uint)(*(int*)((nint)t + 4) - *(int*)t) >> 2;
        uint capacity = (uint)(*(int*)((nint)t + 8) - *(int*)t) >> 2;
        uint newCapacity = capacity * 2;
        if (newCapacity < size + count)
        {
            newCapacity = size + count;
        }

        GlyphRun** ptr = (GlyphRun**)AllocateArray(newCapacity * 4);
        CopyGlyphRunRange(t, (GlyphRun**)*(int*)t, (GlyphRun**)*(int*)((nint)t + 4), ptr);
        // The old block is released only after its entries were copied, and end keeps the same
        // entry count relative to the new begin.
        DeallocateGlyphRuns((std.NativeCopyTraits*)t, (GlyphRun**)*(int*)t, capacity);
        *(int*)t = (int)ptr;
        *(int*)((nint)t + 4) = (int)ptr + (int)(size * 4);
        *(int*)((nint)t + 8) = (int)ptr + (int)(newCapacity * 4);
    }

    internal unsafe static void DeallocateGlyphRuns(std.NativeCopyTraits* t, GlyphRun** _Ptr, uint capacity)
    {
        delete((void*)_Ptr);
    }

    /// <summary>
    /// Copies the entries in [_First, _Last) to _Ptr and returns the address just past the last one
    /// copied.
    /// </summary>
    internal unsafe static GlyphRun** CopyGlyphRunRange(std.GlyphRunList* t, GlyphRun** _First, GlyphRun** _Last, GlyphRun** _Ptr)
    {
        uint num = (uint)((int)(((nint)_Last - (nint)_First) >> 2) * 4);
        return (GlyphRun**)((nint)memmove(_Ptr, _First, num) + (int)num);
    }

    internal unsafe static void delete(void* t, void* __unnamed001)
    {
    }

    /// <summary>
    /// These service calls find the WPFTypographySvcImpl through the GCHandle at offset 4 of the
    /// native service struct, then forward to it.
    /// </summary>
    internal unsafe static IParagraphProperties* GetParagraphPropertiesInterface(WPFTypographySvc* t)
    {
        return (IParagraphProperties*)GetServiceImplFromHandle((ServiceHandle*)((nint)t + 4)).ParagraphProperties();
    }

    internal unsafe static ITextRun* CreateTextRunInterface(WPFTypographySvc* t)
    {
        return (ITextRun*)GetServiceImplFromHandle((ServiceHandle*)((nint)t + 4)).NewTextRun();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool ReformatText2(WPFTypographySvc* t)
    {
        return GetServiceImplFromHandle((ServiceHandle*)((nint)t + 4)).ReformatText();
    }

    internal unsafe static IShapingOutput* GetShapingOutputInterface(WPFTypographySvc* t)
    {
        return (IShapingOutput*)GetServiceImplFromHandle((ServiceHandle*)((nint)t + 4)).ShapingOutput;
    }

    [SecuritySafeCritical]
    internal unsafe static WPFTypographySvcImpl GetServiceImplFromHandle(ServiceHandle* t)
    {
        nint lhs = new IntPtr(*(int*)t);
        GCHandle handle = (GCHandle)lhs;
        return (WPFTypographySvcImpl)handle.Target;
    }

    /// <summary>
    /// The handle's first field is an HGlobal block, released here through FreeArray.
    /// </summary>
    internal unsafe static void FreeMsclrHandle(msclr.interop.details.MsclrHandle* t)
    {
        FreeArray((void*)*(int*)t);
    }

    /// <summary>
    /// Registers MarkShuttingDown through the exit-list mechanism so it runs when those callbacks
    /// run.
    /// </summary>
    internal unsafe static void RegisterAtExitCallback()
    {
        _atexit_m(&MarkShuttingDown);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ShouldSkipNativeStartup()
    {
        // Native startup is skipped when the DllMain reason is still uint.MaxValue, when the
        // vcclrit reason has been set to anything other than uint.MaxValue, or when the DllMain
        // reason is neither 0 nor 1.
        if ((uint)__native_dllmain_reason == uint.MaxValue)
        {
            return true;
        }

        if ((uint)__native_vcclrit_reason != uint.MaxValue)
        {
            return true;
        }

        return __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
    }

    /// <summary>
    /// The thrown exception carries both the exception that failed the load and the one raised
    /// while cleaning up after it.
    /// </summary>
    internal static void ThrowNestedLoadFailure(Exception innerException, Exception nestedException)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadError(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadErrorWithInner(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    internal static void RegisterUninitializeHandler(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Reads the native GUID layout field by field: a uint at 0, ushorts at 4 and 6, then eight
    /// single bytes from 8 to 15.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static Guid ConvertToGuid(_GUID* guid)
    {
        return new Guid(*(uint*)guid, *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6), *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10), *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13), *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15));
    }

    [SecuritySafeCritical]
    internal unsafe static int KeepCookieAlive(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // Initialization is needed in either of two cases. In the first, HasProcessExitList() holds
        // and IsDefaultDomainInitialized is clear. In the second, HasNativeStartup() holds,
        // IsNativeStartupDone is clear, and native startup has not begun.
        return (HasProcessExitList() && !IsDefaultDomainInitialized) || (HasNativeStartup() && !IsNativeStartupDone && __native_startup_state == __enative_startup_state.__uninitialized);
    }

    /// <summary>
    /// Simply reports the NativeInitialized flag.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsNativeInitialized()
    {
        return NativeInitialized;
    }

    /// <summary>
    /// These reset helpers return the shared guard, flags and progress states to their starting
    /// values so a later load begins clean.
    /// </summary>
    internal static void ResetProcessAttachCount()
    {
        ProcessAttachCount = 0;
    }

    internal static void ResetUnloadGuard()
    {
        UnloadGuard = 0;
    }

    internal static void ClearShuttingDown()
    {
        IsShuttingDown = false;
    }

    internal static void ResetRegistrationProgress()
    {
        RegistrationProgress = Progress.State.NotStarted;
    }

    internal static void ResetUnloadProgress()
    {
        UnloadProgress = Progress.State.NotStarted;
    }

    internal static void ResetExitProgress()
    {
        ExitProgress = Progress.State.NotStarted;
    }

    internal static void ResetStartupProgress()
    {
        StartupProgress = Progress.State.NotStarted;
    }

    /// <summary>
    /// Records the message before calling InitializeDefaultDomain(), so a failure in
    /// InitializeDefaultDomain() can report it.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void HandleAppDomainInitFailure(LanguageSupport* t)
    {
        SetBridgeError((BridgeHandle*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomain();
    }

    /// <summary>
    /// The message is stored first, so a failure while registering the unload handler is reported
    /// with it. OnModuleUnloading is then added to the module uninitializer.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void HandleUnloadRegistrationFailure(LanguageSupport* t)
    {
        SetBridgeError((BridgeHandle*)t, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUninitializeHandler(OnModuleUnloading);
    }

    [SecurityCritical]
    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the exit callbacks first, then runs _cexit and resets the startup state only when
    /// IsNativeRuntimeStarted is set. That flag is cleared afterwards so that this step runs once.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int OnAppDomainExit(void* cookie)
    {
        // The callbacks run and the domain flag is cleared unconditionally. IsNativeStartupDone is
        // also cleared on every call, whether or not _cexit ran.
        _exit_callback();
        IsDefaultDomainInitialized = false;
        if (IsNativeRuntimeStarted)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            IsNativeRuntimeStarted = false;
        }

        IsNativeStartupDone = false;
        return 0;
    }

    [SecurityCritical]
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void OnModuleUnloading(object source, EventArgs arguments)
    {
        // The exchange lets exactly one caller through while ProcessAttachCount is non-zero. Later
        // calls see UnloadGuard already at 1 and return at once.
        if (ProcessAttachCount != 0 && Interlocked.Exchange(ref UnloadGuard, 1) == 0)
        {
            // Only the caller that brings LoadCount to 0 runs ExitDefaultDomain(), after the exit
            // callback.
            bool flag = Interlocked.Decrement(ref LoadCount) == 0;
            RunAppExitCallback();
            if (flag)
            {
                ExitDefaultDomain();
            }
        }
    }

    /// <summary>
    /// Undoes the LoadCount increment after a failed load, with the same steps as unloading. Any
    /// exception from that cleanup is rethrown as a nested failure that carries the original
    /// exception.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void DecrementAndReleaseOnError(LanguageSupport* t, Exception innerException)
    {
        try
        {
            bool flag = Interlocked.Decrement(ref LoadCount) == 0;
            RunAppExitCallback();
            if (flag)
            {
                ExitDefaultDomain();
                return;
            }
        }
        catch (Exception ex)
        {
            ThrowNestedLoadFailure(innerException, ex);
            return;
        }
    }

    /// <summary>
    /// The language-support struct starts with a bridge handle, so its setup and teardown are just
    /// allocating and freeing that handle.
    /// </summary>
    [SecurityCritical]
    internal unsafe static LanguageSupport* AllocNativeLanguageSupport(LanguageSupport* t)
    {
        AllocBridgeHandle((BridgeHandle*)t);
        return t;
    }

    [SecurityCritical]
    internal unsafe static void FreeNativeLanguageSupport(LanguageSupport* t)
    {
        FreeBridgeHandle((BridgeHandle*)t);
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void InitializeNativeModule(LanguageSupport* t)
    {
        // flag records whether LoadCount was incremented, so the failure path decrements only what
        // was counted.
        bool flag = false;
        // The increment is done in the finally of a constrained region so it cannot be interrupted
        // between the increment and setting flag, keeping the two in step.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // A generic message is stored first. Stage helpers such as HandleAppDomainInitFailure
            // replace it before their own step, so the error thrown below names the last stage
            // reached.
            SetBridgeError((BridgeHandle*)t, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref LoadCount);
                flag = true;
            }

            RunLoadSequence(t);
        }
        catch (Exception ex)
        {
            if (flag)
            {
                DecrementAndReleaseOnError(t, ex);
            }

            // The ModuleLoadException uses whichever message was last stored in the bridge handle
            // and wraps the failure as its inner exception.
            ThrowModuleLoadErrorWithInner(GetBridgeError((BridgeHandle*)t), ex);
        }
    }

    /// <summary>
    /// The bridge handle holds the current load-failure message as its target string, set by
    /// SetBridgeError and read by GetBridgeError.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static BridgeHandle* AllocBridgeHandle(BridgeHandle* t)
    {
        IntPtr lhs = (IntPtr)GCHandle.Alloc(null);
        *(int*)t = (int)lhs.ToPointer();
        return t;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeBridgeHandle(BridgeHandle* t)
    {
        nint lhs = new IntPtr(*(int*)t);
        GCHandle handle = (GCHandle)lhs;
        handle.Free();
        *(int*)t = 0;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static BridgeHandle* SetBridgeError(BridgeHandle* @this, string t)
    {
        nint lhs = new IntPtr(*(int*)@this);
        GCHandle handle = (GCHandle)lhs;
        handle.Target = t;
        return @this;
    }

    [SecuritySafeCritical]
    internal unsafe static string GetBridgeError(BridgeHandle* t)
    {
        nint lhs = new IntPtr(*(int*)t);
        GCHandle handle = (GCHandle)lhs;
        return (string)handle.Target;
    }

    /// <summary>
    /// Returns the stored handle boxed as a GCHandle, or null when no handle value is stored.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static ValueType GetManagedValue()
    {
        if (ManagedValueHandle != null)
        {
            IntPtr value = new IntPtr(ManagedValueHandle);
            return GCHandle.FromIntPtr(value);
        }

        return null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void SetManagedValue(object value)
    {
        // The stored handle is cleared first, and AllocManagedValueHandle then records a handle
        // for the new object.
        ManagedValueHandle = null;
        AllocManagedValueHandle(value);
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasManagedValue()
    {
        return GetManagedValueTarget() != null;
    }

    /// <summary>
    /// The first scope creates the lock object and starts the depth from 0, so the first call
    /// leaves ValueLockDepth at 1 and a second leaves it at 2.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void IncrementValueLockDepth()
    {
        if (!HasManagedValue())
        {
            SetManagedValue(new object());
            ValueLockDepth = 0;
        }

        ValueLockDepth++;
    }

    /// <summary>
    /// Dropping to depth 0 calls FreeManagedValueHandle(). Each decrement must pair with an earlier
    /// increment, or the depth goes negative.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void DecrementValueLockDepth()
    {
        ValueLockDepth--;
        if (ValueLockDepth == 0)
        {
            FreeManagedValueHandle();
        }
    }

    /// <summary>
    /// Enter and Exit lock on the same target object, so each Enter must be matched by an Exit
    /// while that object still exists.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void EnterValueLock()
    {
        Monitor.Enter(GetManagedValueTarget());
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ExitValueLock()
    {
        Monitor.Exit(GetManagedValueTarget());
    }

    /// <summary>
    /// Enters the lock only when a lock object exists and reports whether it did, so callers exit
    /// only after a successful enter.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterValueLock()
    {
        bool result = false;
        if (HasManagedValue())
        {
            EnterValueLock();
            result = true;
        }

        return result;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitValueLock()
    {
        bool result = false;
        if (HasManagedValue())
        {
            ExitValueLock();
            result = true;
        }

        return result;
    }

    /// <summary>
    /// Opens a scope, creating the lock object if needed, and reports whether one now exists; each
    /// call must be paired with EndValueLockScope.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool BeginValueLockScope()
    {
        IncrementValueLockDepth();
        return HasManagedValue();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void EndValueLockScope()
    {
        DecrementValueLockDepth();
    }

    /// <summary>
    /// Appends func to an exit list whose begin and end are held encoded. It returns 0 on success
    /// and -1 when func is null, no lock object exists, or memory runs out. All work happens under
    /// the shared lock, released in finally.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, delegate*<void>** __ponexitend_e, delegate*<void>** __ponexitbegin_e)
    {
        if (func == null || !TryEnterValueLock())
        {
            return -1;
        }

        delegate*<void> registered = null;
        try
        {
            delegate*<void>* ptr2 = (delegate*<void>*)DecodePointer(*__ponexitbegin_e);
            delegate*<void>* ptr3 = (delegate*<void>*)DecodePointer(*__ponexitend_e);
            // val is the byte length in use; shifted right by 2 it gives the entry count.
            int val = (int)((nint)ptr3 - (nint)ptr2);
            // The list is full when the entries in use reach the capacity in __pexit_list_size.
            // With capacity 0 the subtraction wraps to uint.MaxValue and the test is false.
            if ((uint)(*(int*)__pexit_list_size - 1) < (uint)val >> 2)
            {
                try
                {
                    // The block grows by its own size, capped at 2048 bytes. With 32 entries, 128
                    // bytes become 256 and the capacity becomes 64; with 1000 entries, 4000 bytes
                    // become 6048 and the capacity becomes 1512.
                    uint num = (uint)(*(int*)__pexit_list_size * 4);
                    uint val2;
                    if (num < 2048)
                    {
                        val2 = num;
                    }
                    else
                    {
                        val2 = 2048u;
                    }

                    IntPtr val3 = new IntPtr((int)(num + val2));
                    IntPtr intPtr = new IntPtr(ptr2);
                    IntPtr intPtr2 = Marshal.ReAllocHGlobal(intPtr, val3);
                    // The end is rebuilt from the new block plus the bytes in use, since
                    // reallocation may move the block.
                    ptr3 = (delegate*<void>*)((nint)intPtr2 + val);
                    ptr2 = (delegate*<void>*)intPtr2.ToPointer();
                    uint num2 = (uint)(*(int*)__pexit_list_size);
                    uint num3;
                    if (512 < num2)
                    {
                        num3 = 512u;
                    }
                    else
                    {
                        num3 = num2;
                    }

                    *(int*)__pexit_list_size = (int)(num2 + num3);
                }
                catch (OutOfMemoryException)
                {
                    // When the large growth runs out of memory, this retries with a smaller
                    // reallocation of four more entries (16 bytes) before giving up.
                    IntPtr val5 = new IntPtr(*(int*)__pexit_list_size * 4 + 16);
                    IntPtr intPtr3 = new IntPtr(ptr2);
                    IntPtr intPtr4 = Marshal.ReAllocHGlobal(intPtr3, val5);
                    ptr3 = (delegate*<void>*)((nint)intPtr4 - (nint)ptr2 + (nint)ptr3);
                    ptr2 = (delegate*<void>*)intPtr4.ToPointer();
                    *(int*)__pexit_list_size += 4;
                }
            }

            *ptr3 = func;
            // After the new entry is stored at the old end, end moves on by one 4-byte entry.
            // registered records success, and both ends are encoded again before they are stored.
            ptr3 = (delegate*<void>*)((nint)ptr3 + 4);
            registered = func;
            *__ponexitbegin_e = (delegate*<void>*)EncodePointer(ptr2);
            *__ponexitend_e = (delegate*<void>*)EncodePointer(ptr3);
        }
        catch (OutOfMemoryException)
        {
        }
        finally
        {
            TryExitValueLock();
        }

        return registered != null ? 0 : -1;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_m()
    {
        int result = 0;
        if (BeginValueLockScope())
        {
            // 128 bytes hold 32 four-byte entries, which matches the starting capacity of 32.
            // Begin and end start equal, so the list is empty.
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            __onexitbegin_m = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32u;
            result = 1;
        }

        return result;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_app_domain()
    {
        // Unlike _initatexit_m, this returns 1 even when no lock object could be set up, in which
        // case the list is left as it was.
        if (BeginValueLockScope())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }

        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        // The value passed in is used as a metadata token, resolved to a method in this module,
        // and its native entry point is returned.
        RuntimeMethodHandle handle = GetThisModuleHandle().ResolveMethodHandle((int)(void*)methodToken);
        return (delegate*<void*>)handle.GetFunctionPointer().ToPointer();
    }
}
