/*
 * Enumerations exchanged with the native render calls. For the enums with explicit numbers, those
 * numbers are what crosses the interop boundary, so they must not change. The two finishing enums
 * are instead sent to the renderer by name as text.
 */
namespace HcprenderWrapper
{
    /// <summary>
    /// Parsed from argument index 4 and passed as its integer value to the output type call.
    /// </summary>
    public enum OutputType
    {
        OUTPUT_TYPE_RAW         = 0,
        OUTPUT_TYPE_POSTSCRIPT  = 1,
        OUTPUT_TYPE_PDF         = 2,
        OUTPUT_TYPE_PCL6        = 3,
        OUTPUT_TYPE_PWG_RASTER  = 4,
        OUTPUT_TYPE_URF_RASTER  = 5,
        OUTPUT_TYPE_PCL6_RASTER = 6
    }

    public enum PrinterVendor
    {
        VENDOR_OTHER           = 0,
        VENDOR_EVERYONEPRINT   = 1,
        VENDOR_CANON           = 2,
        VENDOR_HP              = 3,
        VENDOR_KONICA_MINOLTA  = 4,
        VENDOR_KYOCERA         = 5,
        VENDOR_LEXMARK         = 6,
        VENDOR_RICOH           = 7,
        VENDOR_SHARP           = 8,
        VENDOR_OBREFEN           = 9,
        VENDOR_BROTHER         = 10,
        VENDOR_FUJIFILM        = 11,
        VENDOR_EPSON           = 12,
        VENDOR_TOSHIBA         = 13
    }

    /// <summary>
    /// Parsed from argument index 6 and passed unchanged to the duplex call.
    /// </summary>
    public enum DuplexType
    {
        DUPLEX_TYPE_NONE  = 0,
        DUPLEX_TYPE_LONG  = 1,
        DUPLEX_TYPE_SHORT = 2
    }

    /// <summary>
    /// Has a single member, and the constructor always requests a client context.
    /// </summary>
    public enum ContextType
    {
        RENDER_CONTEXT_TYPE_CLIENT = 0
    }

    /// <summary>
    /// Returned by the render call; Hcprender treats every value except RENDER_RESULT_OK (0) as
    /// failure.
    /// </summary>
    public enum RenderResult
    {
        RENDER_RESULT_OK                 = 0,
        RENDER_RESULT_IO_ERROR           = 1,
        RENDER_RESULT_FORMAT_ERROR       = 2,
        RENDER_RESULT_CONVERTER_ERROR    = 3,
        RENDER_RESULT_NOT_IMPLEMENTED    = 4,
        RENDER_RESULT_INVALID_VENDOR     = 5,
        RENDER_RESULT_INVALID_CONTEXT    = 6,
        RENDER_RESULT_INVALID_PARAMETERS = 7
    }

    /// <summary>
    /// Members have no explicit values, so Ignore is 0. Names rather than numbers reach the
    /// renderer, so renaming a member changes the text sent.
    /// </summary>
    public enum SafeQCloudPunching
    {
        Ignore,
        Off,
        Left2,
        Left3,
        Left4,
        Right2,
        Right3,
        Right4,
        Top2,
        Top3,
        Top4
    }

    /// <summary>
    /// Follows the same rules as punching: Ignore sends nothing, and any other member is sent by
    /// its name.
    /// </summary>
    public enum SafeQCloudStapling
    {
        Ignore,
        Off,
        UpperLeft,
        UpperRight,
        LeftW,
        RightW,
        UpperW,
        CenterW
    }
}
