// Stand-in for the PCL/XPS interpreter's managed API (Parser, not public): a pass-through that hands every buffer
// given to ProcessData back unchanged through the registered modifier stream callback.
using System;
using System.Runtime.InteropServices;

namespace Parser
{
    public static class ParserApi
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool ModDeviceFilterCallback(IntPtr buffer, uint length, IntPtr userData);

        public static string FontPath => string.Empty;

        public static string GetParserVersion()
        {
            return "stand-in";
        }

        public static IntPtr ParserInit(string fontPath, string configPath, ref ParserReturnCode returnCode)
        {
            returnCode = ParserReturnCode.PARSER_RET_CODE__OK;
            return GCHandle.ToIntPtr(GCHandle.Alloc(new Session()));
        }

        public static bool SetOutputDevice(IntPtr parser, string device)
        {
            return true;
        }

        public static bool SetParam(IntPtr parser, ParserParamType type, string name, string value)
        {
            return true;
        }

        public static bool SetMode(IntPtr parser, bool render, bool modify)
        {
            return true;
        }

        public static bool SetModifierStreamCallback(IntPtr parser, IntPtr callback, IntPtr userData)
        {
            var session = GetSession(parser);
            session.Callback = Marshal.GetDelegateForFunctionPointer<ModDeviceFilterCallback>(callback);
            session.UserData = userData;
            return true;
        }

        public static ParserReturnCode ProcessData(IntPtr parser, byte[] buffer, int length)
        {
            var session = GetSession(parser);
            var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return session.Callback(pinned.AddrOfPinnedObject(), (uint)length, session.UserData)
                    ? ParserReturnCode.PARSER_RET_CODE__OK
                    : ParserReturnCode.PARSER_RET_CODE__ERROR;
            }
            finally
            {
                pinned.Free();
            }
        }

        public static ParserReturnCode FlushData(IntPtr parser)
        {
            return ParserReturnCode.PARSER_RET_CODE__OK;
        }

        public static ParserReturnCode ParserClose(IntPtr parser)
        {
            GCHandle.FromIntPtr(parser).Free();
            return ParserReturnCode.PARSER_RET_CODE__OK;
        }

        private static Session GetSession(IntPtr parser)
        {
            return (Session)GCHandle.FromIntPtr(parser).Target;
        }

        private class Session
        {
            public ModDeviceFilterCallback Callback;

            public IntPtr UserData;
        }
    }
}
