namespace System
{
    /// <summary>
    /// Represents version information for the assembly.
    /// </summary>
    /// <remarks>
    /// Note: Tokens should be defined outside of namespaces to keep them as short as possible.
    /// For the same reason, there is no copyright information in the comments in this file.
    /// </remarks>
    static class AssemblyVersionInformation
    {
        /// <summary>
        /// Represents the company name for the assembly.
        /// </summary>
        internal const string AssemblyCompany = @"TorleTec Corporation";

        /// <summary>
        /// Represents the copyright for the assembly.
        /// </summary>
        internal const string AssemblyCopyright = @"Copyright © TorleTec Corporation 2025";

        /// <summary>
        /// Represents the version for the assembly.
        /// </summary>
        internal const string AssemblyVersion = @"6.0.114.1";

        /// <summary>
        /// Represents the file version for the assembly.
        /// </summary>
        internal const string AssemblyFileVersion = @"6.0.114.1";
    }
}
