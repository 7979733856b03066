// Shared by the stand-ins that read this machine's devices: the Linux sysfs tree that they read in
// place of SetupAPI, WMI and the native PCIe library.

namespace Stubs
{
    /// <summary>
    /// The sysfs tree named by SYSFS_ROOT (default /sys), so that tests and tries can point the
    /// stand-ins at a tree they made.
    /// </summary>
    internal static class Sysfs
    {
        public static string Root => Environment.GetEnvironmentVariable("SYSFS_ROOT") is { Length: > 0 } root ? root : "/sys";

        public static string PciDevices => Path.Combine(Root, "bus", "pci", "devices");

        public static string PciDrivers => Path.Combine(Root, "bus", "pci", "drivers");

        /// <summary>
        /// The paths of a folder's entries in name order, or none when the folder is missing.
        /// </summary>
        public static IEnumerable<string> Entries(string folder)
        {
            return Directory.Exists(folder) ? Directory.EnumerateFileSystemEntries(folder).Order(StringComparer.Ordinal) : [];
        }

        /// <summary>
        /// Reads a file that holds one hex number, such as "0x8086".
        /// </summary>
        public static uint ReadHex(string device, string name)
        {
            return Convert.ToUInt32(File.ReadAllText(Path.Combine(device, name)).Trim(), 16);
        }

        /// <summary>
        /// The PCI bus, device and function numbers of an address such as 0000:00:1f.2.
        /// </summary>
        public static (int Bus, int Device, int Function) Location(string device)
        {
            var parts = Path.GetFileName(device).Split(':', '.').Skip(1).Select(part => Convert.ToInt32(part, 16)).ToArray();
            return (parts[0], parts[1], parts[2]);
        }
    }
}
