/*
 * Prepares each test's host by filling the static PluginContext, which all tests share, so the
 * assembly attribute stops them from running in parallel.
 */
using System;
using System.IO;
using Resto.Front.Api.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.M2Plugin.Tests
{
    // Fills PluginContext from the in-memory iikoFront stand-in, as iikoFront does before it starts the plug-in.
    static class HostSetup
    {
        public static HostOperationService Start()
        {
            var host = new HostOperationService(new HostTerminal { Name = "Host" });
            // A new GUID-named folder on each call keeps every test's data.json apart, so no test
            // sees files written by an earlier one.
            var dataFolder = Path.Combine(Path.GetTempPath(), "m2plugin-tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(dataFolder);
            PluginContext.Operations = host;
            PluginContext.Log = new ConsoleLog();
            PluginContext.Integration = new HostIntegration(dataFolder);
            return host;
        }

        public static string DataFile(string name) =>
            Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), name);
    }
}
