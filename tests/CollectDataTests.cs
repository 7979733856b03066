/*
 * Checks the plugin's data collection against small PCI sysfs trees that SysfsTree writes. Each
 * test builds a tree, asks a new plugin for its records, and compares the record fields with
 * values worked out from the files the tree wrote. Tree defaults such as subsystem ABCD:1028,
 * revision 01 and link speed "8.0 GT/s PCIe" show up in the expected values. Every test points
 * SYSFS_ROOT at its own tree, so the class joins the sysfs collection to keep these tests from
 * running in parallel.
 */
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.TelemetryData;

namespace Torritix.TechHub.Plugins.Tests
{
    [Collection(SysfsCollection.Name)]
    public class CollectDataTests
    {
        /// <summary>
        /// The trailing ! assumes CollectData returns a list. Each record's Data is cast to
        /// PciDevInfo, so a record carrying another type throws here.
        /// </summary>
        private static List<PciDevInfo> Collect()
        {
            return Host.CreatePlugin().CollectData(CancellationToken.None)!.Select(record => (PciDevInfo)record.Data!).ToList();
        }

        [Fact]
        public void CollectDataGivesOneRecordPerDevice()
        {
            using var tree = new SysfsTree().Driver("nvme")
                .Device("0000:00:1f.0", 0x8086, 0x7000, 0x060100)
                .Device("0000:01:00.0", 0x144d, 0xa808, 0x010802, driver: "nvme", linkWidth: 4);

            // The tree has one conventional device and one NVMe device. The NVMe device has a link
            // width and a driver that Driver lists, so it exercises every field.
            var records = Host.CreatePlugin().CollectData(CancellationToken.None)!;

            Assert.Equal(2, records.Count);
            Assert.All(records, record => Assert.Equal(["PCI Bus"], record.Capability));
            Assert.All(records, record => Assert.Equal(new PciDiagnosticResult().Metadata.GetDatatypeGuid(), record.DatatypeGuid));
            var (conventional, nvme) = ((PciDevInfo)records[0].Data!, (PciDevInfo)records[1].Data!);
            // The item id is built from the hex ids written by SysfsTree. For example, vendor
            // 0x144d becomes "144D", and subsystem 0xabcd with vendor 0x1028 becomes "ABCD1028".
            Assert.Equal(@"Pci_PCI\VEN_144D&DEV_A808&SUBSYS_ABCD1028&REV_01\0000:01:00.0", records[1].ItemId);
            Assert.Equal(("144D", "A808", "ABCD", "1028", "01"),
                (nvme.PciVendorId, nvme.PciDeviceId, nvme.PciSubsystemId, nvme.PciSubsystemVendorId, nvme.PciRevision));
            // A link width of 4 gives "x4" and "PCI Express x4" with a 25W slot power. The written
            // speed "8.0 GT/s PCIe" comes back as "8 GT/s".
            Assert.Equal(("PCI Express x4", "x4", "8 GT/s", "8 GT/s", "25W"),
                (nvme.Interface, nvme.MaxLinkWidth, nvme.CurrentLinkSpeed, nvme.MaxLinkSpeed, nvme.SlotPowerLimit));
            Assert.Equal(("NVM Express", "01:08:02", "Device Type Pci Express Endpoint"), (nvme.DeviceType, nvme.Classification, nvme.TypeDescription));
            Assert.EndsWith(Path.Combine("drivers", "nvme"), nvme.DriverName);
            // A device written with no link width is expected to be plain "PCI". A device with no
            // driver link has a null DriverName.
            Assert.Equal(("PCI", null, "Bridge Type Pci Conventional"), (conventional.Interface, conventional.DriverName, conventional.TypeDescription));
        }

        /// <summary>
        /// Widths 0 and 12 get no slot power. Width 0 also drops the "x" suffix from the interface
        /// name.
        /// </summary>
        [Theory]
        [InlineData(0, "PCI Express", null)]
        [InlineData(1, "PCI Express x1", "10W")]
        [InlineData(16, "PCI Express x16", "75W")]
        [InlineData(12, "PCI Express x12", null)]
        public void LinkWidthSetsInterfaceAndSlotPower(int width, string expectedInterface, string? expectedPower)
        {
            using var tree = new SysfsTree().Device("0000:02:00.0", 0x10de, 0x2204, 0x030000, linkWidth: width, linkSpeed: "16.0 GT/s PCIe");

            var info = Collect().Single();

            Assert.Equal((expectedInterface, expectedPower, "16 GT/s"), (info.Interface, info.SlotPowerLimit, info.CurrentLinkSpeed));
            Assert.Contains("PCI Express", info.Capability);
        }

        /// <summary>
        /// The capability counts fall from 4 to 1 across the cases. The unlisted base class 0xEE is
        /// expected to fall back to type "PCI" with a single capability.
        /// </summary>
        [Theory]
        [InlineData(0x0c0330, "0C:03:30", "XHCI (USB3) Controller", 4)]
        [InlineData(0x0d1100, "0D:11:00", "Bluetooth Controller", 3)]
        [InlineData(0x130000, "13:00:00", "Non-Essential Instrumentation", 2)]
        [InlineData(0xee0000, "EE:00:00", "PCI", 1)]
        public void ClassCodeIsLookedUpLevelByLevel(uint classCode, string classification, string deviceType, int capabilities)
        {
            using var tree = new SysfsTree().Device("0000:00:14.0", 0x8086, 0xa36d, classCode);

            var info = Collect().Single();

            Assert.Equal((classification, deviceType, capabilities), (info.Classification, info.DeviceType, info.Capability.Count));
        }

        [Fact]
        public void DriverIsFoundInAnyCaseAndAnUnlistedOneLeavesNoName()
        {
            // The devices' driver links name "ahci" while the listed folder is "AHCI", so matching
            // must ignore case. The "unlisted" driver is missing from the driver list, so no name
            // is expected for it.
            using var tree = new SysfsTree().Driver("AHCI")
                .Device("0000:00:17.0", 0x8086, 0x2826, 0x010601, driver: "ahci")
                .Device("0000:00:1f.3", 0x8086, 0x51c8, 0x040300, driver: "unlisted");

            var devices = Collect();

            Assert.Equal(("AHCI 1.0", "Audio Device"), (devices[0].DeviceType, devices[1].DeviceType));
            Assert.EndsWith(Path.Combine("drivers", "AHCI"), devices[0].DriverName);
            Assert.Null(devices[1].DriverName);
        }

        [Fact]
        public void CancelledTokenGivesEmptyList()
        {
            using var tree = new SysfsTree().Device("0000:00:17.0", 0x8086, 0x2826, 0x010601);

            // The token is cancelled before the call, so the present device yields no records.
            Assert.Empty(Host.CreatePlugin().CollectData(new CancellationToken(true))!);
        }
    }
}
