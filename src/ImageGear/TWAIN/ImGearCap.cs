using System;
using System.Runtime.InteropServices;
using System.Text;
using ImageGear.Common;
using ImageGear.Core;
using System.ComponentModel;
using App.FixedPoint;

namespace ImageGear.TWAIN
{
	/// <remarks>
	/// <para>This class is used to work with <see href="https://en.wikipedia.org/wiki/Acquisition_device#TWAIN">TWAIN acquisition device</see> capabilities.
	/// See <a href="https://en.wikipedia.org/wiki/Acquisition_device#TWAIN">Wikipedia</a> for information about the features of this technology.</para>
	/// <para>Users can employ ImGearCap descendant objects and <see cref="ImGearSource"/> object to control the acquisition process: check for possibility
	/// to use certain features (i.e. might turn off ADF when ADF is not available etc.), retrieve and save to a file information about available sources of data,
	/// set up certain capabilities, etc.</para>
	///
	/// <para>Note that <see cref="ImGearCap"/> object should be configured before it makes sense, i.e. initialized, configured etc.</para>
	///
	/// <para>Features are identified by <see cref="P:ImageGear.TWAIN.ImGearCap.ID"/> property.</para>
	///
	/// <para>Derived classes: <see cref="T:ImageGear.TWAIN.ImGearCapOneValue"/>, <see cref="T:ImageGear.TWAIN.ImGearCapRange"/>, <see cref="T:ImageGear.TWAIN.ImGearCapArray"/>, <see cref="T:ImageGear.TWAIN.ImGearCapEnumeration"/> .</para>
	///
	/// <para>Examples: <a href="../twain_user_interface.htm">twain user interface</a>, <a href="../twain_controlling_source_and_acquisition.htm">twain controlling source and acquisition</a>, <a href="../twain_loading_source.htm">twain loading source</a>, <a href="../twain_setting_source.htm">twain setting source</a></para>
	/// </remarks>
	public abstract class ImGearCap : IDisposable
	{
		// Reference to the instance of ImGearCapability structure
		internal CapabilityBlock containerInfo = new CapabilityBlock();

		//Access to the data in capability structure. Instance of ImGearCap operates only THIS data
		[Obsolete("m_Data is an internal property which will be removed from the public API in a future release.")]
		protected IntPtr m_Data = IntPtr.Zero;

        private bool disposed = false;

		///<summary>
		///Default constructor
		///</summary>
		public ImGearCap() {
			containerInfo.Cap = 0;
			// 65535 marks the container type as not yet set until SetContainerInfo supplies a real
			// one.
			containerInfo.ConType = 65535;
			containerInfo.hContainer = IntPtr.Zero;
		}

		//Destructor
		~ImGearCap()
		{
			// This runs only when Dispose was never called, and it frees the native block then.
			Dispose(false);
		}

		/// <summary>
		/// <para>Dispose the allocated object</para>
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// After an explicit Dispose the finalizer is skipped, since the handle has already
			// been freed.
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// Unmanaged memory is released on both the Dispose and finalizer paths; no managed
			// objects are touched, so the disposing flag is not needed.
			if (!disposed)
			{
				if (containerInfo.hContainer != IntPtr.Zero)
				{
					// The lock taken in SetContainerInfo is released before the handle is freed.
					// Freeing goes through FreeHGlobal, which matches the GlobalAlloc family on
					// Windows.
					GlobalUnlock(containerInfo.hContainer);
					Marshal.FreeHGlobal(containerInfo.hContainer);
				}
				// The handle is cleared, so a later Dispose or the finalizer does not free it a
				// second time.
				containerInfo.hContainer = IntPtr.Zero;
			}
			disposed = true;
		}

		/// <summary>
		/// <para>Get the ImGearCapabilities identifier</para>
		/// </summary>
		public ImGearCapabilities ID
		{
			get { return (ImGearCapabilities)containerInfo.Cap; }
			set
			{
				containerInfo.Cap = (ushort)value;
				// Changing the ID also resets the container's item type, so the ID has to be set
				// before any values are read or written.
				SetContainerValueType(GetCapabilityValueType(value));
			}
		}

		/// <summary>
		/// <para>Get the container identifier (Universal Constants)</para>
		/// </summary>
		public ImGearContainerType ContainerType { get { return (ImGearContainerType)containerInfo.ConType; } }


		#region Setter methods

