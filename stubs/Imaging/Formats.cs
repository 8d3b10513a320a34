// Stand-in for the imaging library's format filters: BMP (and packed DIBs) read and written here,
// PNG and JPEG written through SkiaSharp, TIFF written through LibTiff.NET.
using System;
using System.Collections.Generic;
using System.IO;
using BitMiracle.LibTiff.Classic;
using ImageGear.Core;
using PaletteUtilities;
using SkiaSharp;

namespace ImageGear.Formats
{
    public enum ImGearFormats
    {
        UNKNOWN = 0,
        BMP = 1,
        PNG = 14,
        TIF = 20,
        JPG = 46
    }

    /// <summary>A saving format: the low 16 bits are the format id.</summary>
    public enum ImGearSavingFormats
    {
        BMP_UNCOMPR = ImGearFormats.BMP,
        PNG = ImGearFormats.PNG,
        TIF_UNCOMPR = ImGearFormats.TIF,
        JPG = ImGearFormats.JPG
    }

    public enum ImGearSavingModes
    {
        /// <summary>Put the page at the given index among the pages already in the stream.</summary>
        INSERT = 1
    }

    public interface IImGearFormat
    {
        string DefaultExtension { get; }
        ImGearControlParameters Parameters { get; }
    }

    public class ImGearControlParameters
    {
        private readonly ImGearControlParameter[] parameters;

        internal ImGearControlParameters(params ImGearControlParameter[] parameters)
        {
            this.parameters = parameters;
        }

        public ImGearControlParameter GetByName(string name)
        {
            ImGearControlParameter parameter = Array.Find(parameters, p => p.Name == name);
            if (parameter == null)
            {
                ImGearException.ThrowError(ImGearErrorCodes.InvalidArguments, name);
            }
            return parameter;
        }
    }

    internal class ImGearFormat : IImGearFormat
    {
        internal ImGearFormat(string defaultExtension, params ImGearControlParameter[] parameters)
        {
            DefaultExtension = defaultExtension;
            Parameters = new ImGearControlParameters(parameters);
        }

        public string DefaultExtension { get; }
        public ImGearControlParameters Parameters { get; }
    }

    public class ImGearFilters
    {
        // The BMP filter's two parameters: whether the stream is a packed DIB with no file header,
        // and a second one that is kept as given.
        internal readonly ImGearFormat Bmp = new ImGearFormat("*.bmp;*.dib",
            new ImGearControlParameter("ValueFieldNames_74c3f627", false),
            new ImGearControlParameter("EnumFieldNames_74c3f638", 0));

        private readonly Dictionary<ImGearFormats, ImGearFormat> formats;

        internal ImGearFilters()
        {
            formats = new Dictionary<ImGearFormats, ImGearFormat>
            {
                { ImGearFormats.BMP, Bmp },
                { ImGearFormats.PNG, new ImGearFormat("*.png") },
                { ImGearFormats.TIF, new ImGearFormat("*.tif;*.tiff") },
                { ImGearFormats.JPG, new ImGearFormat("*.jpg;*.jpeg") }
            };
        }

        public IImGearFormat Get(ImGearFormats format)
        {
            if (!formats.TryGetValue(format, out ImGearFormat filter))
            {
                ImGearException.ThrowError(ImGearErrorCodes.InvalidArguments, format.ToString());
            }
            return filter;
        }
    }

    public static class ImGearFileFormats
    {
        public static ImGearFilters Filters { get; } = new ImGearFilters();

