using System;
using System.Runtime.InteropServices;

namespace App.Text
{
	/// <summary>TW_CUSTOMDSDATA: the length and handle of a source's custom settings.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	internal struct CustomDsDataInfo
	{
		public int InfoLength;
		public IntPtr InfoData;
	}

	/// <summary>A window message record; only its size is used, for the message pump's buffer.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct EventRecord
	{
		public IntPtr hwnd;
		public uint message;
		public IntPtr wParam;
		public IntPtr lParam;
		public uint time;
		public int pointX;
		public int pointY;
	}
}
