using System.Reflection;

[assembly: AssemblyCompany("TorleTec Corporation")]
[assembly: AssemblyCopyright("Copyright © TorleTec Corporation 2025")]
[assembly: AssemblyVersion("6.0.114.1")]
[assembly: AssemblyFileVersion("6.0.114.1")]

namespace System
{
	/// <summary>
	/// These constants repeat the assembly attributes above. Change both together so the values
	/// read in code match the file metadata.
	/// </summary>
	internal static class AssemblyVersionInformation
	{
		internal const string AssemblyCompany = "TorleTec Corporation";
		internal const string AssemblyCopyright = "Copyright © TorleTec Corporation 2025";
		internal const string AssemblyVersion = "6.0.114.1";
		internal const string AssemblyFileVersion = "6.0.114.1";
	}
}
