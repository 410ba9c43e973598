using System;
using System.Reflection;
using System.Runtime.InteropServices;
using DeepSearchClient;
using VideoOS.Platform;

// Information about this assembly is defined by the following attributes.
// Change them to the values specific to your project

[assembly: AssemblyTitle(AssemblyInfo.ProductName)]
[assembly: AssemblyDescription("MELTALIX Deep Search Plug-in")]
[assembly: AssemblyCompany(AssemblyInfo.CompanyName)]
[assembly: AssemblyProduct(AssemblyInfo.ProductName)]
[assembly: AssemblyCopyright("Copyright (C) 2024")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyConfiguration("Release")]
[assembly: AssemblyVersion(AssemblyInfo.AssemblyVersion)]
[assembly: AssemblyFileVersion(AssemblyInfo.FileVersion)]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("c8c01ae4-637a-47a9-bf8b-ce1471526a73")]
[assembly: PluginInformation("MELTALIX Deep Search Plug-in", AssemblyInfo.CompanyName, AssemblyInfo.Major + "." + AssemblyInfo.Minor)]


[assembly: AssemblyCulture("")]

// This sets the default COM visibility of types in the assembly to invisible.
// If you need to expose a type to COM, use [ComVisible(true)] on that type.
[assembly: ComVisible(false)]

namespace DeepSearchClient
{
    internal abstract class AssemblyInfo
    {
        internal const string Major = "2";
        internal const string Minor = "1";
        internal const string Build = "0";
        internal const string Revision = "8";

        internal const string BuildDate = "";
        internal const string Version = Major + "." + Minor + "." + Build + "." + Revision;
        internal const string FileVersion = Version;
        internal const string AssemblyVersion = Version;

        internal const string CompanyName = "MELTALIX Inc.";
 
        internal const string Copyright = "Copyright (C) 2024";
        internal const string Trademark = "";
        internal const string ProductName = "MELTALIX Deep Search Plug-in";
        internal const string ProductNameShort = "ElmeTix";
        internal const string Description = "MELTALIX Deep Search Plug-in";
        internal const string Configuration = "Release";

        internal const string FullDescription = Description;
    }
}
