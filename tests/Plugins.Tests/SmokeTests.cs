using Xunit;
namespace Plugins.Tests { public class SmokeTests { [Fact] public void Runs() { Assert.True(true); } } }
