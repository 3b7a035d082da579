using System.Reflection;

namespace System
{
    internal static class AssemblyVersionInformation
    {
        internal const string AssemblyCompany = @"TorleTec Corporation";
        internal const string AssemblyCopyright = @"Copyright © TorleTec Corporation 2025";

        /// <summary>
        /// Both version strings hold the same value; change them together.
        /// </summary>
        internal const string AssemblyVersion = @"6.0.114.1";
        internal const string AssemblyFileVersion = @"6.0.114.1";
    }
}
