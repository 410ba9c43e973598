using System.Reflection;

namespace DeepSearchServer
{
    /// <summary>Define information about the assembly that is used by MIP elements to present the assembly in the user interface</summary>
    internal abstract class AssemblyInfo
    {
        internal const string Major = "2";
        internal const string Minor = "1";
        internal const string Build = "0";
        internal const string Revision = "8";
        internal const string BuildDate = "";
        internal const string Version = Major + "." + Minor + "." + Build + "." + Revision + BuildDate;
        internal const string FileVersion = Version;
        internal const string AssemblyVersion = Version;

        /// <summary>Get/set the company name</summary>
        internal const string CompanyName = "MELTALIX Inc.";
        internal const string Copyright = "Copyright (C) 2024";
        internal const string Trademark = "";

        /// <summary>Get/set the product name</summary>
        internal const string ProductName = "MELTALIX Deep Search Server Plug-in";
        internal const string ProductNameShort = "MELTALIXDeepSearchServerPlugin";
        internal const string Description = "MELTALIX Deep Search Server Plug-in";

        internal const string Configuration = "Release";

        internal const string FullDescription = ProductName;
    }
}
