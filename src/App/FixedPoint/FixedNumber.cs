/*
 * Stores a signed 16.16 fixed-point number as a packed whole/fraction pair and converts it to and
 * from double.
 */
using System.Runtime.InteropServices;

namespace App.FixedPoint
{
	#region Structures
	[ StructLayout( LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack=2 )]
	internal struct FixedNumber
	{
		public short Whole;
		public ushort Frac;


		public double ToDouble()
		{
			return Whole + Frac / 65536.0;
		}

		public void SetFromDouble(double val)
		{
			 // Scales by 65536 and adds 0.5 before truncating, so 1.5 gives 98304, split into
			 // Whole 1 and Frac 32768.
			 int    intval = (int)(val * 65536.0 + 0.5);
			 Whole = (short)(intval >> 16);
			 Frac = (ushort)(intval & 0xFFFF);
		}
	} // FixedNumber



	#endregion    
}