		// Set the TWCapability structure
		internal void SetContainerInfo(CapabilityBlock info)
		{
			// Clear the memory
			Init();

			// The incoming block has to have the container type this instance already holds after
			// Init, e.g. a RANGE block is refused by a ONEVALUE object.
			if (containerInfo.ConType != info.ConType)
				ImGearException.ThrowError(ImGearErrorCodes.TWAIN_CONTAINER_TYPE, Res.GetString("capNotFitId"));

			// Set the up the class
			this.containerInfo = info;

			// Retrieve the pointer to the memory container info
			m_Data = GlobalLock(containerInfo.hContainer);
			// A zero pointer means the handle could not be locked; m_Data is left at zero and
			// every field access through it would be invalid.
			if (m_Data == IntPtr.Zero)
				ImGearException.ThrowError(ImGearErrorCodes.GLOBAL_LOCK, Res.GetString("memFailed"));
			}

		#endregion

		#region internal:
		// Get the size of the capability's container
		internal int GetValueSize(ItemType type)
		{
			int size	= 0;
			// Only ONEVALUE and RANGE widen small items to a full word; the 8- and 16-bit cases
			// below depend on this flag, while 32-bit, FIX32, FRAME and string sizes do not.
			bool usesFullWord = ContainerType == ImGearContainerType.ONEVALUE || ContainerType == ImGearContainerType.RANGE;
			switch(type)
			{
				case ItemType.INT8:
				case ItemType.UINT8:
					// ONEVALUE and RANGE store each item in a 32-bit slot, so an 8-bit item still
					// takes 4 bytes there; ARRAY and ENUMERATION pack items at their own width, 1
					// byte each.
					size = usesFullWord ? Marshal.SizeOf(typeof(uint)) : Marshal.SizeOf(typeof(byte));
					break;
				case ItemType.INT16:
					size = usesFullWord ? Marshal.SizeOf(typeof(uint)) : Marshal.SizeOf(typeof(short));
					break;
				case ItemType.INT32:
					size = Marshal.SizeOf(typeof(int));
					break;
				case ItemType.UINT16:
				case ItemType.BOOL:
					size = usesFullWord ? Marshal.SizeOf(typeof(uint)) : Marshal.SizeOf(typeof(ushort));
					break;
				case ItemType.UINT32:
					size = Marshal.SizeOf(typeof(uint));
					break;
				case ItemType.FIX32:
					size	= Marshal.SizeOf(typeof(FixedNumber));
					break;
				case ItemType.FRAME:
					size	= Marshal.SizeOf(typeof(TwainStructs.Frame));
					break;
				case ItemType.STR32:
					// String item sizes include room for the terminator plus padding, e.g. STR32
					// is 32 characters plus 2 bytes, 34 in all; STR255 is the one case at 256, one
					// byte more than its length.
					size	= 34;
					break;
				case ItemType.STR64:
					size	= 66;
					break;
				case ItemType.STR128:
					size	= 130;
					break;
				case ItemType.STR255:
					size	= 256;
					break;
				case ItemType.STR1024:
				case ItemType.UNI512:
					// STR1024 and UNI512 share one 1026-byte slot, so the item stride is the same
					// for both.
					size	= 1026;
					break;
				default:
					// An unknown item type throws here, so a size of zero is never handed back for
					// a valid type.
					ImGearException.ThrowError(ImGearErrorCodes.TWAIN_CONTAINER_TYPE, Res.GetString("capTypeContainterWrong"));
					break;
			}
			return size;
		}

