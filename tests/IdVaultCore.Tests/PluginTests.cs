/*
 * Checks the plugin manager against its own assembly's folder. It finds no plugins there at first,
 * then reports an unsigned DLL placed there as a single result carrying a
 * PluginInitializationException.
 */
using System;
using System.IO;
using System.Linq;
using MellaTor.PluginCore.PluginManager;
using Xunit;

namespace IdVaultCore.Tests
{
    public class PluginTests
    {
        [Fact]
        public void PluginManagerRefusesUnsignedPluginsAndFindsNoneInAnEmptyFolder()
        {
            string folder = Path.GetDirectoryName(typeof(MellaTor.IdVaultCore.PluginManager.PluginManager).Assembly.Location);
            string plugin = Path.Combine(folder, "Unsigned.Plugin.dll");
            IPluginManager pluginManager = new MellaTor.IdVaultCore.PluginManager.PluginManager();

            Assert.Empty(pluginManager.InitializeAvailablePlugins(PluginLocationType.FileSystem));

            // A copy of the test assembly serves as the unsigned DLL. The finally block deletes it
            // so later runs start with an empty folder.
            File.Copy(typeof(PluginTests).Assembly.Location, plugin, true);
            try
            {
                IPluginInitializationResult refused = Assert.Single(pluginManager.InitializeAvailablePlugins());
                Assert.IsType<PluginInitializationException>(refused.Exception);
                Assert.StartsWith("The plugin you are trying to load did not pass the validation test", refused.Exception.Message);
                // The message ends with the rejected file's full path.
                Assert.EndsWith(plugin, refused.Exception.Message);
            }
            finally
            {
                File.Delete(plugin);
            }
        }
    }
}
