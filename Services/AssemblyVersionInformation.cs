/*
 * Exposes assembly metadata as internal constants, visible only inside this assembly.
 */
using System.Reflection;

namespace System
{
    internal static class AssemblyVersionInformation
    {
        /// <summary>
        /// Const values are compiled into each call site at build time.
        /// </summary>
        internal const string AssemblyCompany = "Example Company";
        internal const string AssemblyCopyright = "Copyright © Example Company 2025";
        internal const string AssemblyVersion = "6.0.114.1";
        internal const string AssemblyFileVersion = "6.0.114.1";
    }
}
