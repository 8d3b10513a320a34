// Stand-in for the imaging library's codecs and pixel helpers: CCITT decoding (handed to
// LibTiff.NET), bit unpacking, gray palettes and cropping.
using System;
using System.IO;
using BitMiracle.LibTiff.Classic;
using ImageGear.Core;
using PaletteUtilities;

namespace CompressionCodecs
{
    /// <summary>
    /// Decodes a raw CCITT stream into a 1-bit page. Vanilla data has white as 0 and black as 1,
    /// chocolate the other way round; the page gets the palette that shows them so.
    /// </summary>
    public class CcittDecoder
    {
        private readonly bool lsbFirst;
        private readonly bool vanilla;

        public CcittDecoder(bool lsbFirst, bool vanilla)
        {
            this.lsbFirst = lsbFirst;
            this.vanilla = vanilla;
        }

        /// <summary>T.4 one-dimensional: EOLs padded to bytes, uncompressed mode, or no EOLs at all (Modified Huffman).</summary>
        public void DecodeGroup3OneDimensional(CoreIO.ImageStream stream, int offset, ImGearDIB dib, int rows, int firstRow, bool byteAlignedEols, bool uncompressedMode, bool noEols)
        {
            Group3Opt options = (byteAlignedEols ? Group3Opt.FILLBITS : 0) | (uncompressedMode ? Group3Opt.UNCOMPRESSED : 0);
            Decode(stream, offset, dib, rows, firstRow, noEols ? BitMiracle.LibTiff.Classic.Compression.CCITTRLE : BitMiracle.LibTiff.Classic.Compression.CCITTFAX3, options);
        }

        public void DecodeGroup3TwoDimensional(CoreIO.ImageStream stream, int offset, ImGearDIB dib, int rows, int firstRow)
        {
            Decode(stream, offset, dib, rows, firstRow, BitMiracle.LibTiff.Classic.Compression.CCITTFAX3, Group3Opt.ENCODING2D);
        }

        public void DecodeGroup4(CoreIO.ImageStream stream, int offset, ImGearDIB dib, int rows, int firstRow)
        {
            Decode(stream, offset, dib, rows, firstRow, BitMiracle.LibTiff.Classic.Compression.CCITTFAX4, 0);
        }

        private void Decode(CoreIO.ImageStream stream, int offset, ImGearDIB dib, int rows, int firstRow, BitMiracle.LibTiff.Classic.Compression compression, Group3Opt options)
        {
            byte[] data = stream.ReadAll(offset);
            // The raw stream goes into a one-strip TIFF in memory, which LibTiff.NET then decodes.
            MemoryStream tiffData = new MemoryStream();
            using (Tiff tiff = Tiff.ClientOpen("ccitt", "w", tiffData, new TiffStream()))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, dib.Width);
                tiff.SetField(TiffTag.IMAGELENGTH, rows);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 1);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
                tiff.SetField(TiffTag.COMPRESSION, compression);
                tiff.SetField(TiffTag.FILLORDER, lsbFirst ? FillOrder.LSB2MSB : FillOrder.MSB2LSB);
                tiff.SetField(TiffTag.ROWSPERSTRIP, rows);
                if (compression == BitMiracle.LibTiff.Classic.Compression.CCITTFAX3)
                {
                    tiff.SetField(TiffTag.GROUP3OPTIONS, options);
                }
                tiff.WriteRawStrip(0, data, data.Length);
            }
            using (Tiff tiff = Tiff.ClientOpen("ccitt", "r", new MemoryStream(tiffData.ToArray()), new TiffStream()))
            {
                byte[] line = new byte[tiff.ScanlineSize()];
                for (int row = 0; row < rows; row++)
                {
                    tiff.ReadScanline(line, row);
                    for (int x = 0; x < dib.Width; x++)
                    {
                        int black = (line[x >> 3] >> (7 - (x & 7))) & 1;
                        dib[x, firstRow + row, 0] = vanilla ? black : 1 - black;
                    }
                }
            }
            dib.Palette = vanilla ? Palettes.CreateReversedGrayPalette(1) : Palettes.CreateGrayPalette(1);
        }
    }
}

namespace PixelConversion
{
    /// <summary>Packed MSB-first samples to one byte each.</summary>
    public static class BitUnpacker
    {
        public static void UnpackOneBit(byte[] source, int sourceOffset, byte[] destination, int destinationOffset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                destination[destinationOffset + i] = (byte)((source[sourceOffset + i / 8] >> (7 - i % 8)) & 1);
            }
        }

        public static void UnpackFourBit(byte[] source, int sourceOffset, byte[] destination, int destinationOffset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                destination[destinationOffset + i] = (byte)((source[sourceOffset + i / 2] >> (i % 2 == 0 ? 4 : 0)) & 15);
            }
        }
    }
}

namespace PaletteUtilities
{
    public static class Palettes
    {
        /// <summary>A gray ramp with entry 0 black.</summary>
        public static ImGearRGBQuad[] CreateGrayPalette(int bitDepth)
        {
            int count = GetColorCount(bitDepth);
            ImGearRGBQuad[] palette = new ImGearRGBQuad[count];
            for (int i = 0; i < count; i++)
            {
                byte level = (byte)(i * 255 / (count - 1));
                palette[i] = new ImGearRGBQuad { Red = level, Green = level, Blue = level };
            }
            return palette;
        }

        /// <summary>A gray ramp with entry 0 white.</summary>
        public static ImGearRGBQuad[] CreateReversedGrayPalette(int bitDepth)
        {
            ImGearRGBQuad[] palette = CreateGrayPalette(bitDepth);
            Array.Reverse(palette);
            return palette;
        }

        public static int GetColorCount(int bitDepth)
        {
            return bitDepth >= 1 && bitDepth <= 8 ? 1 << bitDepth : 0;
        }
    }
}

namespace ImageGear.Processing
{
    public static class ImGearProcessing
    {
        /// <summary>Crops the page in place to the given rectangle.</summary>
        public static void Crop(ImGearPage page, int x, int y, int width, int height)
        {
            ImGearDIB dib = page.DIB;
            int channels = dib.ChannelCount;
            int[] samples = new int[width * height * channels];
            for (int row = 0; row < height; row++)
            {
                Array.Copy(dib.Samples, ((y + row) * dib.Width + x) * channels, samples, row * width * channels, width * channels);
            }
            dib.Samples = samples;
            dib.Width = width;
            dib.Height = height;
        }
    }
}
