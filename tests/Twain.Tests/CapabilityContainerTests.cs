using ImageGear.Core;
using ImageGear.TWAIN;
using Xunit;

namespace Twain.Tests
{
    public class CapabilityContainerTests
    {
        [Fact]
        public void OneValueReadsBackEachKindOfValue()
        {
            using (ImGearCapOneValue count = new ImGearCapOneValue(ImGearCapabilities.CAP_XFERCOUNT) { Value = -1 })
            using (ImGearCapOneValue resolution = new ImGearCapOneValue(ImGearCapabilities.ICAP_XRESOLUTION) { Value = 300.5 })
            using (ImGearCapOneValue feeder = new ImGearCapOneValue(ImGearCapabilities.CAP_FEEDERENABLED) { Value = true })
            using (ImGearCapOneValue author = new ImGearCapOneValue(ImGearCapabilities.CAP_AUTHOR) { Value = "A. Scanner" })
            using (ImGearCapOneValue frames = new ImGearCapOneValue(ImGearCapabilities.ICAP_FRAMES))
            {
                frames.Value = new ImGearDoubleRectangle { Left = 0.5, Top = 1, Right = 8.5, Bottom = 11 };
                Assert.Equal(ImGearContainerType.ONEVALUE, count.ContainerType);
                Assert.Equal(-1L, count.Value);
                Assert.Equal(300.5, resolution.Value);
                Assert.Equal(true, feeder.Value);
                Assert.Equal("A. Scanner", author.Value);
                ImGearDoubleRectangle frame = (ImGearDoubleRectangle)frames.Value;
                Assert.Equal(new[] { 0.5, 1, 8.5, 11 }, new[] { frame.Left, frame.Top, frame.Right, frame.Bottom });
            }
        }

        [Fact]
        public void SignedAndUnsignedItemsKeepTheirRange()
        {
            // An id the code does not list holds INT8 items, which are signed; 40000 and 3e9 are
            // above the signed maxima.
            using (ImGearCapOneValue custom = new ImGearCapOneValue((ImGearCapabilities)0x8000) { Value = -1 })
            using (ImGearCapOneValue xferMech = new ImGearCapOneValue(ImGearCapabilities.ICAP_XFERMECH) { Value = 40000L })
            using (ImGearCapOneValue endorser = new ImGearCapOneValue(ImGearCapabilities.CAP_ENDORSER) { Value = 3000000000L })
            {
                Assert.Equal(-1L, custom.Value);
                Assert.Equal(40000L, xferMech.Value);
                Assert.Equal(3000000000L, endorser.Value);
            }
        }

        [Fact]
        public void OneValueGrowsWhenItsIdTakesAWiderType()
        {
            using (ImGearCapOneValue capability = new ImGearCapOneValue(ImGearCapabilities.CAP_FEEDERENABLED) { Value = true })
            {
                capability.ID = ImGearCapabilities.CAP_CAPTION;
                string caption = new string('c', 200);
                capability.Value = caption;
                Assert.Equal(ImGearCapabilities.CAP_CAPTION, capability.ID);
                Assert.Equal(caption, capability.Value);
            }
        }

        [Fact]
        public void AStringLongerThanItsSlotIsCutToTheSlot()
        {
            // STR32 holds 34 bytes: 33 characters and the terminator.
            using (ImGearCapArray halftones = new ImGearCapArray(ImGearCapabilities.ICAP_HALFTONES))
            {
                halftones.Add(new string('a', 40));
                halftones.Add("b");
                Assert.Equal(new object[] { new string('a', 33), "b" }, new[] { halftones[0], halftones[1] });
            }
        }

        [Fact]
        public void ArrayAddsIndexesCountsAndClears()
        {
            using (ImGearCapArray array = new ImGearCapArray(ImGearCapabilities.CAP_SUPPORTEDCAPS))
            {
                array.Add(ImGearCapabilities.ICAP_XFERMECH);
                array.Add(0x8001);
                array.Add(ImGearCapabilities.CAP_XFERCOUNT);
                array[2] = ImGearCapabilities.ICAP_UNITS;
                Assert.Equal(ImGearContainerType.ARRAY, array.ContainerType);
                Assert.Equal(3, array.Count);
                Assert.Equal(new object[] { 0x0103L, 0x8001L, 0x0102L }, new[] { array[0], array[1], array[2] });
                array.Clear();
                Assert.Equal(0, array.Count);
            }
        }

        [Theory]
        [InlineData(2)]
        [InlineData(-1)]
        public void ArrayRejectsAnIndexOutsideItsItems(int index)
        {
            using (ImGearCapArray array = new ImGearCapArray(ImGearCapabilities.CAP_SUPPORTEDCAPS))
            {
                array.Add(1);
                array.Add(2);
                ImGearException error = Assert.Throws<ImGearException>(() => array[index]);
                Assert.Equal(ImGearErrorCodes.ArrayOutOfRange, error.ErrorCode);
                Assert.Throws<ImGearException>(() => array[index] = 3);
            }
        }

        [Fact]
        public void EnumerationKeepsCurrentAndDefaultIndexes()
        {
            using (ImGearCapEnumeration units = new ImGearCapEnumeration(ImGearCapabilities.ICAP_UNITS))
            {
                Assert.Throws<ImGearException>(() => units.CurrentValueIndex = 0);
                units.Add(ImGearUnits.INCHES);
                units.Add(ImGearUnits.CENTIMETERS);
                units.Add(ImGearUnits.PIXELS);
                units.CurrentValueIndex = 2;
                units.DefaultValueIndex = 1;
                Assert.Equal(ImGearContainerType.ENUMERATION, units.ContainerType);
                Assert.Equal(2, units.CurrentValueIndex);
                Assert.Equal(1, units.DefaultValueIndex);
                Assert.Equal((long)ImGearUnits.PIXELS, units[units.CurrentValueIndex]);
                ImGearException error = Assert.Throws<ImGearException>(() => units.DefaultValueIndex = 3);
                Assert.Equal(ImGearErrorCodes.ArrayOutOfRange, error.ErrorCode);
            }
        }

        [Fact]
        public void RangeKeepsItsFiveValues()
        {
            using (ImGearCapRange resolution = new ImGearCapRange(ImGearCapabilities.ICAP_XRESOLUTION))
            using (ImGearCapRange count = new ImGearCapRange(ImGearCapabilities.CAP_XFERCOUNT))
            {
                resolution.MinValue = 50.0;
                resolution.MaxValue = 1200.0;
                resolution.StepSize = 0.5;
                resolution.DefaultValue = 300.0;
                resolution.CurrentValue = 600L;
                count.MinValue = -1L;
                Assert.Equal(ImGearContainerType.RANGE, resolution.ContainerType);
                Assert.Equal(new object[] { 50.0, 1200.0, 0.5, 300.0, 600.0 },
                    new[] { resolution.MinValue, resolution.MaxValue, resolution.StepSize, resolution.DefaultValue, resolution.CurrentValue });
                Assert.Equal(-1L, count.MinValue);
                ImGearException error = Assert.Throws<ImGearException>(() => resolution.CurrentValue = 600);
                Assert.Equal(ImGearErrorCodes.InvalidArguments, error.ErrorCode);
            }
        }

        [Fact]
        public void CreatingTheComponentIsRefusedWithoutALicence()
        {
            ImGearException error = Assert.Throws<ImGearException>(() => new ImGearTWAIN());
            Assert.Equal(1, (int)error.ErrorCode);
        }
    }
}
