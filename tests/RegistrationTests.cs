/*
 * Checks the attribute values that the host reads off the plugin class. It also checks that the
 * plugin lists the single item Pcie_0 for the PCI diagnostic's id.
 */
using System.Reflection;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Metadata;

namespace Torritix.TechHub.Plugins.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void HostFindsConstructsAndListsThePlugin()
        {
            var attribute = Host.PluginType.GetCustomAttribute<PluginAttribute>()!;
            Assert.Equal("{c2625abd-d24b-4322-9770-f58e4f024a95}", attribute.Id);
            Assert.Equal("Pci Diagnostics Plugin", attribute.Name);
            Assert.Equal("1.0.0.0", attribute.Version);
            Assert.Equal("Run the PCI diagnostic test", attribute.Description);

            Assert.Equal(["Pcie_0"], Host.CreatePlugin().GetItemIds(PciDeviceDiagnosticInfo.Guid));
        }
    }
}
