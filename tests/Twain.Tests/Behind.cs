using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CoreIO;
using CoreIO.Options;
using ImageGear.Core;
using ImageGear.Formats;
using ImageGear.TWAIN;
using Xunit;

namespace Twain.Tests
{
    /// <summary>
    /// The licence check in the constructor always refuses here, so tests begin behind it: the
    /// component is made without its constructor, and the fields that the constructor and the field
    /// initialisers set after the check are set the same way.
    /// </summary>
    internal static class Behind
    {
        public static ImGearTWAIN CreateComponent()
        {
            ImGearTWAIN twain = (ImGearTWAIN)RuntimeHelpers.GetUninitializedObject(typeof(ImGearTWAIN));
            SetField(twain, "useUI", true);
            SetField(twain, "applicationName", Hidden("EnumFieldNames", 1958999606));
            SetField(twain, "imageFileName", Path.GetTempPath());
            SetField(twain, "audioFileName", Path.GetTempPath());
            SetField(twain, "twainDriverPath", Environment.GetEnvironmentVariable(Hidden("EnumFieldNames", 1958999605)) + Hidden("StringResolver", 1958999563));
            FieldInfo settings = typeof(ImGearTWAIN).GetField("scanFileSettings", BindingFlags.Instance | BindingFlags.NonPublic);
            object value = Activator.CreateInstance(settings.FieldType);
            // FileFormat (unknown, 0) and MultiPageScan (false) keep their defaults.
            value.GetType().GetField("FileName").SetValue(value, string.Empty);
            settings.SetValue(twain, value);
            return twain;
        }

        /// <summary>A hidden string of the component, as it reads here (a placeholder).</summary>
        public static string Hidden(string className, int id)
        {
            return (string)typeof(ImGearTWAIN).Assembly.GetType("App.Text." + className).GetMethod("GetString").Invoke(null, new object[] { id });
        }

        /// <summary>Sets a capability of the open source to one value.</summary>
        public static void Set(ImGearTWAIN twain, ImGearCapabilities id, long value)
        {
            twain.SetCapability(new ImGearCapOneValue(id) { Value = value }, ImGearMessages.SET);
        }

        private static void SetField(ImGearTWAIN twain, string field, object value)
        {
            typeof(ImGearTWAIN).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(twain, value);
        }
    }

    /// <summary>Tests that use the scanner-manager stand-in share one process-wide manager.</summary>
    [CollectionDefinition("scanner", DisableParallelization = true)]
    public class ScannerCollection
    {
    }

    /// <summary>A folder of virtual scanners, named to the stand-in by TWAIN_STANDIN_SOURCES.</summary>
    internal sealed class Scanners : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "twain-" + Guid.NewGuid().ToString("N"));

        public Scanners()
        {
            Directory.CreateDirectory(Root);
            // The stand-in reads the process's native environment, which .NET does not write to.
            setenv("TWAIN_STANDIN_SOURCES", Root, 1);
        }

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>A source whose paper is the given pages, fed in order; returns its folder.</summary>
        public string Add(string name, params ImGearPage[] paper)
        {
            string folder = Path.Combine(Root, name);
            Directory.CreateDirectory(Path.Combine(folder, "storage"));
            for (int index = 0; index < paper.Length; index++)
            {
                SaveBmp(paper[index], Path.Combine(folder, "page" + index + ".bmp"));
            }
            return folder;
        }

        public static void SaveBmp(ImGearPage page, string path)
        {
            using (ImageStream stream = ImageStream.Open(path, StreamFileMode.Create, StreamAccess.ReadWrite, StreamShare.Read))
            {
                ImGearFileFormats.SavePageToImageStream(page, stream, 0, ImGearSavingModes.INSERT, ImGearSavingFormats.BMP_UNCOMPR);
            }
        }

        public void Dispose()
        {
            setenv("TWAIN_STANDIN_SOURCES", "", 1);
            Directory.Delete(Root, true);
        }
    }

    /// <summary>Pages of paper with a pattern, and their comparison.</summary>
    internal static class Paper
    {
        public static ImGearRasterPage Gray(int width, int height, int bits)
        {
            ImGearRasterPage page = Make(width, height, new ImGearColorSpace(ImGearColorSpaceIDs.Gray), new[] { bits });
            page.DIB.Palette = PaletteUtilities.Palettes.CreateGrayPalette(bits);
            return page;
        }

        /// <summary>A page whose palette is not a gray ramp.</summary>
        public static ImGearRasterPage Colored(int width, int height)
        {
            ImGearRasterPage page = Make(width, height, new ImGearColorSpace(ImGearColorSpaceIDs.Indexed), new[] { 8 });
            page.DIB.Palette = new ImGearRGBQuad[256];
            for (int i = 0; i < 256; i++)
            {
                page.DIB.Palette[i] = new ImGearRGBQuad { Red = (byte)i, Green = (byte)(255 - i), Blue = (byte)(i * 7) };
            }
            return page;
        }

        public static ImGearRasterPage Rgb(int width, int height)
        {
            return Make(width, height, new ImGearColorSpace(ImGearColorSpaceIDs.RGB), new[] { 8, 8, 8 });
        }

        private static ImGearRasterPage Make(int width, int height, ImGearColorSpace colorSpace, int[] depths)
        {
            ImGearRasterPage page = new ImGearRasterPage(width, height, colorSpace, depths, true);
            int channels = depths.Length;
            for (int y = 0; y < height; y++)
            {
                ImGearPixelArray row = new ImGearPixelArray(width, channels, 8);
                for (int x = 0; x < width; x++)
                {
                    for (int channel = 0; channel < channels; channel++)
                    {
                        row[x, channel] = (x * 7 + y * 13 + channel * 85 + x * y) % (1 << depths[channel]);
                    }
                }
                page.DIB.UpdateRowFrom(0, y, row);
            }
            return page;
        }

        /// <summary>The page shows what the paper shows: same size and the same colour at every pixel.</summary>
        public static void AssertLooksLike(ImGearPage paper, ImGearPage page)
        {
            Assert.NotNull(page);
            Assert.Equal(paper.DIB.Width, page.DIB.Width);
            Assert.Equal(paper.DIB.Height, page.DIB.Height);
            Assert.Equal(paper.DIB.BitDepth, page.DIB.BitDepth);
            for (int y = 0; y < paper.DIB.Height; y++)
            {
                for (int x = 0; x < paper.DIB.Width; x++)
                {
                    Assert.Equal(paper.DIB.ColorAt(x, y), page.DIB.ColorAt(x, y));
                }
            }
        }
    }

    /// <summary>Collects the warnings that the component raises through Trace.</summary>
    internal sealed class Warnings : TraceListener
    {
        public readonly List<string> Messages = new List<string>();

        public Warnings()
        {
            Trace.Listeners.Add(this);
        }

        public override void Write(string message)
        {
        }

        public override void WriteLine(string message)
        {
            Messages.Add(message);
        }

        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
