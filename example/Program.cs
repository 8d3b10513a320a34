// A caller of the TWAIN component: opens the source named on the command line (or the default),
// scans every page in the feeder into one TIFF file and closes the source.
using System;
using ImageGear.Core;
using ImageGear.Formats;
using ImageGear.TWAIN;

public static class Program
{
    public static int Main(string[] args)
    {
        string sourceName = args.Length > 0 ? args[0] : string.Empty;
        string fileName = args.Length > 1 ? args[1] : "scan.tif";
        try
        {
            using (ImGearTWAIN twain = new ImGearTWAIN())
            {
                twain.UseUI = false;
                twain.OpenSource(sourceName);
                twain.AcquireToFile(fileName, -1, ImGearSavingFormats.TIF_UNCOMPR, false);
                twain.CloseSource();
                Console.WriteLine("Scanned to " + fileName);
            }
            return 0;
        }
        catch (ImGearException error)
        {
            Console.WriteLine("ImGearException " + (int)error.ErrorCode + ": " + error.Message);
            return 1;
        }
    }
}
