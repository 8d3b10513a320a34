using System;
using System.IO;
using System.Linq;
using ImageGear.Core;
using ImageGear.TWAIN;
using Xunit;

namespace Twain.Tests
{
    [Collection("scanner")]
    public class SourceTests
    {
        /// <summary>
        /// Messages for the no-source failure must end with this text.
        /// </summary>
        private static readonly string NoSourceCondition = Behind.Hidden("StringCatalog", 1958999563);

        [Fact]
        public void DriverVersionIsTheVersionOfTheDriverFile()
        {
            // The trailing "/" is needed because the driver file name is appended by plain
            // concatenation. The GUID keeps each run in its own folder.
            string folder = Path.Combine(Path.GetTempPath(), "driver-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(folder);
            // A file that has a file version (2.9.3), under the driver's file name.
            File.Copy(typeof(Assert).Assembly.Location, folder + Behind.Hidden("StringResolver", 1958999563));
            // This is set before the component is created, so the versions asserted below come
            // from the copied file.
            Environment.SetEnvironmentVariable(Behind.Hidden("EnumFieldNames", 1958999605), folder);
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                Assert.Equal(new[] { 2, 9, 3 }, new[] { twain.DriverVersionMajor, twain.DriverVersionMinor, twain.DriverVersionBuild });
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DataSourcesListsEverySourceAndTheDefault()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                scanners.Add("Alpha");
                scanners.Add("Beta");
                scanners.Add("Gamma");
                // Beta is the default. The trailing newline must not stop the name from matching.
                File.WriteAllText(Path.Combine(scanners.Root, "default"), "Beta\n");
                ImGearDataSources sources = twain.DataSources;
                Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, new[] { sources[0], sources[1], sources[2] });
                Assert.Equal(3, sources.Count);
                // DefaultIndex counts from 0, so Beta is 1.
                Assert.Equal(1, sources.DefaultIndex);
            }
        }

