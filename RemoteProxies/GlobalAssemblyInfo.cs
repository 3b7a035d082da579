using System.Reflection;
using System.Runtime.InteropServices;

[assembly: ComVisible(false)]

namespace System
{
    internal static class AssemblyVersionInformation
    {
        internal const string AssemblyCompany = "Y Soft Corporation";
        internal const string AssemblyCopyright = "Copyright © Y Soft Corporation 2025";
        internal const string AssemblyVersion = "6.0.114.1";
        internal const string AssemblyFileVersion = "6.0.114.1";
    }
}
