using System.Runtime.InteropServices;

// The native layouts the module reaches by offset (x86: 4-byte pointers). Each type is an opaque
// block of its native size; Module1 reads and writes its fields at fixed offsets.
namespace ManagedWPFTypography
{
  // +8 ParagraphHandle, +12 direction.
  [StructLayout(LayoutKind.Sequential, Size = 16)]
  internal struct ParagraphPropertiesImpl
  {
  }

  // +4 text and +32 family (NativeString), +64 hinting size, +72 size, +80 weight, +84 italic,
  // +88 stretch, +92 orientation, +96 culture id, +100..+131 feature flags, +132..+156 settings,
  // +160..+172 alternates, +180 RunHandle.
  [StructLayout(LayoutKind.Sequential, Size = 184)]
  internal struct TextRunImpl
  {
  }

  // +4 GlyphRunList.
  [StructLayout(LayoutKind.Sequential, Size = 16)]
  internal struct ShapingOutput
  {
  }
}

namespace std
{
  // +0 16-byte buffer (7 characters and a zero inline, or a heap pointer from capacity 8),
  // +16 length, +20 capacity.
  [StructLayout(LayoutKind.Sequential, Size = 28)]
  internal struct NativeString
  {
  }

  // +0 begin, +4 end, +8 capacity end; 4-byte entries (GlyphRun*).
  [StructLayout(LayoutKind.Sequential, Size = 12)]
  internal struct GlyphRunList
  {
  }

  [StructLayout(LayoutKind.Sequential, Size = 1)]
  internal struct _Container_base0
  {
  }

  [StructLayout(LayoutKind.Sequential, Size = 1)]
  internal struct NativeCopyTraits
  {
  }
}

namespace msclr.interop.details
{
  [StructLayout(LayoutKind.Sequential, Size = 4)]
  internal struct MsclrHandle
  {
  }
}

// +4 text index, +8 glyph count, +12 character count, +16 advances, +20 offsets, +24 bidi level,
// +28 font fallback, +32 glyph indices, +36 cluster map, +40 caret stops.
[StructLayout(LayoutKind.Sequential, Size = 44)]
internal struct GlyphRun
{
}

// +4 ServiceHandle.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct WPFTypographySvc
{
}

// +0 BridgeHandle, the load-failure message.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct LanguageSupport
{
}

// The four handle slots each hold one GC handle, stored as the Alloc*Handle functions store it.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ParagraphHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct RunHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ServiceHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct BridgeHandle
{
}

// The native interfaces the entry points hand out: a paragraph, a text run, the shaping output.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct IParagraphProperties
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ITextRun
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct IShapingOutput
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
}
