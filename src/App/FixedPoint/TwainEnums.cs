using System;
using System.Runtime.InteropServices;

namespace App.FixedPoint
{
	/// <summary>
	/// TW_CAPABILITY: the capability id, its container type and the handle of the container.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	internal struct CapabilityBlock
	{
		public ushort Cap;
		public ushort ConType;
		/// <summary>
		/// With Pack = 2 the handle starts at offset 4, so the block is 8 bytes in a 32-bit process
		/// and 12 in a 64-bit one.
		/// </summary>
		public IntPtr hContainer;
	}

	/// <summary>TWTY_ item types of a capability container.</summary>
	internal enum ItemType : ushort
	{
		/// <summary>
		/// Each value is the TWAIN code for its name; a value that differs no longer matches what
		/// the native side sends or reads.
		/// </summary>
		INT8 = 0x0000,
		INT16 = 0x0001,
		INT32 = 0x0002,
		UINT8 = 0x0003,
		UINT16 = 0x0004,
		UINT32 = 0x0005,
		BOOL = 0x0006,
		FIX32 = 0x0007,
		FRAME = 0x0008,
		STR32 = 0x0009,
		STR64 = 0x000a,
		STR128 = 0x000b,
		STR255 = 0x000c,
		STR1024 = 0x000d,
		UNI512 = 0x000e
	}

	/// <summary>TWRC_ return codes of the source manager.</summary>
	internal enum ReturnCode : ushort
	{
		/// <summary>
		/// Casting a code with no name here, such as 2 or 5, still succeeds and gives an unnamed
		/// value, so switches over it need a default.
		/// </summary>
		SUCCESS = 0,
		FAILURE = 1,
		CANCEL = 3,
		DSEVENT = 4,
		XFERDONE = 6,
		ENDOFLIST = 7
	}

	/// <summary>DG_ data groups.</summary>
	internal enum DataGroup : uint
	{
		/// <summary>
		/// 32-bit, unlike DAT and MSG, because the data group argument of the source manager entry
		/// is a 32-bit value.
		/// </summary>
		CONTROL = 0x0001,
		IMAGE = 0x0002
	}

	/// <summary>DAT_ data argument types.</summary>
	internal enum DataArgType : ushort
	{
		CAPABILITY = 0x0001,
		EVENT = 0x0002,
		IDENTITY = 0x0003,
		PARENT = 0x0004,
		PENDINGXFERS = 0x0005,
		SETUPMEMXFER = 0x0006,
		SETUPFILEXFER = 0x0007,
		STATUS = 0x0008,
		USERINTERFACE = 0x0009,
		CUSTOMDSDATA = 0x000c,
		FILESYSTEM = 0x000e,
		IMAGEINFO = 0x0101,
		IMAGELAYOUT = 0x0102,
		IMAGEMEMXFER = 0x0103,
		IMAGENATIVEXFER = 0x0104,
		IMAGEFILEXFER = 0x0105,
		PALETTE8 = 0x010a
	}

	/// <summary>MSG_ messages.</summary>
	internal enum MessageId : ushort
	{
		GET = 0x0001,
		GETDEFAULT = 0x0003,
		GETFIRST = 0x0004,
		GETNEXT = 0x0005,
		SET = 0x0006,
		RESET = 0x0007,
		/// <summary>
		/// XFERREADY, CLOSEDSREQ and CLOSEDSOK travel from the source to the application rather
		/// than the other way.
		/// </summary>
		XFERREADY = 0x0101,
		CLOSEDSREQ = 0x0102,
		CLOSEDSOK = 0x0103,
		OPENDSM = 0x0301,
		CLOSEDSM = 0x0302,
		OPENDS = 0x0401,
		CLOSEDS = 0x0402,
		USERSELECT = 0x0403,
		DISABLEDS = 0x0501,
		ENABLEDS = 0x0502,
		ENABLEDSUIONLY = 0x0503,
		PROCESSEVENT = 0x0601,
		ENDXFER = 0x0701,
		CHANGEDIRECTORY = 0x0801,
		CREATEDIRECTORY = 0x0802,
		DELETE = 0x0803,
		FORMATMEDIA = 0x0804,
		GETCLOSE = 0x0805,
		GETFIRSTFILE = 0x0806,
		GETINFO = 0x0807,
		GETNEXTFILE = 0x0808,
		RENAME = 0x0809,
		COPY = 0x080A
	}

	/// <summary>TWFF_ file formats.</summary>
	internal enum FileType : ushort
	{
		TIFF = 0,
		BMP = 2,
		JFIF = 4,
		/// <summary>
		/// TIFF holds one page per file; TIFFMULTI keeps every page in one file.
		/// </summary>
		TIFFMULTI = 6,
		PNG = 7
	}

	/// <summary>TWCP_ compression schemes.</summary>
	internal enum Compression : ushort
	{
		NONE = 0,
		GROUP31DEOL = 3,
		GROUP32D = 4,
		GROUP4 = 5
	}

	/// <summary>TWCC_ condition codes.</summary>
	internal enum ConditionCode : ushort
	{
		BUMMER = 1,
		LOWMEMORY = 2,
		NODS = 3,
		MAXCONNECTIONS = 4,
		OPERATIONERROR = 5,
		BADCAP = 6,
		BADPROTOCOL = 9,
		BADVALUE = 10,
		SEQERROR = 11,
		BADDEST = 12,
		CAPUNSUPPORTED = 13,
		CAPBADOPERATION = 14,
		CAPSEQERROR = 15,
		DENIED = 16,
		FILEEXISTS = 17,
		FILENOTFOUND = 18,
		NOTEMPTY = 19,
		PAPERJAM = 20,
		PAPERDOUBLEFEED = 21,
		FILEWRITEERROR = 22,
		CHECKDEVICEONLINE = 23
	}
}