		/// <summary>
		///  Get the value of the container item, using the offset
		/// </summary>
		/// <param name="item">Container's field pointer</param>
		/// <returns>Capability value to be retrieved</returns>
		[Obsolete("GetItem is an internal method which will be removed from the public API in a future release.")]
		protected object GetItem (IntPtr item)
		{
			object obj = null;
			switch(GetValueType())
			{
 				case ItemType.INT8:		obj = (long)(sbyte)Marshal.ReadByte(item);	break;

				case ItemType.INT16:		obj = (long)Marshal.ReadInt16(item);break;
				case ItemType.INT32:		obj = (long)Marshal.ReadInt32(item);break;

				case ItemType.UINT8:		obj = (long)Marshal.ReadByte(item); break;
				// The cast to ushort before widening keeps 0xFFFF as 65535 rather than -1; UINT32
				// does the same with uint.
				case ItemType.UINT16:	obj = (long)((ushort)Marshal.ReadInt16(item));	break;
				case ItemType.UINT32:	obj = (long)((uint)Marshal.ReadInt32(item));	break;

				// BOOL is read as a 16-bit value, so any nonzero low word gives true, even inside
				// a 32-bit ONEVALUE slot.
				case ItemType.BOOL:		obj = Convert.ToBoolean(Marshal.ReadInt16(item));	break;
				case ItemType.FIX32:
					FixedNumber fix = (FixedNumber)Marshal.PtrToStructure(item, typeof(FixedNumber));
					obj = fix.ToDouble();
					break;
				case ItemType.FRAME:
					ImGearDoubleRectangle rect = new ImGearDoubleRectangle();
					TwainStructs.Frame frame = (TwainStructs.Frame)Marshal.PtrToStructure(item, typeof(TwainStructs.Frame));
					rect.Left = frame.Left.ToDouble(); 
					rect.Top = frame.Top.ToDouble(); 
					rect.Right = frame.Right.ToDouble(); 
					rect.Bottom = frame.Bottom.ToDouble(); 
					obj = rect;
					break;
				case ItemType.STR32:
				case ItemType.STR64:
				case ItemType.STR128:
				case ItemType.STR255:
				case ItemType.STR1024:
				case ItemType.UNI512:
					// Every string type, UNI512 included, is read as ANSI up to the first zero
					// byte.
					obj = Marshal.PtrToStringAnsi(item);
					break;
				default:
					ImGearException.ThrowError(ImGearErrorCodes.TWAIN_CONTAINER_TYPE, Res.GetString("capTypeContainterWrong"));
					break;
			}
			return obj;
		}

