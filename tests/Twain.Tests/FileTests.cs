using System;
using System.Collections.Generic;
using System.IO;
using BitMiracle.LibTiff.Classic;
using ImageGear.Core;
using ImageGear.Formats;
using ImageGear.TWAIN;
using SkiaSharp;
using Xunit;
using static Twain.Tests.Behind;

namespace Twain.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these tests never overlap with
    /// SourceTests or TransferTests.
    /// </summary>
    [Collection("scanner")]
    public class FileTests
    {
        /// <summary>
        /// All four pages are 37 by 23. At 1 bit per pixel, a 37-pixel row fills 4 bytes and 5 bits
        /// of a fifth.
        /// </summary>
        private static readonly ImGearPage[] Papers = { Paper.Gray(37, 23, 1), Paper.Gray(37, 23, 8), Paper.Rgb(37, 23), Paper.Colored(37, 23) };

        /// <summary>The name that AcquireToFile gives page n when each page has a file of its own.</summary>
        private static string PageFile(string baseName, int page, string extension)
        {
            // Page numbers start at 1 and follow the name without its extension. Base "scan.bmp",
            // page 2, ".bmp" gives a name ending in "scan2.bmp".
            return Path.GetDirectoryName(baseName) + Behind.Hidden("StringCatalog", 1958999607) + Path.GetFileNameWithoutExtension(baseName) + page + extension;
        }

        [Theory]
        [InlineData(ImGearXferType.NATIVE)]
        [InlineData(ImGearXferType.MEMORY)]
        public void OneTiffCollectsEveryPageAndTakesNewPagesFirst(ImGearXferType mechanism)
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                scanners.Add("Feeder", Papers[0], Papers[1], Papers[2]);
                scanners.Add("Second", Papers[3]);
                string file = Path.Combine(scanners.Root, "scan.tif");
                twain.OpenSource("Feeder");
                Set(twain, ImGearCapabilities.ICAP_XFERMECH, (long)mechanism);
                twain.AcquireToFile(file, -1, ImGearSavingFormats.TIF_UNCOMPR, false);
                twain.CloseSource();
                twain.OpenSource("Second");
                // The second acquisition goes into the same file. Its page is expected first,
                // ahead of the three already there.
                twain.AcquireToFile(file, -1, ImGearSavingFormats.TIF_UNCOMPR, false);
                twain.CloseSource();
                List<SKColor[,]> pages = Read(file);
                // Uncompressed TIFF must keep every pixel exactly, hence tolerance 0.
                Assert.Equal(4, pages.Count);
                AssertShows(Papers[3], pages[0], 0);
                AssertShows(Papers[0], pages[1], 0);
                AssertShows(Papers[1], pages[2], 0);
                AssertShows(Papers[2], pages[3], 0);
            }
        }

        /// <summary>
        /// PNG and JPG still get one file per page with the flag false. JPG is lossy, so its
        /// channels may be off by up to 8.
        /// </summary>
        [Theory]
        [InlineData(ImGearSavingFormats.TIF_UNCOMPR, true, ".tif", 0)]
        [InlineData(ImGearSavingFormats.BMP_UNCOMPR, true, ".bmp", 0)]
        [InlineData(ImGearSavingFormats.PNG, false, ".png", 0)]
        [InlineData(ImGearSavingFormats.JPG, false, ".jpg", 8)]
        public void EachPageGetsAFileOfItsOwn(ImGearSavingFormats format, bool separately, string extension, int tolerance)
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                scanners.Add("Feeder", Papers[1], Papers[0]);
                string file = Path.Combine(scanners.Root, "pages", "scan" + extension);
                twain.OpenSource("Feeder");
                twain.AcquireToFile(file, -1, format, separately);
                twain.CloseSource();
                for (int page = 1; page <= 2; page++)
                {
                    List<SKColor[,]> pictures = Read(PageFile(file, page, extension));
                    Assert.Single(pictures);
                    // Page 1 is Papers[1] and page 2 is Papers[0], in the order they were added.
                    AssertShows(Papers[2 - page], pictures[0], tolerance);
                    File.Delete(PageFile(file, page, extension));
                }
                // Only the numbered names are written, never the base name itself.
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void InAFileTransferTheScannerWritesItsBmpUnderEachPageName()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                string source = scanners.Add("Feeder", Papers[2], Papers[3]);
                string file = Path.Combine(scanners.Root, "pages", "scan.tif");
                twain.OpenSource("Feeder");
                Set(twain, ImGearCapabilities.ICAP_XFERMECH, (long)ImGearXferType.FILE);
                twain.AcquireToFile(file, -1, ImGearSavingFormats.TIF_UNCOMPR, false);
                twain.CloseSource();
                for (int page = 1; page <= 2; page++)
                {
                    // The scanner's own bytes land under each name even though TIF_UNCOMPR and
                    // ".tif" were asked for. Source files are numbered from 0, page names from 1.
                    Assert.Equal(File.ReadAllBytes(Path.Combine(source, "page" + (page - 1) + ".bmp")), File.ReadAllBytes(PageFile(file, page, ".tif")));
                    File.Delete(PageFile(file, page, ".tif"));
                }
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void AfterAFailedScanToFileTheScanSettingsAreReset()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                string source = scanners.Add("Feeder", Papers[2]);
                twain.ImageFileName = Path.Combine(scanners.Root, "page.bmp");
                twain.OpenSource("Feeder");
                Set(twain, ImGearCapabilities.ICAP_XFERMECH, (long)ImGearXferType.FILE);
                // A page file cannot be made in a folder that does not exist.
                Assert.ThrowsAny<IOException>(() => twain.AcquireToFile("/missing/folder/scan.bmp", 1, ImGearSavingFormats.BMP_UNCOMPR, true));
                // The FILE transfer writes to the ImageFileName set before the failure. That shows
                // the failed call put back what it had changed.
                Assert.Null(twain.AcquireToPage());
                Assert.Equal(File.ReadAllBytes(Path.Combine(source, "page0.bmp")), File.ReadAllBytes(twain.ImageFileName));
                twain.CloseSource();
            }
        }

        /// <summary>Every picture in the file: TIFF pages through LibTiff.NET, the others through SkiaSharp.</summary>
        private static List<SKColor[,]> Read(string path)
        {
            List<SKColor[,]> pictures = new List<SKColor[,]>();
            // The match is case-sensitive, so ".TIF" goes to SkiaSharp.
            if (path.EndsWith(".tif"))
            {
                using (Tiff tiff = Tiff.Open(path, "r"))
                {
                    do
                    {
                        // Size is read per directory, so pages of different sizes each keep their
                        // own.
                        int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                        int[] raster = new int[width * height];
                        // TOPLEFT makes raster row 0 the top row; libtiff's default origin is
                        // bottom-left.
                        tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT);
                        SKColor[,] picture = new SKColor[width, height];
                        for (int i = 0; i < raster.Length; i++)
                        {
                            // Index to position: with width 37, i = 40 is x 3, y 1. Alpha is
                            // dropped.
                            picture[i % width, i / width] = new SKColor((byte)Tiff.GetR(raster[i]), (byte)Tiff.GetG(raster[i]), (byte)Tiff.GetB(raster[i]));
                        }
                        pictures.Add(picture);
                    }
                    while (tiff.ReadDirectory());
                }
                return pictures;
            }
            // A non-TIFF file always yields exactly one picture.
            using (SKBitmap bitmap = SKBitmap.Decode(path))
            {
                SKColor[,] picture = new SKColor[bitmap.Width, bitmap.Height];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        picture[x, y] = bitmap.GetPixel(x, y);
                    }
                }
                pictures.Add(picture);
            }
            return pictures;
        }

        private static void AssertShows(ImGearPage paper, SKColor[,] picture, int tolerance)
        {
            // Sizes are checked first so the loops below stay inside the picture.
            Assert.Equal(paper.DIB.Width, picture.GetLength(0));
            Assert.Equal(paper.DIB.Height, picture.GetLength(1));
            for (int y = 0; y < paper.DIB.Height; y++)
            {
                for (int x = 0; x < paper.DIB.Width; x++)
                {
                    ImGearRGBQuad expected = paper.DIB.ColorAt(x, y);
                    SKColor actual = picture[x, y];
                    // Each channel may differ by at most the tolerance. Alpha is not compared.
                    Assert.True(Math.Abs(expected.Red - actual.Red) <= tolerance && Math.Abs(expected.Green - actual.Green) <= tolerance
                        && Math.Abs(expected.Blue - actual.Blue) <= tolerance, $"pixel {x},{y}: {actual} is not {expected.Red},{expected.Green},{expected.Blue}");
                }
            }
        }
    }
}
