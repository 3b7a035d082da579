using System;
using System.Runtime.InteropServices;

namespace RemoteProxies
{
    /// <summary>
    /// P/Invoke declarations for dhcpcsvc.dll and kernel32.dll, plus marshaling helpers. Memory
    /// from ToPtr must be released with FreeIfNotNull.
    /// </summary>
    public static class DhcpNative
    {
        public const int Success = 0;
        public const int MoreData = 0xea;
        public const uint Infinite = 0xffffffff;
        public const uint EventRaised = 0x0;

        public enum Option : uint
        {
            Name = 102, /* Pathname */
            Pad = 0,

            SubnetMask = 1,    /* 4 Bytes - Subnet Mask value */
            TimeOffset = 2,    /* 4 Bytes - Time Offset in seconds from UTC (will be -ve)*/
            RouterAddress = 3, /* 4 Bytes * N - N = number of router addresses */
            TimeServers = 4,   /* 4 Bytes * N - N = number of timserver addresses */
            Ien116NameServers = 5,  /* 4 Bytes * N - N = number of ien116 Name servers */
            DomainNameServers = 6,  /* 4 Bytes * N - N = number of Domain Name servers */
            LogServers = 7,         /* 4 Bytes * N - N = number of Log Servers */
            CookieServers = 8,      /* 4 Bytes * N - N = number of Cookie Servers */
            LprServers = 9,         /* 4 Bytes * N - N = number of LPR Servers */
            ImpressServers = 10,    /* 4 Bytes * N - N = number of Impress Servers */
            RlpServers = 11,        /* 4 Bytes * N - N = number of RLP Servers */
            HostName = 12,          /* String (len >= 1) */
            BootFileSize = 13,      /* Unsigned short.Number of 512 byte blocks of boot image file */
            MeritDumpFile = 14,     /* String (len >= 1) - Name of file where client crash information may be dumped */
            DomainName = 15,        /* String (len >= 1) - The DNS domain name of the client */
            SwapServer = 16,        /* 4 Bytes - Address of the client's swap server */
            RootDisk = 17,          /* Pathname - Path name that contains the clients root disk */
            ExtensionsPath = 18,    /* tftp filenames - Path name for more vendor specific information */
        }

        /// <summary>
        /// Values may be combined. Mask covers all four flag bits.
        /// </summary>
        [Flags]
        public enum RequestMode : uint
        {
            Persistent = 0x1,
            Synchronous = 0x2,
            Asynchronous = 0x4,
            Cancel = 0x8,
            Mask = 0xf
        }

        [DllImportAttribute("dhcpcsvc.dll", EntryPoint = "DhcpCApiInitialize")]
        public static extern uint DhcpCApiInitialize(out uint Version);

        [DllImportAttribute("dhcpcsvc.dll", EntryPoint = "DhcpCApiCleanup")]
        public static extern void DhcpCApiCleanup();

        /// <summary>
        /// ParametersArray is passed by value. Results reach the caller only through the memory its
        /// Params pointer refers to.
        /// </summary>
        [DllImport("dhcpcsvc.dll", CharSet = CharSet.Unicode)]
        public static extern uint DhcpRequestParams(
            RequestMode Flags,
            IntPtr Reserved,
            string AdapterName,
            IntPtr ClassId, 
            ParametersArray SendParams,
            ParametersArray RecdParams,
            IntPtr Buffer,
            ref uint pSize,
            IntPtr RequestIdStr);

        [DllImport("dhcpcsvc.dll", CharSet = CharSet.Unicode)]
        public static extern uint DhcpRegisterParamChange(
            uint Flags,
            IntPtr Reserved,
            string AdapterName,
            IntPtr ClassId,
            ParametersArray Params,
            ref IntPtr handle);

        [DllImport("dhcpcsvc.dll", CharSet = CharSet.Unicode)]
        public static extern uint DhcpDeRegisterParamChange(
            uint Flags,
            IntPtr Reserved,
            IntPtr handle);

        [DllImportAttribute("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(
            IntPtr handle,
            uint dwMilliseconds);

        /// <summary>
        /// Allocates unmanaged memory that the caller owns. Passing false skips freeing earlier
        /// content, since the block is new.
        /// </summary>
        public static IntPtr ToPtr<TStruct>(this TStruct structure) where TStruct : struct
        {
            var valuePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TStruct)));
            Marshal.StructureToPtr(structure, valuePtr, false);
            return valuePtr;
        }

        public static TStruct ToStructure<TStruct>(this IntPtr pointer) where TStruct : struct
        {
            return (TStruct)Marshal.PtrToStructure(pointer, typeof(TStruct));
        }

        /// <summary>
        /// IntPtr.Zero is ignored, so cleanup can run on pointers that were never allocated.
        /// </summary>
        public static void FreeIfNotNull(IntPtr pointer)
        {
            if (pointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pointer);
            }
        }

        /// <summary>
        /// length must not exceed the bytes readable at pointer. A length of zero gives an empty
        /// array.
        /// </summary>
        public static byte[] ToByteArray(this IntPtr pointer, int length)
        {
            var byteArray = new byte[length];
            Marshal.Copy(pointer, byteArray, 0, length);
            return byteArray;
        }

        /// <summary>
        /// Field order and the 4-byte Bool marshaling define the native layout. Reordering or
        /// retyping the fields breaks every call that uses them.
        /// </summary>
        public struct Parameters
        {
            public uint Flags;
            public Option OptionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool IsVendor;
            public IntPtr Data;
            public uint nBytesData;
        }

        /// <summary>
        /// nParams counts the Parameters structs at Params. This code only ever uses 1, or 0 with a
        /// null pointer.
        /// </summary>
        public struct ParametersArray
        {
            public uint nParams;
            public IntPtr Params;
        }
    }
}