		/// <summary>
		/// Set the value of the container item, using the offset
		/// </summary>
		/// <param name="item">Container's field pointer</param>
		/// <param name="value">Capability value to be set up</param>
		[Obsolete("SetItem is an internal method which will be removed from the public API in a future release.")]
		protected void SetItem (IntPtr item, object value)
		{
			switch(GetValueType())
			{
				case ItemType.INT8:		Marshal.WriteByte ( item,  (byte)Convert.ToSByte(value));  break;
				case ItemType.UINT8:	Marshal.WriteByte ( item,  Convert.ToByte(value));  break;

				case ItemType.INT16:		Marshal.WriteInt16( item,  Convert.ToInt16(value)); break;
				// Unsigned 16- and 32-bit values are converted unsigned and their bits written, so
				// e.g. 40000 for UINT16 fits.
				case ItemType.UINT16:	Marshal.WriteInt16( item,  (short)Convert.ToUInt16(value));  break;

				case ItemType.INT32:		Marshal.WriteInt32( item,  Convert.ToInt32(value)); break;
				case ItemType.UINT32:	Marshal.WriteInt32( item,  (int)Convert.ToUInt32(value));  break;

				case ItemType.BOOL:		Marshal.WriteInt16( item,  Convert.ToInt16(value));  break;
				case ItemType.FIX32:
					FixedNumber fix = new FixedNumber();
					fix.SetFromDouble(Convert.ToDouble(value));
					// The true flag frees the old contents at the target before writing; this
					// matters only for structures that hold references.
					Marshal.StructureToPtr(fix, item, true);
					break;
				case ItemType.FRAME:
					TwainStructs.Frame frame = new TwainStructs.Frame();
					// The value has to be an ImGearDoubleRectangle; any other type makes this cast
					// throw InvalidCastException.
					ImGearDoubleRectangle rect = (ImGearDoubleRectangle)value;
					frame.Left.SetFromDouble(rect.Left);
					frame.Top.SetFromDouble(rect.Top);
					frame.Right.SetFromDouble(rect.Right);
					frame.Bottom.SetFromDouble(rect.Bottom);
					Marshal.StructureToPtr(frame, item, true);
					break;
				case ItemType.STR32:
				case ItemType.STR64:
				case ItemType.STR128:
				case ItemType.STR255:
				case ItemType.STR1024:
				case ItemType.UNI512:
					string str_val = Convert.ToString(value);
					// The string is encoded with the system ANSI code page and a terminator is
					// appended. Longer text is cut to the slot size from GetValueSize, e.g. 33
					// bytes and the terminator for STR32.
					byte [] byte_val = Encoding.Default.GetBytes(str_val + "\0");
					int slot_size = GetValueSize(GetValueType());
					if (byte_val.Length > slot_size) byte_val[slot_size - 1] = 0;
					Marshal.Copy(byte_val, 0, item, Math.Min(byte_val.Length, slot_size));
					break;
				default:
					ImGearException.ThrowError(ImGearErrorCodes.TWAIN_CONTAINER_TYPE, Res.GetString("capTypeContainterWrong"));
					break;
			}
		}
		//Find the capabilities type
		internal static ItemType GetCapabilityValueType(ImGearCapabilities capability)
		{
			ItemType valueType = ItemType.INT8;

			// Capability IDs up to ICAP_XFERMECH default to INT8, except for the ones listed
			// below; XFERCOUNT is checked first and returns INT16.
			if (capability <= ImGearCapabilities.ICAP_XFERMECH)
			{
				if (capability == ImGearCapabilities.CAP_XFERCOUNT)
					return ItemType.INT16;

				switch (capability)
				{
					case ImGearCapabilities.ICAP_COMPRESSION:
					case ImGearCapabilities.ICAP_PIXELTYPE:
					case ImGearCapabilities.ICAP_UNITS:
					case ImGearCapabilities.ICAP_XFERMECH:
						valueType = ItemType.UINT16;
						break;
				}
				return valueType;
			}
			switch (capability)
			{
				case ImGearCapabilities.CAP_AUTHOR:
					valueType = ItemType.STR128;
					break;
				case ImGearCapabilities.CAP_CAPTION:
				case ImGearCapabilities.CAP_SERIALNUMBER:
				case ImGearCapabilities.CAP_PRINTERSTRING:
				case ImGearCapabilities.CAP_PRINTERSUFFIX:
					valueType = ItemType.STR255;
					break;
				case ImGearCapabilities.CAP_TIMEDATE:
				case ImGearCapabilities.CAP_DEVICETIMEDATE:
				case ImGearCapabilities.ICAP_HALFTONES:
					valueType = ItemType.STR32;
					break;
				case ImGearCapabilities.CAP_FEEDERENABLED:
				case ImGearCapabilities.CAP_FEEDERLOADED:
				case ImGearCapabilities.CAP_AUTOFEED:
				case ImGearCapabilities.CAP_CLEARPAGE:
				case ImGearCapabilities.CAP_FEEDPAGE:
				case ImGearCapabilities.CAP_REWINDPAGE:
				case ImGearCapabilities.CAP_INDICATORS:
				case ImGearCapabilities.CAP_PAPERDETECTABLE:
				case ImGearCapabilities.CAP_UICONTROLLABLE:
				case ImGearCapabilities.CAP_DEVICEONLINE:
				case ImGearCapabilities.CAP_AUTOSCAN:
				case ImGearCapabilities.CAP_THUMBNAILSENABLED:
				case ImGearCapabilities.CAP_DUPLEXENABLED:
				case ImGearCapabilities.CAP_ENABLEDSUIONLY:
				case ImGearCapabilities.CAP_CUSTOMDSDATA:
				case ImGearCapabilities.CAP_CAMERAPREVIEWUI:
				case ImGearCapabilities.CAP_PRINTERENABLED:
				case ImGearCapabilities.ICAP_AUTOBRIGHT:
				case ImGearCapabilities.ICAP_FLASHUSED:
				case ImGearCapabilities.ICAP_LAMPSTATE:
				case ImGearCapabilities.ICAP_TILES:
				case ImGearCapabilities.ICAP_UNDEFINEDIMAGESIZE:
				case ImGearCapabilities.ICAP_EXTIMAGEINFO:
				case ImGearCapabilities.ICAP_BARCODEDETECTIONENABLED:
				case ImGearCapabilities.ICAP_PATCHCODEDETECTIONENABLED:
				case ImGearCapabilities.ICAP_AUTOMATICBORDERDETECTION:
				case ImGearCapabilities.ICAP_AUTOMATICDESKEW:
				case ImGearCapabilities.ICAP_AUTOMATICROTATE:
					valueType = ItemType.BOOL;
					break;
				case ImGearCapabilities.CAP_SUPPORTEDCAPS:
				case ImGearCapabilities.CAP_EXTENDEDCAPS:
				case ImGearCapabilities.CAP_DUPLEX:
				case ImGearCapabilities.CAP_JOBCONTROL:
				case ImGearCapabilities.CAP_ALARMS:
				case ImGearCapabilities.CAP_CLEARBUFFERS:
				case ImGearCapabilities.CAP_POWERSUPPLY:
				case ImGearCapabilities.CAP_DEVICEEVENT:
				case ImGearCapabilities.CAP_PRINTER:
				case ImGearCapabilities.CAP_PRINTERMODE:
				case ImGearCapabilities.CAP_LANGUAGE:
				case ImGearCapabilities.CAP_FEEDERALIGNMENT:
				case ImGearCapabilities.CAP_FEEDERORDER:
				case ImGearCapabilities.ICAP_FILTER:
				case ImGearCapabilities.ICAP_IMAGEFILEFORMAT:
				case ImGearCapabilities.ICAP_LIGHTSOURCE:
				case ImGearCapabilities.ICAP_ORIENTATION:
				case ImGearCapabilities.ICAP_MAXFRAMES:
				case ImGearCapabilities.ICAP_BITORDER:
				case ImGearCapabilities.ICAP_CCITTKFACTOR:
				case ImGearCapabilities.ICAP_LIGHTPATH:
				case ImGearCapabilities.ICAP_PIXELFLAVOR:
				case ImGearCapabilities.ICAP_PLANARCHUNKY:
				case ImGearCapabilities.ICAP_SUPPORTEDSIZES:
				case ImGearCapabilities.ICAP_BITORDERCODES:
				case ImGearCapabilities.ICAP_PIXELFLAVORCODES:
				case ImGearCapabilities.ICAP_JPEGPIXELTYPE:
				case ImGearCapabilities.ICAP_TIMEFILL:
				case ImGearCapabilities.ICAP_BITDEPTH:
				case ImGearCapabilities.ICAP_BITDEPTHREDUCTION:
				case ImGearCapabilities.ICAP_FLIPROTATION:
				case ImGearCapabilities.ICAP_SUPPORTEDBARCODETYPES:
				case ImGearCapabilities.ICAP_BARCODESEARCHPRIORITIES:
				case ImGearCapabilities.ICAP_BARCODESEARCHMODE:
				case ImGearCapabilities.ICAP_SUPPORTEDPATCHCODETYPES:
				case ImGearCapabilities.ICAP_PATCHCODESEARCHPRIORITIES:
				case ImGearCapabilities.ICAP_PATCHCODESEARCHMODE:
				case ImGearCapabilities.ICAP_FLASHUSED2:
				case ImGearCapabilities.ICAP_IMAGEFILTER:
				case ImGearCapabilities.ICAP_NOISEFILTER:
				case ImGearCapabilities.ICAP_OVERSCAN:
				case ImGearCapabilities.ACAP_AUDIOFILEFORMAT:
				case ImGearCapabilities.ACAP_XFERMECH:
					valueType = ItemType.UINT16;
					break;
				case ImGearCapabilities.CAP_ENDORSER:
				case ImGearCapabilities.CAP_MAXBATCHBUFFERS:
				case ImGearCapabilities.CAP_PRINTERINDEX:
				case ImGearCapabilities.ICAP_IMAGEDATASET:
				case ImGearCapabilities.ICAP_BARCODEMAXSEARCHPRIORITIES:
				case ImGearCapabilities.ICAP_BARCODEMAXRETRIES:
				case ImGearCapabilities.ICAP_BARCODETIMEOUT:
				case ImGearCapabilities.ICAP_PATCHCODEMAXSEARCHPRIORITIES:
				case ImGearCapabilities.ICAP_PATCHCODEMAXRETRIES:
				case ImGearCapabilities.ICAP_PATCHCODETIMEOUT:
					valueType = ItemType.UINT32;
					break;
				case ImGearCapabilities.CAP_ALARMVOLUME:
				case ImGearCapabilities.CAP_AUTOMATICCAPTURE:
				case ImGearCapabilities.CAP_TIMEBEFOREFIRSTCAPTURE:
				case ImGearCapabilities.CAP_TIMEBETWEENCAPTURES:
				case ImGearCapabilities.CAP_BATTERYMINUTES:
					valueType = ItemType.INT32;
					break;
				case ImGearCapabilities.CAP_BATTERYPERCENTAGE:
				case ImGearCapabilities.ICAP_ZOOMFACTOR:
				case ImGearCapabilities.ICAP_JPEGQUALITY:
					valueType = ItemType.INT16;
					break;
				case ImGearCapabilities.ICAP_BRIGHTNESS:
				case ImGearCapabilities.ICAP_CONTRAST:
				case ImGearCapabilities.ICAP_EXPOSURETIME:
				case ImGearCapabilities.ICAP_GAMMA:
				case ImGearCapabilities.ICAP_HIGHLIGHT:
				case ImGearCapabilities.ICAP_PHYSICALWIDTH:
				case ImGearCapabilities.ICAP_PHYSICALHEIGHT:
				case ImGearCapabilities.ICAP_SHADOW:
				case ImGearCapabilities.ICAP_XNATIVERESOLUTION:
				case ImGearCapabilities.ICAP_YNATIVERESOLUTION:
				case ImGearCapabilities.ICAP_XRESOLUTION:
				case ImGearCapabilities.ICAP_YRESOLUTION:
				case ImGearCapabilities.ICAP_ROTATION:
				case ImGearCapabilities.ICAP_THRESHOLD:
				case ImGearCapabilities.ICAP_XSCALING:
				case ImGearCapabilities.ICAP_YSCALING:
				case ImGearCapabilities.ICAP_MINIMUMHEIGHT:
				case ImGearCapabilities.ICAP_MINIMUMWIDTH:
					valueType = ItemType.FIX32;
					break;
				case ImGearCapabilities.ICAP_CUSTHALFTONE:
					valueType = ItemType.UINT8;
					break;
				case ImGearCapabilities.ICAP_FRAMES:
					valueType = ItemType.FRAME;
					break;
				// An ID that is not listed falls back to INT8, so an unknown capability gets
				// 1-byte items rather than an error.
				default:
					break;
			}
			return valueType;
		}
	
