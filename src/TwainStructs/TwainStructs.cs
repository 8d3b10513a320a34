using System;
using System.Runtime.InteropServices;
using App.FixedPoint;

namespace TwainStructs
{
	/// <summary>TW_FRAME: a rectangle in the source's current units.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	internal struct Frame
	{
		public FixedNumber Left;
		public FixedNumber Top;
		public FixedNumber Right;
		public FixedNumber Bottom;
	}

	/// <summary>TW_VERSION.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2, CharSet = CharSet.Ansi)]
	internal struct VersionData
	{
		/// <summary>
		/// Info holds at most 33 characters plus the terminating null.
		/// </summary>
		public ushort MajorNum;
		public ushort MinorNum;
		public ushort Language;
		public ushort Country;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
		public string Info;
	}

	/// <summary>TW_IDENTITY: the application's or a source's identity.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2, CharSet = CharSet.Ansi)]
	internal struct IdentityData
	{
		/// <summary>
		/// With Pack = 2 the identity is 156 bytes: 4 (Id) + 42 (Version) + 2 + 2 + 4 + 3 × 34 for
		/// the names, the size the TWAIN standard fixes.
		/// </summary>
		public uint Id;
		public VersionData Version;
		public ushort ProtocolMajor;
		public ushort ProtocolMinor;
		public uint SupportedGroups;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
		public string Manufacturer;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
		public string ProductFamily;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
		public string ProductName;
	}

	/// <summary>TW_STATUS.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	internal struct StatusData
	{
		public ushort ConditionCode;
		public ushort Data;
	}

	/// <summary>TW_USERINTERFACE.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	internal struct UserInterfaceData
	{
		/// <summary>
		/// TWAIN booleans: any nonzero value is true.
		/// </summary>
		public ushort ShowUI;
		public ushort ModalUI;
		/// <summary>
		/// Pack = 2 puts the handle at offset 4, straight after the two 16-bit flags.
		/// </summary>
		public IntPtr hParent;
	}

	/// <summary>TW_IMAGELAYOUT.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	internal struct ImageLayoutData
	{
		public Frame Frame;
		public uint DocumentNumber;
		public uint PageNumber;
		public uint FrameNumber;
	}
}
