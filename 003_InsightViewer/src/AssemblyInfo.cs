namespace InsightViewer
{
    /// <summary>
    /// Version and product constants for the assembly attributes. Abstract with a protected
    /// constructor, so it is never instantiated.
    /// </summary>
    internal abstract class AssemblyInfo
    {
        internal const string Major = "1";
        internal const string Minor = "0";
        internal const string Build = "0";
        internal const string Revision = "8";
        internal const string BuildDate = "";
        /// <summary>
        /// Must equal Major.Minor.Build.Revision above and the plug-in's VersionString.
        /// </summary>
        internal const string Version = "1.0.0.8";
        internal const string FileVersion = "1.0.0.8";
        internal const string AssemblyVersion = "1.0.0.8";
        internal const string CompanyName = "MELTALIX Inc.";
        internal const string Copyright = "Copyright (C) 2024";
        internal const string Trademark = "";
        internal const string ProductName = "MELTALIX Vision Enhancer Plug-in";
        internal const string ProductNameShort = "FenleDor";
        internal const string Description = "MELTALIX Vision Enhancer Plug-in";
        internal const string Configuration = "Release";
        internal const string FullDescription = "MELTALIX Vision Enhancer Plug-in";

        protected AssemblyInfo()
        {
        }
    }
}
