using System;
using System.Runtime.InteropServices;
using App.FixedPoint;

namespace NativeStructs
{
    /// <summary>TW_FILESYSTEM: a request to the source's file system and the entry it describes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2, CharSet = CharSet.Ansi)]
    internal struct FileInfoData
    {
        /// <summary>
        /// ByValTStr counts the terminating null, so at most 255 ANSI characters fit; the marshaler
        /// truncates longer names.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string InputName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string OutputName;
        public IntPtr Context;
        public int Recursive;
        public int FileType;
        public uint Size;
        /// <summary>
        /// 34 bytes hold at most 33 characters plus the null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
        public string CreateTimeDate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
        public string ModifiedTimeDate;
        public uint FreeSpace;
        public int newImageSize;
        public uint NumberOfFiles;
        public uint NumberOfSnippets;
        public uint DeviceGroupMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 508)]
        public byte[] Reserved;
    }

    /// <summary>TW_IMAGEINFO: what the source says of the page it is about to send.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct ImageInfoData
    {
        public FixedNumber XResolution;
        public FixedNumber YResolution;
        public int ImageWidth;
        public int ImageLength;
        public short SamplesPerPixel;
        /// <summary>
        /// Only the first SamplesPerPixel entries count: 24-bit RGB gives 3 and {8, 8, 8, 0, 0, 0,
        /// 0, 0}, with BitsPerPixel 24.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public short[] BitsPerSample;
        public short BitsPerPixel;
        public ushort Planar;
        public short PixelType;
        public ushort Compression;
    }

    /// <summary>TW_SETUPMEMXFER.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct SetupMemXferData
    {
        public uint MinBufSize;
        public uint MaxBufSize;
        public uint Preferred;
    }

    /// <summary>TW_MEMORY.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct MemoryData
    {
        public uint Flags;
        /// <summary>
        /// Length comes before the pointer, so the struct is 12 bytes in a 32-bit process and 16 in
        /// a 64-bit one.
        /// </summary>
        public uint Length;
        public IntPtr TheMem;
    }

    /// <summary>TW_IMAGEMEMXFER: one strip of a memory transfer.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct ImageMemXferData
    {
        public ushort Compression;
        /// <summary>
        /// Pack = 2 puts BytesPerRow at offset 2, right after the 16-bit Compression; default
        /// packing would move it to 4 and shift every later field.
        /// </summary>
        public uint BytesPerRow;
        public uint Columns;
        public uint Rows;
        public uint XOffset;
        public uint YOffset;
        public uint BytesWritten;
        public MemoryData Memory;
    }

    /// <summary>TW_PENDINGXFERS.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct PendingXfersData
    {
        /// <summary>
        /// In TWAIN, 0 means no page is left, and 0xFFFF means the source does not know how many
        /// remain.
        /// </summary>
        public ushort Count;
        /// <summary>
        /// Pack = 2 puts EOJ at offset 2, making the struct 6 bytes.
        /// </summary>
        public uint EOJ;
    }
}
