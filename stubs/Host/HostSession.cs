// Stand-in for the host programs: loads the plug-in definitions, calls Init and starts the
// background plug-ins that target the environment, and closes them again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.StandIn;

namespace Host
{
    /// <summary>
    /// The plug-ins loaded in one host process.
    /// </summary>
    public class HostSession
    {
        private readonly List<BackgroundPlugin> _backgroundPlugins = new List<BackgroundPlugin>();
        private readonly List<string> _pluginFolders = new List<string>();

        private HostSession(EnvironmentType environment)
        {
            Environment = environment;
        }

        public EnvironmentType Environment { get; }

        public List<PluginDefinition> Definitions { get; } = new List<PluginDefinition>();

        /// <summary>
        /// Loads each plug-in assembly, creates its definitions, calls Init and starts the background plug-ins.
        /// </summary>
        public static HostSession Start(EnvironmentType environment, IEnumerable<string> assemblyPaths)
        {
            EnvironmentManager.Instance.EnvironmentType = environment;
            if (environment == EnvironmentType.Service)
            {
                // The event server holds the message communication service the other host processes connect to.
                MessageService.Start(MessageService.Port);
            }
            var session = new HostSession(environment);
            // Like the host programs, assemblies a plug-in names (e.g. a resource reader) are also
            // looked up in the plug-in's own folder.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string file = new AssemblyName(args.Name).Name + ".dll";
                string found = session._pluginFolders.Select(folder => Path.Combine(folder, file)).FirstOrDefault(File.Exists);
                return found == null ? null : Assembly.LoadFrom(found);
            };
            foreach (string path in assemblyPaths)
            {
                session._pluginFolders.Add(Path.GetDirectoryName(Path.GetFullPath(path)));
                Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(path));
                foreach (Type type in assembly.GetTypes().Where(t => typeof(PluginDefinition).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    session.Definitions.Add((PluginDefinition)Activator.CreateInstance(type));
                }
            }
            foreach (PluginDefinition definition in session.Definitions)
            {
                EnvironmentManager.Instance.Log(false, "Host", "Init " + definition.Name);
                definition.Init();
            }
            foreach (PluginDefinition definition in session.Definitions)
            {
                foreach (BackgroundPlugin plugin in definition.BackgroundPlugins)
                {
                    if (plugin.TargetEnvironments != null && plugin.TargetEnvironments.Contains(environment))
                    {
                        EnvironmentManager.Instance.Log(false, "Host", "Start background plug-in " + plugin.Name);
                        plugin.Init();
                        session._backgroundPlugins.Add(plugin);
                    }
                }
            }
            return session;
        }

        /// <summary>
        /// Closes the started background plug-ins, then the definitions.
        /// </summary>
        public void Close()
        {
            foreach (BackgroundPlugin plugin in _backgroundPlugins)
            {
                plugin.Close();
            }
            _backgroundPlugins.Clear();
            foreach (PluginDefinition definition in Definitions)
            {
                definition.Close();
            }
        }
    }
}