        [Fact]
        public void WithoutSourcesTheListAndTheSelectionFail()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                // Listing with no sources fails with 29. Opening with UseUI and no name fails with
                // 30, the same code as the scan without paper below.
                ImGearException error = Assert.Throws<ImGearException>(() => twain.DataSources);
                Assert.Equal(29, (int)error.ErrorCode);
                Assert.EndsWith(NoSourceCondition, error.Message);
                twain.UseUI = true;
                error = Assert.Throws<ImGearException>(() => twain.OpenSource(string.Empty));
                Assert.Equal(30, (int)error.ErrorCode);
            }
        }

        [Fact]
        public void OpenSourceFindsTheNamedTheDefaultOrTheSelectedSource()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                // The sources differ by the depth of their first page.
                scanners.Add("Alpha", Paper.Gray(8, 4, 1));
                scanners.Add("Beta", Paper.Gray(8, 4, 8));
                // No newline here, unlike the list test.
                File.WriteAllText(Path.Combine(scanners.Root, "default"), "Beta");
                twain.OpenSource("Alpha");
                Assert.Equal(1L, ((ImGearCapOneValue)twain.GetCapability(ImGearCapabilities.ICAP_BITDEPTH, ImGearMessages.GET)).Value);
                twain.CloseSource();
                twain.UseUI = false;
                // Without UI, an empty name opens the default. Depth 8 means Beta, not the 1-bit
                // Alpha.
                twain.OpenSource(string.Empty);
                Assert.Equal(8L, ((ImGearCapOneValue)twain.GetCapability(ImGearCapabilities.ICAP_BITDEPTH, ImGearMessages.GET)).Value);
                twain.CloseSource();
                twain.UseUI = true;
                // With UI, an empty name opens the selected source, which also comes out as Beta.
                twain.OpenSource(string.Empty);
                Assert.Equal(8L, ((ImGearCapOneValue)twain.GetCapability(ImGearCapabilities.ICAP_BITDEPTH, ImGearMessages.GET)).Value);
                twain.CloseSource();
            }
        }

        [Fact]
        public void AnUnknownSourceLeavesNothingOpen()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                scanners.Add("Alpha");
                Assert.Equal(29, (int)Assert.Throws<ImGearException>(() => twain.OpenSource("Omega")).ErrorCode);
                // With nothing open, the settings window fails with 29 too.
                Assert.Equal(29, (int)Assert.Throws<ImGearException>(() => twain.ShowSourceUI()).ErrorCode);
                // Opening succeeds after the failures, so neither left a source half open.
                twain.OpenSource("Alpha");
                twain.CloseSource();
            }
        }

        [Fact]
        public void DisposeClosesTheOpenSourceAndItsManager()
        {
            using (Scanners scanners = new Scanners())
            {
                scanners.Add("Alpha");
                // This is outside a using so Dispose runs, without CloseSource, before the second
                // component exists.
                ImGearTWAIN first = Behind.CreateComponent();
                first.OpenSource("Alpha");
                first.Dispose();
                // The stand-in refuses to open a source that is still open.
                using (ImGearTWAIN second = Behind.CreateComponent())
                {
                    second.OpenSource("Alpha");
                    second.CloseSource();
                }
            }
        }

        [Fact]
        public void GetCapabilityAnswersInTheSourcesContainer()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                scanners.Add("Alpha", Paper.Gray(8, 4, 8));
                twain.OpenSource("Alpha");
                // Each capability comes back in its own container type, so the casts must match.
                // An XFERCOUNT of -1 means every page.
                ImGearCapOneValue count = (ImGearCapOneValue)twain.GetCapability(ImGearCapabilities.CAP_XFERCOUNT, ImGearMessages.GET);
                ImGearCapEnumeration units = (ImGearCapEnumeration)twain.GetCapability(ImGearCapabilities.ICAP_UNITS, ImGearMessages.GET);
                ImGearCapRange resolution = (ImGearCapRange)twain.GetCapability(ImGearCapabilities.ICAP_XRESOLUTION, ImGearMessages.GET);
                ImGearCapArray supported = (ImGearCapArray)twain.GetCapability(ImGearCapabilities.CAP_SUPPORTEDCAPS, ImGearMessages.GET);
                Assert.Equal(-1L, count.Value);
                Assert.Equal(6, units.Count);
                Assert.Equal((long)ImGearUnits.INCHES, units[units.CurrentValueIndex]);
                // The object[] elements are compared with Equals, so the values must be boxed
                // doubles: 50L or 50f would not match 50.0.
                Assert.Equal(new object[] { 50.0, 1200.0, 300.0 }, new[] { resolution.MinValue, resolution.MaxValue, resolution.CurrentValue });
                Assert.Contains((long)ImGearCapabilities.ICAP_PIXELFLAVOR, Enumerable.Range(0, supported.Count).Select(i => (long)supported[i]));
                // An unsupported capability fails with 29 rather than returning an empty
                // container.
                ImGearException error = Assert.Throws<ImGearException>(() => twain.GetCapability(ImGearCapabilities.ICAP_GAMMA, ImGearMessages.GET));
                Assert.Equal(29, (int)error.ErrorCode);
                twain.CloseSource();
            }
        }

        [Fact]
        public void SetAndResetChangeWhatIsReadNext()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            using (Warnings warnings = new Warnings())
            {
                scanners.Add("Alpha");
                twain.OpenSource("Alpha");
                ImGearCapEnumeration units = (ImGearCapEnumeration)twain.GetCapability(ImGearCapabilities.ICAP_UNITS, ImGearMessages.GET);
                // Index 1 of the units enumeration is CENTIMETERS, as the next assert shows.
                units.CurrentValueIndex = 1;
                twain.SetCapability(units, ImGearMessages.SET);
                // GETCURRENT answers with a single value even where GET gave an enumeration.
                Assert.Equal((long)ImGearUnits.CENTIMETERS, ((ImGearCapOneValue)twain.GetCapability(ImGearCapabilities.ICAP_UNITS, ImGearMessages.GETCURRENT)).Value);
                ImGearCapRange resolution = (ImGearCapRange)twain.GetCapability(ImGearCapabilities.ICAP_XRESOLUTION, ImGearMessages.GET);
                resolution.CurrentValue = 200.0;
                twain.SetCapability(resolution, ImGearMessages.SET);
                // Only 3 decimals are compared, since the value read back need not be exactly 200.
                Assert.Equal(200.0, (double)((ImGearCapOneValue)twain.GetCapability(ImGearCapabilities.ICAP_XRESOLUTION, ImGearMessages.GETCURRENT)).Value, 3);
                // RESET brings units back to INCHES, the value before index 1 was set.
                twain.SetCapability(units, ImGearMessages.RESET);
                Assert.Equal((long)ImGearUnits.INCHES, ((ImGearCapOneValue)twain.GetCapability(ImGearCapabilities.ICAP_UNITS, ImGearMessages.GETCURRENT)).Value);
                Assert.Empty(warnings.Messages);

                // A value the source refuses is a warning, not an error.
                ImGearCapOneValue count = new ImGearCapOneValue(ImGearCapabilities.CAP_XFERCOUNT) { Value = 0 };
                twain.SetCapability(count, ImGearMessages.SET);
                Assert.Single(warnings.Messages);
                // The refused 0 leaves the count at -1.
                Assert.Equal(-1L, ((ImGearCapOneValue)twain.GetCapability(ImGearCapabilities.CAP_XFERCOUNT, ImGearMessages.GET)).Value);

                // A null capability, or a SetCapability call with a GET message, fails with 3.
                Assert.Equal(3, (int)Assert.Throws<ImGearException>(() => twain.SetCapability(null, ImGearMessages.SET)).ErrorCode);
                Assert.Equal(3, (int)Assert.Throws<ImGearException>(() => twain.SetCapability(count, ImGearMessages.GET)).ErrorCode);
                twain.CloseSource();
            }
        }

        [Fact]
        public void TheImageLayoutSetIsTheOneReadBack()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                scanners.Add("Alpha", Paper.Gray(600, 300, 8));
                twain.OpenSource("Alpha");
                ImGearDoubleRectangle initial = twain.GetImageLayout();
                // A 600 by 300 page read as 2.0 by 1.0 inches matches 300 pixels per inch.
                Assert.Equal(new[] { 0, 0, 2.0, 1.0 }, new[] { initial.Left, initial.Top, initial.Right, initial.Bottom });
                twain.SetImageLayout(new ImGearDoubleRectangle { Left = 0.25, Top = 1.1, Right = 4.75, Bottom = 5.333 });
                ImGearDoubleRectangle layout = twain.GetImageLayout();
                // The source keeps these in 1/65536 steps, so 1.1 and 5.333 come back rounded.
                Assert.Equal(new[] { 0.25, 1.1, 4.75, 5.333 }, new[] { layout.Left, layout.Top, layout.Right, layout.Bottom }, new Fix32Comparer());
                twain.CloseSource();
            }
        }

        [Fact]
        public void ShowSourceUIReturnsWhenTheSettingsWindowCloses()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                scanners.Add("Alpha");
                twain.OpenSource("Alpha");
                twain.ShowSourceUI();
                // The source is usable again: a second window opens and closes too.
                twain.ShowSourceUI();
                twain.CloseSource();
            }
        }

        [Fact]
        public void SettingsSavedAreBackAfterTheLoad()
        {
            using (Scanners scanners = new Scanners())
            using (ImGearTWAIN twain = Behind.CreateComponent())
            {
                scanners.Add("Alpha");
                string file = Path.Combine(scanners.Root, "settings.bin");
                twain.OpenSource("Alpha");
                twain.SetCapability(new ImGearCapOneValue(ImGearCapabilities.ICAP_XFERMECH) { Value = (long)ImGearXferType.MEMORY }, ImGearMessages.SET);
                twain.SaveCustomDSData(file);
                twain.SetCapability(new ImGearCapOneValue(ImGearCapabilities.ICAP_XFERMECH) { Value = (long)ImGearXferType.FILE }, ImGearMessages.SET);
                twain.LoadCustomDSData(file);
                // The load restored MEMORY over the FILE set after the save.
                Assert.Equal((long)ImGearXferType.MEMORY, ((ImGearCapOneValue)twain.GetCapability(ImGearCapabilities.ICAP_XFERMECH, ImGearMessages.GETCURRENT)).Value);
                File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
                // Three bytes that are not saved settings make the load fail with 29.
                Assert.Equal(29, (int)Assert.Throws<ImGearException>(() => twain.LoadCustomDSData(file)).ErrorCode);
                twain.CloseSource();
            }
        }

        private sealed class Fix32Comparer : System.Collections.Generic.IEqualityComparer<double>
        {
            /// <summary>
            /// Two values count as equal within one 1/65536 step, about 0.0000153.
            /// </summary>
            public bool Equals(double x, double y) => Math.Abs(x - y) < 1.0 / 65536;

            /// <summary>
            /// A constant hash keeps hashing consistent with the tolerant Equals. Values within a
            /// step could otherwise hash apart.
            /// </summary>
            public int GetHashCode(double value) => 0;
        }
    }
}
