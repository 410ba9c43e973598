using System.Runtime.CompilerServices;

// The tests drive the plug-in's internal search rules.
[assembly: InternalsVisibleTo("Plugins.Tests")]