		#endregion

		/// <summary>
		///  Get the container known by key that stored in container structure
		/// </summary>
		/// <param name="structType">Container structure type</param>
		/// <param name="fieldName">Field's name</param>
		/// <returns>Container field pointer</returns>
		[Obsolete("GetContainerFieldPtr is an internal method which will be removed from the public API in a future release.")]
		protected IntPtr GetContainerFieldPtr(Type structType, string fieldName)
		{
			// Field address = locked base plus the field's marshalled offset, e.g. a base of
			// 0x1000 and an offset of 8 give 0x1008; this is valid only while the handle stays
			// locked by SetContainerInfo.
			return (IntPtr)(m_Data.ToInt64() + Marshal.OffsetOf(structType, fieldName).ToInt64());
		}
		#region Externs


		/// <summary>
		/// Locks a movable block of memory, increments its lock count, and returns a pointer to the first byte of the memory block.
		///<example>
		///<code>
		/// // C#
		/// // Allocate
		/// IntPtr snd = Marshal.AllocHGlobal(source.Length);
		/// Marshal.Copy(source, 0, snd, source.Length);
		/// // Deallocate
		/// GlobalUnlock(snd);
		/// Marshal.FreeHGlobal(snd);
		/// snd = IntPtr.Zero;
		///</code>
		///</example>
		///<para><a href="https://learn.microsoft.com/en-us/windows/desktop/api/winbase/nf-winbase-globallock">Windows API documentation</a>.</para>
		/// </summary>
		/// <param name="hMem">A handle identifying the object to be locked. This handle is returned by either the GlobalAlloc or GlobalReAlloc function.</param>
		[Obsolete("GlobalLock is an internal method which will be removed from the public API in a future release.")]
		[DllImport ("kernel32.dll")]
		protected extern static IntPtr GlobalLock(IntPtr hMem);

		/// <summary>
		/// <para>Unlocks a global memory object.</para>
		/// <para><a href="https://learn.microsoft.com/en-us/windows/desktop/api/winbase/nf-winbase-globalunlock">API documentation</a></para>
		/// </summary>
		/// <param name="hMem">The handle to the global memory object. This handle is returned by either the GlobalAlloc or GlobalReAlloc function.</param>
		/// <returns>True if successful.</returns>
		[Obsolete("GlobalUnlock is an internal method which will be removed from the public API in a future release.")]
		[DllImport ("kernel32.dll")]
		protected extern static bool GlobalUnlock(IntPtr hMem);

		#endregion
		
		#region Methods
		//Init capability structure
		[Obsolete("Init is an internal method which will be removed from the public API in a future release.")]
		protected abstract void Init();
		
		#endregion

		#region Properties
		//Get of Set the capability container structure
		internal abstract ItemType GetValueType();
		internal abstract void SetValueType(ItemType type);

		internal abstract void SetContainerValueType(ItemType type);

		#endregion
	}
}
