using System;
using System.Collections.Generic;
using System.IO;
using BitMiracle.LibTiff.Classic;
using ImageGear.Core;
using ImageGear.TWAIN;
using Xunit;
using static Twain.Tests.Behind;

namespace Twain.Tests
{
    [Collection("scanner")]
    public class TransferTests
    {
        /// <summary>
        /// 1-, 4- and 8-bit gray, then colored and RGB, all 37 by 23.
        /// </summary>
        private static readonly ImGearPage[] Papers =
        {
            Paper.Gray(37, 23, 1), Paper.Gray(37, 23, 4), Paper.Gray(37, 23, 8), Paper.Colored(37, 23), Paper.Rgb(37, 23)
        };

        [Theory]
        [InlineData(ImGearXferType.NATIVE, ImGearPixelFlavor.CHOCOLATE)]
        [InlineData(ImGearXferType.MEMORY, ImGearPixelFlavor.CHOCOLATE)]
        [InlineData(ImGearXferType.MEMORY, ImGearPixelFlavor.VANILLA)]
        public void AcquireToPageBringsThePaper(ImGearXferType mechanism, ImGearPixelFlavor flavor)
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                // Each paper gets its own single-page source. It is opened before the sets because
                // capabilities belong to the open source.
                for (int index = 0; index < Papers.Length; index++)
                {
                    scanners.Add("Scanner" + index, Papers[index]);
                    twain.OpenSource("Scanner" + index);
                    Set(twain, ImGearCapabilities.ICAP_XFERMECH, (long)mechanism);
                    // CHOCOLATE and VANILLA are TWAIN's black-is-0 and white-is-0. The page must
                    // look the same either way.
                    Set(twain, ImGearCapabilities.ICAP_PIXELFLAVOR, (long)flavor);
                    Paper.AssertLooksLike(Papers[index], twain.AcquireToPage());
                    twain.CloseSource();
                }
            }
        }

        [Fact]
        public void AFileTransferLeavesTheScannersBmpAtImageFileName()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                string source = scanners.Add("Alpha", Papers[3]);
                twain.ImageFileName = Path.Combine(scanners.Root, "scanned.bmp");
                twain.OpenSource("Alpha");
                Set(twain, ImGearCapabilities.ICAP_XFERMECH, (long)ImGearXferType.FILE);
                // A FILE transfer returns no page. The scanner's BMP is copied byte for byte to
                // ImageFileName.
                Assert.Null(twain.AcquireToPage());
                Assert.Equal(File.ReadAllBytes(Path.Combine(source, "page0.bmp")), File.ReadAllBytes(twain.ImageFileName));
                twain.CloseSource();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CompressedMemoryTransfersDecodeToThePaper(bool lsbFirst)
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                ImGearPage paper = Papers[0];
                string source = scanners.Add("Fax", paper);
                // One file per CCITT variant beside page0.
                File.WriteAllBytes(Path.Combine(source, "page0.g31d"), Ccitt(paper, Compression.CCITTFAX3, 0));
                File.WriteAllBytes(Path.Combine(source, "page0.g32d"), Ccitt(paper, Compression.CCITTFAX3, Group3Opt.ENCODING2D));
                File.WriteAllBytes(Path.Combine(source, "page0.g4"), Ccitt(paper, Compression.CCITTFAX4, 0));
                twain.OpenSource("Fax");
                Set(twain, ImGearCapabilities.ICAP_XFERMECH, (long)ImGearXferType.MEMORY);
                // The files are MSB-first in both runs; only the bit order set on the source
                // changes.
                Set(twain, ImGearCapabilities.ICAP_BITORDERCODES, lsbFirst ? 0 : 1);
                // Each compression code is decoded and compared against the same paper.
                foreach (long compression in new long[] { 3, 4, 5 })
                {
                    Set(twain, ImGearCapabilities.ICAP_COMPRESSION, compression);
                    Paper.AssertLooksLike(paper, twain.AcquireToPage());
                }
                twain.CloseSource();
            }
        }

        /// <summary>The page as a raw CCITT stream, MSB-first, black as 1.</summary>
        private static byte[] Ccitt(ImGearPage paper, Compression compression, Group3Opt options)
        {
            // ToArray below still works after closing the Tiff has closed this stream.
            MemoryStream encoded = new MemoryStream();
            using (Tiff tiff = Tiff.ClientOpen("page", "w", encoded, new TiffStream()))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, paper.DIB.Width);
                tiff.SetField(TiffTag.IMAGELENGTH, paper.DIB.Height);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 1);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                // MINISWHITE makes a 1 bit black, matching the Red < 128 test below.
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
                tiff.SetField(TiffTag.COMPRESSION, compression);
                // All rows go in one strip, so strip 0 below is the whole page.
                tiff.SetField(TiffTag.ROWSPERSTRIP, paper.DIB.Height);
                if (compression == Compression.CCITTFAX3)
                {
                    // The options tag is written only for Group 3; 0 there means 1D.
                    tiff.SetField(TiffTag.GROUP3OPTIONS, options);
                }
                for (int y = 0; y < paper.DIB.Height; y++)
                {
                    // Bytes per row round up: width 37 gives 5.
                    byte[] line = new byte[(paper.DIB.Width + 7) / 8];
                    for (int x = 0; x < paper.DIB.Width; x++)
                    {
                        // % binds tighter than >>, so the mask is 0x80 >> (x % 8). The leftmost
                        // pixel takes the high bit: x 9 sets 0x40 in byte 1.
                        line[x / 8] |= (byte)(paper.DIB.ColorAt(x, y).Red < 128 ? 0x80 >> x % 8 : 0);
                    }
                    tiff.WriteScanline(line, y);
                }
            }
            // The writer has been disposed, so the finished file is read back.
            using (Tiff tiff = Tiff.ClientOpen("page", "r", new MemoryStream(encoded.ToArray()), new TiffStream()))
            {
                byte[] raw = new byte[tiff.RawStripSize(0)];
                // The raw strip is the compressed data alone, without TIFF header or directory.
                tiff.ReadRawStrip(0, raw, 0, raw.Length);
                return raw;
            }
        }

        [Fact]
        public void ARowCountingSourceGivesThePageItsDeliveredRows()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                // Only the first five characters of the resolved text are used, followed by "
                // Counter".
                string name = Behind.Hidden("StringResolver", 1958999600).Substring(0, 5) + " Counter";
                scanners.Add(name, Papers[2]);
                twain.OpenSource(name);
                Set(twain, ImGearCapabilities.ICAP_XFERMECH, (long)ImGearXferType.MEMORY);
                Paper.AssertLooksLike(Papers[2], twain.AcquireToPage());
                twain.CloseSource();
            }
        }

        [Theory]
        [InlineData(ImGearUnits.INCHES, 300.0, ImGearResolutionUnits.INCH)]
        [InlineData(ImGearUnits.PICAS, 300.0, ImGearResolutionUnits.INCH)]
        [InlineData(ImGearUnits.POINTS, 300.0, ImGearResolutionUnits.INCH)]
        [InlineData(ImGearUnits.TWIPS, 300.0, ImGearResolutionUnits.INCH)]
        [InlineData(ImGearUnits.CENTIMETERS, 300 / 2.54, ImGearResolutionUnits.CENTIMETER)]
        [InlineData(ImGearUnits.PIXELS, 300.0, ImGearResolutionUnits.NONE)]
        public void ThePageResolutionFollowsTheSourceUnits(ImGearUnits units, double expected, ImGearResolutionUnits pageUnits)
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                scanners.Add("Alpha", Papers[2]);
                twain.OpenSource("Alpha");
                Set(twain, ImGearCapabilities.ICAP_UNITS, (long)units);
                IImGearResolution resolution = twain.AcquireToPage().DIB.ImageResolution;
                Assert.Equal(pageUnits, resolution.Units);
                // Resolution is a fraction. Only 1 decimal of the ratio is compared.
                Assert.Equal(expected, (double)resolution.XNumerator / resolution.XDenominator, 1);
                Assert.Equal(expected, (double)resolution.YNumerator / resolution.YDenominator, 1);
                twain.CloseSource();
            }
        }

        [Fact]
        public void AcquireToDocTakesThePagesFromTheFeederInOrder()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                scanners.Add("Feeder", Papers[0], Papers[2], Papers[4]);
                twain.OpenSource("Feeder");
                ImGearDocument two = twain.AcquireToDoc(2);
                Assert.Equal(2, two.Pages.Count);
                Paper.AssertLooksLike(Papers[0], two.Pages[0]);
                Paper.AssertLooksLike(Papers[2], two.Pages[1]);
                // After two pages, -1 still yields three pages, the third being the feeder's last
                // paper.
                ImGearDocument all = twain.AcquireToDoc(-1);
                Assert.Equal(3, all.Pages.Count);
                Paper.AssertLooksLike(Papers[4], all.Pages[2]);
                twain.CloseSource();
            }
        }

        [Theory]
        [InlineData(-1, true, new[] { -1, -1, 0 })]
        [InlineData(2, true, new[] { 1, 0 })]
        [InlineData(3, false, new[] { 0 })]
        public void AcquireReportsEveryPageToTheEvents(int pageCount, bool enableFeeder, int[] pending)
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                scanners.Add("Feeder", Papers[0], Papers[2], Papers[4]);
                List<int> before = new List<int>(), after = new List<int>(), counts = new List<int>();
                twain.BeforePage += (sender, e) => before.Add(e.PageNumber);
                twain.AfterPage += (sender, e) =>
                {
                    after.Add(e.PageNumber);
                    counts.Add(e.PendCount);
                    // Page numbers count from 1. Page n shows Papers[2 * (n - 1)]: 0, 2 and 4, as
                    // added.
                    Paper.AssertLooksLike(Papers[2 * (e.PageNumber - 1)], e.Page);
                };
                twain.OpenSource("Feeder");
                twain.Acquire(pageCount, enableFeeder);
                // The expected page numbers follow from how many counts are expected.
                int[] numbers = pending.Length == 3 ? new[] { 1, 2, 3 } : pending.Length == 2 ? new[] { 1, 2 } : new[] { 1 };
                Assert.Equal(numbers, before);
                Assert.Equal(numbers, after);
                Assert.Equal(pending, counts);
                twain.CloseSource();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CancellingInAnEventAbortsTheScan(bool inBeforePage)
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                scanners.Add("Feeder", Papers[0], Papers[2], Papers[4]);
                List<int> pages = new List<int>();
                // Assigned on every page, so it is false except at page 2 in the before-page case.
                twain.BeforePage += (sender, e) => e.CancelScanning = inBeforePage && e.PageNumber == 2;
                twain.AfterPage += (sender, e) =>
                {
                    pages.Add(e.PageNumber);
                    e.CancelScanning = !inBeforePage;
                };
                twain.OpenSource("Feeder");
                // Either cancellation makes Acquire fail with 31. Only page 1 reaches AfterPage.
                Assert.Equal(31, (int)Assert.Throws<ImGearException>(() => twain.Acquire(-1)).ErrorCode);
                Assert.Equal(new[] { 1 }, pages);
                twain.CloseSource();
            }
        }

        [Fact]
        public void GetCurrentImageGivesThePageInHand()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                scanners.Add("Feeder", Papers[4], Papers[1]);
                twain.OpenSource("Feeder");
                // The first paper comes back without any Acquire call.
                Paper.AssertLooksLike(Papers[4], twain.GetCurrentImage());
                twain.CloseSource();
            }
        }

        [Fact]
        public void WithoutPaperTheScanIsCancelled()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                scanners.Add("Empty");
                twain.OpenSource("Empty");
                // A source without paper fails with 30 for one page and for a whole document.
                Assert.Equal(30, (int)Assert.Throws<ImGearException>(() => twain.AcquireToPage()).ErrorCode);
                Assert.Equal(30, (int)Assert.Throws<ImGearException>(() => twain.AcquireToDoc(-1)).ErrorCode);
                twain.CloseSource();
            }
        }
    }
}
