/*
 * Runs PluginHost.exe with no arguments to list the plug-ins, then with a plug-in and an action to
 * print the returned list one entry per line, exiting with 0 on OK and 1 on an ERROR reply.
 */
using Xunit;

namespace Aurora.Tests
{
    public class PluginHostTests
    {
        [Fact]
        public void ListsThePluginsAndPrintsTheReturnedList()
        {
            var list = Processes.Run(Processes.Mono("PluginHost.exe", ""));
            Assert.Equal(0, list.ExitCode);
            Assert.Contains("DataQualityInspector", list.Output);

            var health = Processes.Run(Processes.Mono("PluginHost.exe", "DataQualityInspector health"));
            Assert.Equal("OK\n{\"ready\":true}\n", health.Output);

            var unknown = Processes.Run(Processes.Mono("PluginHost.exe", "DataQualityInspector nothing"));
            Assert.Equal(1, unknown.ExitCode);
            Assert.StartsWith("ERROR\n", unknown.Output);
        }
    }
}
