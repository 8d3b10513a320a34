namespace ImageGear.TWAIN
{
    /// <summary>Capability container types (TWON_).</summary>
    public enum ImGearContainerType
    {
        ARRAY = 3,
        ENUMERATION = 4,
        ONEVALUE = 5,
        RANGE = 6
    }

    /// <summary>Capability messages, passed to the source manager as they are (MSG_).</summary>
    public enum ImGearMessages : ushort
    {
        GET = 0x0001,
        GETCURRENT = 0x0002,
        SET = 0x0006,
        RESET = 0x0007
    }

    /// <summary>Transfer mechanisms (TWSX_).</summary>
    public enum ImGearXferType
    {
        NATIVE = 0,
        FILE = 1,
        MEMORY = 2
    }

    /// <summary>Pixel types (TWPT_).</summary>
    public enum ImGearPixelType
    {
        BW = 0,
        GRAY = 1,
        RGB = 2,
        PALETTE = 3,
        CMY = 4,
        CMYK = 5,
        YUV = 6,
        CIEXYZ = 8
    }

    /// <summary>Pixel flavors (TWPF_): CHOCOLATE means zero is darkest, VANILLA zero is lightest.</summary>
    public enum ImGearPixelFlavor
    {
        CHOCOLATE = 0,
        VANILLA = 1
    }

    /// <summary>Bit orders (TWBO_).</summary>
    public enum ImGearBitOrder
    {
        LSBFIRST = 0
    }

    /// <summary>Units of measure (TWUN_).</summary>
    public enum ImGearUnits
    {
        INCHES = 0,
        CENTIMETERS = 1,
        PICAS = 2,
        POINTS = 3,
        TWIPS = 4,
        PIXELS = 5
    }

    /// <summary>Types of an entry of the source's file system (TWFY_).</summary>
    public enum ImGearFileType
    {
        CAMERA = 0,
        CAMERATOP = 1,
        CAMERABOTTOM = 2,
        CAMERAPREVIEW = 3,
        DOMAIN = 4,
        HOST = 5,
        DIRECTORY = 6,
        IMAGE = 7,
        UNKNOWN = 8
    }

    /// <summary>Handles <see cref="ImGearTWAIN.BeforePage"/>.</summary>
    public delegate void ImGearTWAINBeforePageEventHandler(object sender, ImGearTWAINBeforePageEventArgs e);

    /// <summary>Handles <see cref="ImGearTWAIN.AfterPage"/>.</summary>
    public delegate void ImGearTWAINAfterPageEventHandler(object sender, ImGearTWAINAfterPageEventArgs e);
}
