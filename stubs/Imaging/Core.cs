// Stand-in for the imaging library's core namespace (errors, licensing, the page model): only the
// members that the TWAIN component calls, plus what their own work needs.
using System;
using System.Collections.Generic;
using System.Linq;
using PaletteUtilities;

namespace ImageGear.Core
{
    public enum ImGearErrorCodes
    {
        TWAIN_CONTAINER_TYPE = 100,
        GLOBAL_LOCK = 101,
        UnableToLockMemory = 102,
        ArrayOutOfRange = 103,
        InvalidArguments = 104
    }

    public class ImGearException : Exception
    {
        public ImGearException(ImGearErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ImGearErrorCodes ErrorCode { get; }

        public static void ThrowError(ImGearErrorCodes code)
        {
            throw new ImGearException(code, code.ToString());
        }

        public static void ThrowError(ImGearErrorCodes code, string message)
        {
            throw new ImGearException(code, message);
        }

        public static void ThrowError(ImGearErrorCodes code, string message, params int[] values)
        {
            throw new ImGearException(code, string.Format(message, values.Cast<object>().ToArray()));
        }
    }

    public static class ImGearWarning
    {
        public static void Raise(ImGearErrorCodes code, string message)
        {
            System.Diagnostics.Trace.TraceWarning("{0}: {1}", code, message);
        }
    }

    /// <summary>The licence check. No licence can be installed here, so no component is licensed.</summary>
    public static class ImGearLicense
    {
        /// <summary>Registration is taken; it licenses nothing.</summary>
        public static void RegisterComponent(CoreIO.LicenseComponent component, int version)
        {
        }

        public static bool IsComponentLicensed()
        {
            return false;
        }
    }

    public class ImGearDocument
    {
        public ImGearPageCollection Pages { get; } = new ImGearPageCollection();
    }

    public class ImGearPageCollection
    {
        private readonly List<ImGearPage> pages = new List<ImGearPage>();

        public int Count => pages.Count;

        public ImGearPage this[int index] => pages[index];

        /// <summary>A null page (a transfer that left nothing in memory) adds nothing.</summary>
        public void Add(ImGearPage page)
        {
            if (page != null)
            {
                pages.Add(page);
            }
        }
    }

    public abstract class ImGearPage
    {
        public ImGearDIB DIB { get; protected set; }
    }

    public class ImGearRasterPage : ImGearPage
    {
        public ImGearRasterPage(int width, int height, ImGearColorSpace colorSpace, int[] channelDepths, bool clear)
        {
            DIB = new ImGearDIB(width, height, colorSpace, channelDepths);
        }
    }

    /// <summary>The pixels of a page: one int a sample, rows top-down, channels interleaved.</summary>
    public class ImGearDIB
    {
        internal int Width;
        internal int[] Samples;
        internal readonly ImGearColorSpace ColorSpace;

        internal ImGearDIB(int width, int height, ImGearColorSpace colorSpace, int[] channelDepths)
        {
            Width = width;
            Height = height;
            ColorSpace = colorSpace;
            ChannelDepths = channelDepths;
            Samples = new int[width * height * channelDepths.Length];
        }

        public IImGearResolution ImageResolution { get; set; }
        public ImGearRGBQuad[] Palette { get; set; }
        public int Height { get; internal set; }
        public int[] ChannelDepths { get; }
        public int ChannelCount => ChannelDepths.Length;
        public int BitDepth => ChannelDepths.Sum();

        /// <summary>The storage width of one sample.</summary>
        public int BitsPerChannel => ChannelDepths[0] <= 8 ? 8 : ChannelDepths[0] <= 16 ? 16 : 32;

        public void UpdateRowFrom(int x, int y, ImGearPixelArray pixels)
        {
            Array.Copy(pixels.Values, 0, Samples, (y * Width + x) * ChannelCount, pixels.Values.Length);
        }

        internal int this[int x, int y, int channel]
        {
            get { return Samples[(y * Width + x) * ChannelCount + channel]; }
            set { Samples[(y * Width + x) * ChannelCount + channel] = value; }
        }

        /// <summary>An indexed or gray page with no palette set reads as a gray ramp, 0 black.</summary>
        internal ImGearRGBQuad[] EffectivePalette => Palette ?? Palettes.CreateGrayPalette(BitDepth);

        internal ImGearRGBQuad ColorAt(int x, int y)
        {
            if (ChannelCount >= 3)
            {
                return new ImGearRGBQuad { Red = (byte)this[x, y, 0], Green = (byte)this[x, y, 1], Blue = (byte)this[x, y, 2] };
            }
            ImGearRGBQuad[] palette = EffectivePalette;
            int index = this[x, y, 0];
            return index < palette.Length ? palette[index] : default(ImGearRGBQuad);
        }
    }

    public class ImGearPixelArray
    {
        internal readonly int[] Values;
        private readonly int channelCount;

        public ImGearPixelArray(int count, int channelCount, int bitsPerChannel)
        {
            Values = new int[count * channelCount];
            this.channelCount = channelCount;
        }

        public int this[int index, int channel]
        {
            get { return Values[index * channelCount + channel]; }
            set { Values[index * channelCount + channel] = value; }
        }
    }

    public enum ImGearColorSpaceIDs
    {
        Default = 0,
        RGB = 1,
        Gray = 2,
        Indexed = 3,
        CIEXYZ = 6,
        CMY = 8,
        CMYK = 9,
        YUV = 11
    }

    public class ImGearColorSpace
    {
        public ImGearColorSpace(ImGearColorSpaceIDs value)
        {
            Value = value;
        }

        public ImGearColorSpaceIDs Value { get; set; }

        public int ColorChannelCount
        {
            get
            {
                switch (Value)
                {
                    case ImGearColorSpaceIDs.Gray:
                    case ImGearColorSpaceIDs.Indexed:
                        return 1;
                    case ImGearColorSpaceIDs.RGB:
                    case ImGearColorSpaceIDs.CMY:
                    case ImGearColorSpaceIDs.CIEXYZ:
                    case ImGearColorSpaceIDs.YUV:
                        return 3;
                    case ImGearColorSpaceIDs.CMYK:
                        return 4;
                    default:
                        return 0;
                }
            }
        }
    }

    public enum ImGearResolutionUnits
    {
        NONE = 0,
        INCH = 2,
        CENTIMETER = 3
    }

    public interface IImGearResolution
    {
        int XNumerator { get; }
        int XDenominator { get; }
        int YNumerator { get; }
        int YDenominator { get; }
        ImGearResolutionUnits Units { get; }
    }

    public struct ImGearResolution : IImGearResolution
    {
        public int XNumerator { get; set; }
        public int XDenominator { get; set; }
        public int YNumerator { get; set; }
        public int YDenominator { get; set; }
        public ImGearResolutionUnits Units { get; set; }
    }

    public struct ImGearRGBQuad
    {
        public byte Red;
        public byte Green;
        public byte Blue;
    }

    public class ImGearDoubleRectangle
    {
        public ImGearDoubleRectangle()
        {
        }

        public ImGearDoubleRectangle(double width, double height)
        {
            Right = width;
            Bottom = height;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public class ImGearControlParameter
    {
        internal ImGearControlParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; set; }
    }
}
