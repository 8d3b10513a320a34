/*
 * Defines structs with sequential layout and 2-byte packing, so their field offsets line up with
 * the native memory they are marshaled to and from.
 */
using System;
using System.Runtime.InteropServices;

namespace NativeStructs
{
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct ColorPalette
    {
        public UInt16 NumColors;
        public UInt16 PaletteType;
        /// <summary>
        /// Marshaled inline as 256 four-byte entries, so the struct always takes 2+2+1024 = 1028
        /// bytes, whatever NumColors says.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public ColorEntry[] Colors;	// array of colors in the palette
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct FileSpecification
    {
        /// <summary>
        /// Inline fixed buffer of 256 characters; longer names are truncated when marshaled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string FileName;
        public UInt16 Format;
        public Int16 VRefNum;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct ColorEntry
    {
        public Byte Index;
        public Byte Channel1;
        public Byte Channel2;
        public Byte Channel3;
    }

    /// <summary>
    /// Pack = 2 leaves no padding after TWMessage: 10 bytes on 64-bit (8+2) and 6 bytes on 32-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct EventMessage
    {
        public IntPtr pEvent;
        public UInt16 TWMessage;
    }
}
