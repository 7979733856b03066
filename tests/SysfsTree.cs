using System.Buffers.Binary;

namespace Torritix.TechHub.Plugins.Tests
{
    /// <summary>
    /// A PCI sysfs tree in a temporary folder, which SYSFS_ROOT names while it lives.
    /// </summary>
    internal sealed class SysfsTree : IDisposable
    {
        private readonly string _root = Directory.CreateTempSubdirectory("sysfs").FullName;

        public SysfsTree()
        {
            Environment.SetEnvironmentVariable("SYSFS_ROOT", _root);
        }

        private string DriversPath => Path.Combine(_root, "bus", "pci", "drivers");

        public SysfsTree Driver(string name)
        {
            Directory.CreateDirectory(Path.Combine(DriversPath, name));
            return this;
        }

        /// <summary>
        /// Adds a device with subsystem ABCD:1028 and revision 01. A link width makes it PCI
        /// Express; a driver is linked to its folder under bus/pci/drivers, which Driver makes.
        /// </summary>
        public SysfsTree Device(string address, uint vendor, uint device, uint classCode, string? driver = null,
            int? linkWidth = null, string linkSpeed = "8.0 GT/s PCIe", uint? configIds = null)
        {
            var path = Path.Combine(_root, "bus", "pci", "devices", address);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "vendor"), $"0x{vendor:x4}\n");
            File.WriteAllText(Path.Combine(path, "device"), $"0x{device:x4}\n");
            File.WriteAllText(Path.Combine(path, "subsystem_device"), "0xabcd\n");
            File.WriteAllText(Path.Combine(path, "subsystem_vendor"), "0x1028\n");
            File.WriteAllText(Path.Combine(path, "revision"), "0x01\n");
            File.WriteAllText(Path.Combine(path, "class"), $"0x{classCode:x6}\n");
            var config = new byte[64];
            BinaryPrimitives.WriteUInt32LittleEndian(config, configIds ?? (device << 16 | vendor));
            File.WriteAllBytes(Path.Combine(path, "config"), config);
            if (driver != null)
            {
                Directory.CreateSymbolicLink(Path.Combine(path, "driver"), Path.Combine(DriversPath, driver));
            }
            if (linkWidth != null)
            {
                File.WriteAllText(Path.Combine(path, "current_link_width"), $"{linkWidth}\n");
                File.WriteAllText(Path.Combine(path, "max_link_width"), $"{linkWidth}\n");
                File.WriteAllText(Path.Combine(path, "current_link_speed"), $"{linkSpeed}\n");
                File.WriteAllText(Path.Combine(path, "max_link_speed"), $"{linkSpeed}\n");
            }
            return this;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SYSFS_ROOT", null);
            Directory.Delete(_root, true);
        }
    }

    /// <summary>
    /// The tests that set SYSFS_ROOT, which must not run beside each other.
    /// </summary>
    [CollectionDefinition(Name)]
    public sealed class SysfsCollection
    {
        public const string Name = "sysfs";
    }
}