        /// <summary>Loads a BMP, or a packed DIB while the BMP filter says so: 1, 4, 8 or 24 bits.</summary>
        public static ImGearPage LoadPageFromImageStream(CoreIO.ImageStream stream, int pageIndex)
        {
            byte[] data = stream.ReadAll(0);
            bool packed = (bool)Filters.Bmp.Parameters.GetByName("ValueFieldNames_74c3f627").Value;
            if (!packed && (data.Length < 14 || data[0] != 'B' || data[1] != 'M'))
            {
                ImGearException.ThrowError(ImGearErrorCodes.InvalidArguments, "not a BMP stream");
            }
            int header = packed ? 0 : 14;
            int headerSize = BitConverter.ToInt32(data, header);
            int width = BitConverter.ToInt32(data, header + 4);
            int height = BitConverter.ToInt32(data, header + 8);
            int bits = BitConverter.ToInt16(data, header + 14);
            int colorsUsed = BitConverter.ToInt32(data, header + 32);
            int colorCount = bits <= 8 ? (colorsUsed != 0 ? colorsUsed : 1 << bits) : 0;
            int paletteStart = header + headerSize;
            int pixelStart = packed ? paletteStart + colorCount * 4 : BitConverter.ToInt32(data, 10);
            bool bottomUp = height > 0;
            height = Math.Abs(height);
            ImGearRasterPage page = bits == 24
                ? new ImGearRasterPage(width, height, new ImGearColorSpace(ImGearColorSpaceIDs.RGB), new[] { 8, 8, 8 }, true)
                : new ImGearRasterPage(width, height, new ImGearColorSpace(ImGearColorSpaceIDs.Indexed), new[] { bits }, true);
            if (colorCount > 0)
            {
                ImGearRGBQuad[] palette = new ImGearRGBQuad[colorCount];
                for (int i = 0; i < colorCount; i++)
                {
                    int entry = paletteStart + i * 4;
                    palette[i] = new ImGearRGBQuad { Blue = data[entry], Green = data[entry + 1], Red = data[entry + 2] };
                }
                page.DIB.Palette = palette;
            }
            int stride = (width * bits + 31) / 32 * 4;
            for (int y = 0; y < height; y++)
            {
                int row = pixelStart + (bottomUp ? height - 1 - y : y) * stride;
                for (int x = 0; x < width; x++)
                {
                    if (bits == 24)
                    {
                        page.DIB[x, y, 0] = data[row + x * 3 + 2];
                        page.DIB[x, y, 1] = data[row + x * 3 + 1];
                        page.DIB[x, y, 2] = data[row + x * 3];
                    }
                    else
                    {
                        int bit = x * bits;
                        page.DIB[x, y, 0] = (data[row + bit / 8] >> (8 - bits - bit % 8)) & ((1 << bits) - 1);
                    }
                }
            }
            return page;
        }

        /// <summary>
        /// Saves the page. TIFF puts it at pageIndex among the pages already in the stream; the
        /// one-page formats replace the stream's content.
        /// </summary>
        public static void SavePageToImageStream(ImGearPage page, CoreIO.ImageStream stream, int pageIndex, ImGearSavingModes mode, ImGearSavingFormats savingFormat)
        {
            switch ((ImGearFormats)((int)savingFormat & 65535))
            {
                case ImGearFormats.BMP:
                    stream.Replace(SaveBmp(page.DIB));
                    break;
                case ImGearFormats.PNG:
                    stream.Replace(SaveWithSkia(page.DIB, SKEncodedImageFormat.Png));
                    break;
                case ImGearFormats.JPG:
                    stream.Replace(SaveWithSkia(page.DIB, SKEncodedImageFormat.Jpeg));
                    break;
                case ImGearFormats.TIF:
                    byte[] existing = stream.ReadAll(0);
                    List<ImGearDIB> pages = existing.Length > 0 ? ReadTiff(existing) : new List<ImGearDIB>();
                    pages.Insert(Math.Min(pageIndex, pages.Count), page.DIB);
                    stream.Replace(SaveTiff(pages));
                    break;
                default:
                    ImGearException.ThrowError(ImGearErrorCodes.InvalidArguments, savingFormat.ToString());
                    break;
            }
        }

