// Stand-in for the host SDK (VideoOS.Platform): the assembly attribute naming a plug-in.
using System;

namespace VideoOS.Platform
{
    /// <summary>
    /// Names the plug-in an assembly holds, for the host's plug-in list.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class PluginInformationAttribute : Attribute
    {
        public PluginInformationAttribute(string name, string manufacturer, string version)
        {
            Name = name;
            Manufacturer = manufacturer;
            Version = version;
        }

        public string Name { get; }

        public string Manufacturer { get; }

        public string Version { get; }
    }
}
