using System;
using System.Runtime.InteropServices;

namespace HcprenderWrapper
{
    /// <summary>
    /// P/Invoke bindings to the native render library. Every call uses the cdecl convention, and
    /// strings are marshaled as null-terminated ANSI strings.
    /// </summary>
    public class HcprenderApi
    {
        /// <summary>
        /// The runtime resolves this name to the platform's library file, for example hcprender.dll
        /// or libhcprender.so.
        /// </summary>
        private const string libraryName = "hcprender";

        /// <summary>
        /// These are the option names for hcprender_set_extra_option. Their values are member names
        /// of SafeQCloudPunching and SafeQCloudStapling.
        /// </summary>
        public const string punchingOption = "EOPPUNCH";
        public const string staplingOption = "EOPSTAPLE";

        /// <summary>
        /// Allocates new render context.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr hcprender_new_context(ContextType context_type);

        /// <summary>
        /// Sets output filename of the render context.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hcprender_set_output_file(IntPtr context, [MarshalAs(UnmanagedType.LPStr)] string filename);

        /// <summary>
        /// Sets type of the output.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hcprender_set_output_type(IntPtr context, OutputType type);

        /// <summary>
        /// Sets simplex/duplex mode.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hcprender_set_duplex(IntPtr context, DuplexType type);

        /// <summary>
        /// Sets grayscale mode.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hcprender_set_grayscale(IntPtr context, int flag);

        /// <summary>
        /// Sets number of copies.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int hcprender_set_copies(IntPtr context, int copies);

        /// <summary>
        /// Sets extra option.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hcprender_set_extra_option(IntPtr context, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPStr)] string value);


        /// <summary>
        /// Frees resources assigned to the render context.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hcprender_free_context(IntPtr context);

        /// <summary>
        /// Renders file and puts output in file set by hcprender_set_output_file().
        /// Filename is path to a file to be rendered.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern RenderResult hcprender_render(IntPtr context, PrinterVendor vendor, [MarshalAs(UnmanagedType.LPStr)] string filename);
    }
}
