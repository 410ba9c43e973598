// Stand-in for the host SDK: lets the tests open a second message communication end point, as another host process would.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Plugins.Tests")]