        private static byte[] SaveBmp(ImGearDIB dib)
        {
            int bits = dib.ChannelCount == 1 ? dib.BitDepth : 24;
            ImGearRGBQuad[] palette = bits <= 8 ? dib.EffectivePalette : new ImGearRGBQuad[0];
            int colorCount = bits <= 8 ? 1 << bits : 0;
            int stride = (dib.Width * bits + 31) / 32 * 4;
            int pixelStart = 54 + colorCount * 4;
            byte[] data = new byte[pixelStart + stride * dib.Height];
            data[0] = (byte)'B';
            data[1] = (byte)'M';
            BitConverter.GetBytes(data.Length).CopyTo(data, 2);
            BitConverter.GetBytes(pixelStart).CopyTo(data, 10);
            BitConverter.GetBytes(40).CopyTo(data, 14);
            BitConverter.GetBytes(dib.Width).CopyTo(data, 18);
            BitConverter.GetBytes(dib.Height).CopyTo(data, 22);
            BitConverter.GetBytes((short)1).CopyTo(data, 26);
            BitConverter.GetBytes((short)bits).CopyTo(data, 28);
            BitConverter.GetBytes(stride * dib.Height).CopyTo(data, 34);
            BitConverter.GetBytes(colorCount).CopyTo(data, 46);
            for (int i = 0; i < Math.Min(colorCount, palette.Length); i++)
            {
                data[54 + i * 4] = palette[i].Blue;
                data[55 + i * 4] = palette[i].Green;
                data[56 + i * 4] = palette[i].Red;
            }
            for (int y = 0; y < dib.Height; y++)
            {
                int row = pixelStart + (dib.Height - 1 - y) * stride;
                for (int x = 0; x < dib.Width; x++)
                {
                    if (bits == 24)
                    {
                        ImGearRGBQuad color = dib.ColorAt(x, y);
                        data[row + x * 3] = color.Blue;
                        data[row + x * 3 + 1] = color.Green;
                        data[row + x * 3 + 2] = color.Red;
                    }
                    else
                    {
                        int bit = x * bits;
                        data[row + bit / 8] |= (byte)(dib[x, y, 0] << (8 - bits - bit % 8));
                    }
                }
            }
            return data;
        }

        private static byte[] SaveWithSkia(ImGearDIB dib, SKEncodedImageFormat format)
        {
            using (SKBitmap bitmap = new SKBitmap(dib.Width, dib.Height, SKColorType.Rgba8888, SKAlphaType.Opaque))
            {
                for (int y = 0; y < dib.Height; y++)
                {
                    for (int x = 0; x < dib.Width; x++)
                    {
                        ImGearRGBQuad color = dib.ColorAt(x, y);
                        bitmap.SetPixel(x, y, new SKColor(color.Red, color.Green, color.Blue));
                    }
                }
                using (SKData encoded = bitmap.Encode(format, 100))
                {
                    return encoded.ToArray();
                }
            }
        }

        /// <summary>Writes every page: RGB pages as RGB, one-channel pages with their palette.</summary>
        private static byte[] SaveTiff(List<ImGearDIB> pages)
        {
            MemoryStream output = new MemoryStream();
            using (Tiff tiff = Tiff.ClientOpen("page", "w", output, new TiffStream()))
            {
                foreach (ImGearDIB dib in pages)
                {
                    bool rgb = dib.ChannelCount >= 3;
                    int bits = rgb ? 8 : dib.BitDepth;
                    tiff.SetField(TiffTag.IMAGEWIDTH, dib.Width);
                    tiff.SetField(TiffTag.IMAGELENGTH, dib.Height);
                    tiff.SetField(TiffTag.BITSPERSAMPLE, bits);
                    tiff.SetField(TiffTag.SAMPLESPERPIXEL, rgb ? 3 : 1);
                    tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    tiff.SetField(TiffTag.ROWSPERSTRIP, dib.Height);
                    tiff.SetField(TiffTag.COMPRESSION, BitMiracle.LibTiff.Classic.Compression.NONE);
                    tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                    tiff.SetField(TiffTag.PHOTOMETRIC, rgb ? Photometric.RGB : Photometric.PALETTE);
                    if (!rgb)
                    {
                        ImGearRGBQuad[] palette = dib.EffectivePalette;
                        ushort[][] map = { new ushort[1 << bits], new ushort[1 << bits], new ushort[1 << bits] };
                        for (int i = 0; i < Math.Min(palette.Length, 1 << bits); i++)
                        {
                            map[0][i] = (ushort)(palette[i].Red * 257);
                            map[1][i] = (ushort)(palette[i].Green * 257);
                            map[2][i] = (ushort)(palette[i].Blue * 257);
                        }
                        tiff.SetField(TiffTag.COLORMAP, map[0], map[1], map[2]);
                    }
                    byte[] line = new byte[tiff.ScanlineSize()];
                    for (int y = 0; y < dib.Height; y++)
                    {
                        Array.Clear(line, 0, line.Length);
                        for (int x = 0; x < dib.Width; x++)
                        {
                            if (rgb)
                            {
                                ImGearRGBQuad color = dib.ColorAt(x, y);
                                line[x * 3] = color.Red;
                                line[x * 3 + 1] = color.Green;
                                line[x * 3 + 2] = color.Blue;
                            }
                            else
                            {
                                int bit = x * bits;
                                line[bit / 8] |= (byte)(dib[x, y, 0] << (8 - bits - bit % 8));
                            }
                        }
                        tiff.WriteScanline(line, y);
                    }
                    tiff.WriteDirectory();
                }
            }
            return output.ToArray();
        }

        /// <summary>Reads back the pages that SaveTiff wrote, so that a new one can go in among them.</summary>
        private static List<ImGearDIB> ReadTiff(byte[] data)
        {
            List<ImGearDIB> pages = new List<ImGearDIB>();
            using (Tiff tiff = Tiff.ClientOpen("page", "r", new MemoryStream(data), new TiffStream()))
            {
                do
                {
                    int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                    int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                    int bits = tiff.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt();
                    bool rgb = tiff.GetField(TiffTag.SAMPLESPERPIXEL)[0].ToInt() >= 3;
                    ImGearDIB dib = rgb
                        ? new ImGearDIB(width, height, new ImGearColorSpace(ImGearColorSpaceIDs.RGB), new[] { 8, 8, 8 })
                        : new ImGearDIB(width, height, new ImGearColorSpace(ImGearColorSpaceIDs.Indexed), new[] { bits });
                    if (!rgb)
                    {
                        FieldValue[] map = tiff.GetField(TiffTag.COLORMAP);
                        ushort[] red = map[0].ToUShortArray(), green = map[1].ToUShortArray(), blue = map[2].ToUShortArray();
                        dib.Palette = new ImGearRGBQuad[1 << bits];
                        for (int i = 0; i < dib.Palette.Length; i++)
                        {
                            dib.Palette[i] = new ImGearRGBQuad { Red = (byte)(red[i] >> 8), Green = (byte)(green[i] >> 8), Blue = (byte)(blue[i] >> 8) };
                        }
                    }
                    byte[] line = new byte[tiff.ScanlineSize()];
                    for (int y = 0; y < height; y++)
                    {
                        tiff.ReadScanline(line, y);
                        for (int x = 0; x < width; x++)
                        {
                            for (int channel = 0; channel < dib.ChannelCount; channel++)
                            {
                                int bit = (x * dib.ChannelCount + channel) * bits;
                                dib[x, y, channel] = (line[bit / 8] >> (8 - bits - bit % 8)) & ((1 << bits) - 1);
                            }
                        }
                    }
                    pages.Add(dib);
                }
                while (tiff.ReadDirectory());
            }
            return pages;
        }
    }
}
