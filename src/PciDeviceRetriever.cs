/*
 * Builds an inventory of the PCI devices on a Windows machine and returns it in a common record
 * format. GetPciSubSystemInfo first loads every device under the "PCI" enumerator and a WMI map
 * from driver service name to driver path. For each device, CreatePciDeviceInfo copies the basic
 * fields and looks up the driver. SetPciDevicInfo then decodes the instance id, the class code
 * bytes and the link values through the lookup tables. CollectData wraps each PciInfoEx into a
 * CommodityDataCommonFormat. A device that fails is logged and skipped; any other exception,
 * cancellation included, yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.TelemetryData;
using Google.Protobuf.WellKnownTypes;
using System.Threading;
using Torritix.TechHub.Diagnostics.Helpers;
using System.Runtime.InteropServices;
using PInvoke;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Holds one collected device: its PciDevInfo, the "Pci_" plus device key id it is reported
    /// under, and the UTC moment its record was built.
    /// </summary>
    public class PciInfoEx
    {
        #region Properties
        /// <summary>
        /// This is the node within the interface.
        /// </summary>
        public string ItemId { get; init; }

        /// <summary>
        /// This is the time when the information was collected
        /// </summary>
        public DateTimeOffset CollectionTime { get; init; }

        /// <summary>
        /// This is the actual PciDevInfo.
        /// </summary>
        public PciDevInfo Info { get; set; }
        #endregion
    }

    /// <summary>
    /// Turns enumerated PCI devices into common-format records. The lookup tables are per-instance
    /// and read-only, and GetAllSystemDrivers and SetPciDevicInfo use the shared logger.
    /// </summary>
    public class PciDeviceRetriever : DebugExProperty, IPciDeviceRetriever
    {
        #region interface variables
        /// <summary>
        /// The same logger handed to the base class, used here for every error path.
        /// </summary>
        private readonly IDtpLog _log;
        #endregion

        #region Constructor
        /// <summary>
        /// The logger goes both to the base type and to _log.
        /// </summary>
        public PciDeviceRetriever(IDtpLog log) : base(log)
        {
            _log = log;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Collects the pci devices as data in common format.
        /// </summary>
        /// <returns></returns>
        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            // Every failure below, including a cancellation, is caught at the end and becomes an
            // empty list, so callers never see an exception from this method.
            try
            {
                // Cancellation is checked only once, before collection starts; a request made
                // during enumeration is not observed. OperationCanceledException derives from
                // Exception, so it is logged by the catch like any other error.
                cancellationToken.ThrowIfCancellationRequested();

                List<PciInfoEx> pciSubsystem = GetPciSubSystemInfo();
                // No devices gives a fresh empty list rather than null, matching the error path.
                if (pciSubsystem == null || pciSubsystem.Count == 0)
                {
                    return new List<CommodityDataCommonFormat>();
                }

                List<CommodityDataCommonFormat> commonData = new List<CommodityDataCommonFormat>(pciSubsystem.Count);
                foreach (PciInfoEx pci in pciSubsystem)
                {
                    // One record per device, keyed by its ItemId, with metadata taken from a new
                    // PciDiagnosticResult each time.
                    CommodityDataCommonFormat data = CommodityDataCommonFormat.GetCommonType(new PciDiagnosticResult().Metadata, pci.Info, pci.ItemId, false);

                    // Set internal device combinations
                    data.Capability = new List<string> { "PCI Bus" };

                    // Records keep the enumeration order of the device dictionary.
                    commonData.Add(data);
                }

                return commonData;
            }
            catch (Exception ex)
            {
                // Logs the fixed collect message with the exception attached at debug level.
                _log.Error(PciDiagnostic.CollectErrorMessage).Debug(ex);
                return new List<CommodityDataCommonFormat>();
            }
        }
        #endregion

        #region internal_dictionaries
        /// <summary>
        /// Maps the numeric PciType of a device to a type name; only 0 through 14 are known, and
        /// any other value leaves TypeDescription null.
        /// </summary>
        private readonly Dictionary<UInt32, string> _pciDeviceType = new Dictionary<UInt32, string>()
        {
            { 0, "Device Type Pci Conventional" },
            { 1, "Device Type Pci X" },
            { 2, "Device Type Pci Express Endpoint" },
            { 3, "Device Type Pci Express Legacy Endpoint" },
            { 4, "Device Type Pci Express Root Complex Integrated Endpoint" },
            { 5, "Device Type Pci Express Treated As Pci" },
            { 6, "Bridge Type Pci Conventional" },
            { 7, "Bridge Type Pci X" },
            { 8, "Bridge Type Pci Express Root Port" },
            { 9, "Bridge Type Pci Express Upstream Switch Port" },
            { 10, "Bridge Type Pci Express Downstream Switch Port" },
            { 11,"Bridge Type Pci Express To Pci X Bridge" },
            { 12,"Bridge Type Pci X To Express Bridge" },
            { 13,"Bridge Type Pci Express Treated As Pci" },
            { 14,"Bridge Type Pci Express Event Collector" }
        };

        /// <summary>
        /// Maps a numeric link speed code to transfer rate text. Codes 1 to 5 only; 0 or anything
        /// above gives a null speed.
        /// </summary>
        private readonly Dictionary<UInt32, string> _linkSpeed = new Dictionary<UInt32, string>()
        {
            { 1, "2.5 GT/s" },
            { 2, "5 GT/s" },
            { 3, "8 GT/s" },
            { 4, "16 GT/s" },
            { 5, "32 GT/s" }
        };

        /// <summary>
        /// Base class names keyed by the class byte as two uppercase hex digits, e.g. "0C". It is
        /// the first of three cumulative lookups in SetPciDevicInfo.
        /// </summary>
        private readonly Dictionary<string, string> _pciBaseClassType = new Dictionary<string, string>()
        {
              { "00", "Unclassified"},
              { "01", "Mass Storage Controller"},
              { "02", "Network Controller"},
              { "03", "Display Controller"},
              { "04", "Multimedia Controller"},
              { "05", "Memory Controller"},
              { "06", "Bridge Device"},
              { "07", "Simple Communication Controller"},
              { "08", "Base System Peripheral"},
              { "09", "Input Device Controller"},
              { "0A", "Docking Station"},
              { "0B", "Processor"},
              { "0C", "Serial Bus Controller"},
              { "0D", "Wireless Controller"},
              { "0E", "Intelligent Controller"},
              { "0F", "Satellite Communication Controller"},
              { "10", "Encryption Controller"},
              { "11", "Signal Processing Controller"},
              { "12", "Processing Accelerator"},
              { "13", "Non-Essential Instrumentation"},
              { "40", "Co-Processor"},
              { "FF", "Unassigned Class (Vendor specific)"}
        };

        /// <summary>
        /// Subclass names keyed by base class plus subclass, four uppercase hex digits, e.g. 0x0C
        /// and 0x03 give "0C03" for USB Controller.
        /// </summary>
        private readonly Dictionary<string, string> _pciSubClassType = new Dictionary<string, string>()
        {
              { "0000", "Non-VGA-Compatible devices"},
              { "0001", "VGA-Compatible Device"},
              { "0100", "SCSI Bus Controller"},
              { "0101", "IDE Controller"},
              { "0102", "Floppy Disk Controller"},
              { "0103", "IPI Bus Controller"},
              { "0104", "RAID Controller"},
              { "0105", "ATA Controller"},
              { "0106", "Serial ATA"},
              { "0107", "Serial Attached SCSI"},
              { "0108", "Non-Volatile Memory Controller"},
              { "0180", "Mass Storage Controller (Other)"},
              { "0200", "Ethernet Controller"},
              { "0201", "Token Ring Controller"},
              { "0202", "FDDI Controller"},
              { "0203", "ATM Controller"},
              { "0204", "ISDN Controller"},
              { "0205", "WorldFip Controller"},
              { "0206", "PICMG 2.14 Multi Computing"},
              { "0207", "Infiniband Controller"},
              { "0208", "Fabric Controller"},
              { "0280", "Network Controller (Others)"},
              { "0300", "VGA Compatible Controller"},
              { "0301", "XGA Controller"},
              { "0302", "3D Controller (Not VGA-Compatible)"},
              { "0380", "Display Controller (Other)"},
              { "0400", "Multimedia Video Controller"},
              { "0401", "Multimedia Audio Controller"},
              { "0402", "Computer Telephony Device"},
              { "0403", "Audio Device"},
              { "0480", "Multimedia Controller (Other)"},
              { "0500", "RAM Controller"},
              { "0501", "Flash Controller"},
              { "0580", "Memory Controller (Other)"},
              { "0600", "Host Bridge"},
              { "0601", "ISA Bridge"},
              { "0602", "EISA Bridge"},
              { "0603", "MCA Bridge"},
              { "0604", "PCI-to-PCI Bridge"},
              { "0605", "PCMCIA Bridge"},
              { "0606", "NuBus Bridge"},
              { "0607", "CardBus Bridge"},
              { "0608", "RACEway Bridge"},
              { "0609", "PCI-to-PCI Bridge"},
              { "060A", "InfiniBand-to-PCI Host Bridge"},
              { "0680", "Bridge Device (Other)"},
              { "0700", "Serial Controller"},
              { "0701", "Parallel Controller"},
              { "0702", "Multiport Serial Controller"},
              { "0703", "Modem"},
              { "0704", "IEEE 488.1/2 (GPIB) Controller"},
              { "0705", "Smart Card"},
              { "0780", "Simple Communication Controller (Other)"},
              { "0800", "PIC"},
              { "0801", "DMA Controller"},
              { "0802", "Timer"},
              { "0803", "RTC Controller"},
              { "0804", "PCI Hot-Plug Controller"},
              { "0805", "SD Host controller"},
              { "0806", "IOMMU"},
              { "0880", "Base System Peripheral (Other)"},
              { "0900", "Keyboard Controller"},
              { "0901", "Digitizer Pen"},
              { "0902", "Mouse Controller"},
              { "0903", "Scanner Controller"},
              { "0904", "Gameport Controller"},
              { "0980", "Input Device (Other)"},
              { "0A00", "Generic"},
              { "0A80", "Docking Station (Other)"},
              { "0B00", "386"},
              { "0B01", "486"},
              { "0B02", "Pentium"},
              { "0B03", "Pentium Pro"},
              { "0B10", "Alpha"},
              { "0B20", "PowerPC"},
              { "0B30", "MIPS"},
              { "0B40", "Co-Processor"},
              { "0B80", "Processor (Other)"},
              { "0C00", "FireWire (IEEE 1394) Controller"},
              { "0C01", "ACCESS Bus"},
              { "0C02", "SSA"},
              { "0C03", "USB Controller"},
              { "0C04", "Fibre Channel"},
              { "0C05", "SMBus"},
              { "0C06", "InfiniBand"},
              { "0C07", "IPMI Interface"},
              { "0C08", "SERCOS Interface (IEC 61491)"},
              { "0C09", "CANbus"},
              { "0C80", "Serial Bus Controllers (Other)"},
              { "0D00", "iRDA Compatible Controller"},
              { "0D01", "Consumer IR Controller"},
              { "0D10", "RF Controller"},
              { "0D11", "Bluetooth Controller"},
              { "0D12", "Broadband Controller"},
              { "0D20", "Ethernet Controller (802.1a)"},
              { "0D21", "Ethernet Controller (802.1b)"},
              { "0D80", "Wireless Controllers (Other)"},
              { "0E00", "I20"},
              { "0F01", "Satellite TV Controller"},
              { "0F02", "Satellite Audio Controller"},
              { "0F03", "Satellite Voice Controller"},
              { "0F04", "Satellite Data Controller"},
              { "1000", "Network and Computing Encrpytion/Decryption"},
              { "1010", "Entertainment Encryption/Decryption"},
              { "1080", "Other Encryption/Decryption"},
              { "1100", "DPIO Modules"},
              { "1101", "Performance Counters"},
              { "1110", "Communication Synchronizer"},
              { "1120", "Signal Processing Management"},
              { "1180", "Data Acquisition and Signal Processing Controller (Other)"}

        };

        /// <summary>
        /// Programming interface names keyed by base class, subclass and prog-if as six hex digits.
        /// For example, 0x0C, 0x03 and 0x30 give "0C0330" for XHCI; only the combinations listed
        /// here yield a name.
        /// </summary>
        private readonly Dictionary<string, string> _pciProgInterfaceType = new Dictionary<string, string>()
        {
            { "010100", "ISA Compatibility mode-only controller"},
            { "010105", "PCI native mode-only controller"},
            { "01010A", "ISA Compatibility mode controller, supports both channels switched to PCI native mode"},
            { "01010F", "PCI native mode controller, supports both channels switched to ISA compatibility mode"},
            { "010180", "ISA Compatibility mode-only controller, supports bus mastering"},
            { "010185", "PCI native mode-only controller, supports bus mastering"},
            { "01018A", "ISA Compatibility mode controller, supports both channels switched to PCI native mode, supports bus mastering"},
            { "01018F", "PCI native mode controller, supports both channels switched to ISA compatibility mode, supports bus mastering"},
            { "010520", "Single DMA"},
            { "010530", "Chained DMA"},
            { "010600", "Vendor Specific Interface"},
            { "010601", "AHCI 1.0"},
            { "010602", "Serial Storage Bus"},
            { "010700", "SAS"},
            { "010701", "Serial Storage Bus"},
            { "010801", "NVMHCI"},
            { "010802", "NVM Express"},
            { "030000", "VGA Controller"},
            { "030001", "8514-Compatible Controller"},
            { "060400", "Normal Decode"},
            { "060401", "Subtractive Decode"},
            { "060800", "Transparent Mode"},
            { "060801", "Endpoint Mode"},
            { "060940", "Semi-Transparent, Primary bus towards host CPU"},
            { "060980", "Semi-Transparent, Secondary bus towards host CPU"},
            { "070000", "8250-Compatible (Generic XT)"},
            { "070001", "16450-Compatible"},
            { "070002", "16550-Compatible"},
            { "070003", "16650-Compatible"},
            { "070004", "16750-Compatible"},
            { "070005", "16850-Compatible"},
            { "070006", "16950-Compatible"},
            { "070100", "Standard Parallel Port"},
            { "070101", "Bi-Directional Parallel Port"},
            { "070102", "ECP 1.X Compliant Parallel Port"},
            { "070103", "IEEE 1284 Controller"},
            { "0701FE", "IEEE 1284 Target Device"},
            { "070300", "Generic Modem"},
            { "070301", "Hayes 16450-Compatible Interface"},
            { "070302", "Hayes 16550-Compatible Interface"},
            { "070303", "Hayes 16650-Compatible Interface"},
            { "070304", "Hayes 16750-Compatible Interface"},
            { "080000", "Generic 8259-Compatible"},
            { "080001", "ISA-Compatible"},
            { "080002", "EISA-Compatible"},
            { "080010", "I/O APIC Interrupt Controller"},
            { "080020", "I/O(x) APIC Interrupt Controller"},
            { "080100", "Generic 8237-Compatible"},
            { "080101", "ISA-Compatible"},
            { "080102", "EISA-Compatible"},
            { "080200", "Generic 8254-Compatible"},
            { "080201", "ISA-Compatible"},
            { "080202", "EISA-Compatible"},
            { "080203", "HPET"},
            { "080300", "Generic RTC"},
            { "080301", "ISA-Compatible"},
            { "090400", "Generic"},
            { "090410", "Extended"},
            { "0C0000", "Generic"},
            { "0C0010", "OHCI"},
            { "0C0300", "UHCI Controller"},
            { "0C0310", "OHCI Controller"},
            { "0C0320", "EHCI (USB2) Controller"},
            { "0C0330", "XHCI (USB3) Controller"},
            { "0C0380", "Unspecified"},
            { "0C03FE", "USB Device (Not a host controller)"},
            { "0C0700", "SMIC"},
            { "0C0701", "Keyboard Controller Style"},
            { "0C0702", "Block Transfer"},
        };
        #endregion

        #region private methods
        /// <summary>
        /// Collect system drivers records from pci devices and convert it to PciDevInfo
        /// </summary>
        /// <returns>A list of PciInfoEx</returns>
        private  List<PciInfoEx> GetPciSubSystemInfo()
        {
            // Filled by DeviceEnumeration; its keys become the deviceId passed to
            // CreatePciDeviceInfo and the suffix of each ItemId.
            var pciDevices = new Dictionary<string, DeviceEnumeration.DeviceInformation>();

            // Service names are not case-sensitive, so a device's Service finds its driver in any case.
            var systemDriver = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Loads all devices reported under the "PCI" enumerator into pciDevices.
            DeviceEnumeration.GetAllDevInfoForEnumerator("PCI", pciDevices);

            // The driver map must be filled before the loop, since CreatePciDeviceInfo reads it
            // for every device. An exception here, such as a duplicate driver name, skips the loop
            // and reaches CollectData's catch.
            GetAllSystemDrivers(systemDriver);

            // Capacity is the device count, which is the upper bound because failed devices are
            // skipped.
            List<PciInfoEx> pciInfo = new List<PciInfoEx>(pciDevices.Count);

            // Devices are processed independently; one that fails does not stop the others.
            foreach (var item in pciDevices)
            {
                // Null means the device threw while being built and has already been logged with
                // its exception.
                PciInfoEx? ret = CreatePciDeviceInfo(pciDevices, systemDriver, item.Key);
                if (ret == null)
                {
                    // Second log line naming the device key, so the failure can be traced to a
                    // specific device.
                    _log.Error(PciDiagnostic.CollectErrorMessage).Debug("GetPciSubSystemInfo: Fail to get this pci device info for " + item.Key + ", skip to next.");
                    continue;
                }
                pciInfo.Add(ret);
            }

            return pciInfo;
        }

        /// <summary>
        /// Builds one PciInfoEx from the device stored under deviceId, or returns null after
        /// logging and dropping that entry from pciDevices. Any exception raised by the field copy
        /// or by SetPciDevicInfo ends up here.
        /// </summary>
        private PciInfoEx? CreatePciDeviceInfo(Dictionary<string, DeviceEnumeration.DeviceInformation> pciDevices, Dictionary<string, string> systemDriver, string deviceId)
        {
            try
            {
                // The indexer throws KeyNotFoundException for an unknown key, which the catch
                // below turns into a null result.
                var device = pciDevices[deviceId];

                // DateTime.SpecifyKind only relabels DriverDate as UTC without shifting it.
                // Google.Protobuf's Timestamp.FromDateTime rejects values whose Kind is not UTC.
                var pciDevInfo = new PciDevInfo
                {
                    Name = device.Name,
                    DeviceInstanceID = device.DeviceId,
                    Location = device.Location,
                    Description = device.Description,
                    Manufacturer = device.Manufacturer,
                    PDO = device.PDO,
                    DriverVersion = device.DriverVersion,
                    DriverDateTimeStamp = Timestamp.FromDateTime(DateTime.SpecifyKind(device.DriverDate, DateTimeKind.Utc)),
                    DriverProvider = device.DriverProvider
                };
                // A device with no service, or whose service is not in the driver list, gets a null
                // DriverName.
                pciDevInfo.DriverName = string.IsNullOrEmpty(device.Service) ? null : systemDriver.GetValueOrDefault(device.Service);
                // HardwareId is appended to, not replaced, so the device's ids are added after
                // anything already in it.
                pciDevInfo.HardwareId.AddRange(device.HardwareIds);

                // Must run after the basic fields are set; it fills classification, vendor and
                // device ids, interface, link details and capabilities.
                SetPciDevicInfo(pciDevInfo, device);

                // CollectionTime is taken per device, so devices in one run carry slightly
                // different times.
                return new PciInfoEx
                {
                    ItemId = "Pci_" + deviceId,
                    CollectionTime = DateTimeOffset.UtcNow,
                    Info = pciDevInfo
                };
            }
            catch (Exception e)
            {
                // The error is logged here with the exception; the caller adds its own line naming
                // the device.
                _log.Error(PciDiagnostic.CollectErrorMessage).Debug(e, "CreatePciDeviceInfo: An exception occurred while creating a child node in PciInfoEx");
                // Remove the error entry for correct number of pci device
                pciDevices.Remove(deviceId);
            }
            // Reached only through the catch; a successful build returns inside the try.
            return null;
        }

        /// <summary>
        /// Within the compatible id, either in Win10 or Win11, if the pci device is supported
        /// by PCIe x16 then it will have the DT_* type compatible id.
        /// </summary>
        /// <param name="compatibleIds"></param>
        /// <returns></returns>
        private static bool CheckIfPciExpress(string[] compatibleIds)
        {
            // A null array throws here, and CreatePciDeviceInfo turns that into a skipped device.
            foreach (var id in compatibleIds)
            {
                // string.Contains is ordinal and case-sensitive, so only uppercase "DT_" anywhere
                // in an id counts; the first match returns true.
                if (id.Contains("DT_"))
                {
                    return true;
                }
            }
            return false;
        }

        private void SetPciDevicInfo(PciDevInfo pciDevInfo, DeviceEnumeration.DeviceInformation device)
        {
            // Type codes outside 0–14 leave TypeDescription null instead of throwing.
            pciDevInfo.TypeDescription = _pciDeviceType.ContainsKey(device.PciType) ? _pciDeviceType[device.PciType] : null;
            // Formats the three class bytes as two-digit uppercase hex joined by colons, e.g. base
            // 0x01, subclass 0x08 and prog-if 0x02 give "01:08:02".
            pciDevInfo.Classification = $"{device.PciBaseClass:X2}:{device.PciSubClass:X2}:{device.PciProgIf:X2}";
            // If no "VEN_" value is found, the vendor falls back to a "VID_" value; if neither is
            // present it stays null.
            pciDevInfo.PciVendorId = ExtractInfoTillDelimeter(device.DeviceId, "VEN_", "&") ?? ExtractInfoTillDelimeter(device.DeviceId, "VID_", "&");
            pciDevInfo.PciDeviceId = ExtractInfoTillDelimeter(device.DeviceId, "DEV_", "&");
            // The revision runs up to a backslash, not an ampersand. A "REV_" value at the very
            // end of the id with nothing after it therefore gives null.
            pciDevInfo.PciRevision = ExtractInfoTillDelimeter(device.DeviceId, "REV_", "\\");
            // Holds the whole SUBSYS value only briefly; the next two lines split it.
            pciDevInfo.PciSubsystemId = ExtractInfoTillDelimeter(device.DeviceId, "SUBSYS_", "&");
            // The order matters: the vendor part must be read before the next line shortens the
            // field. For "SUBSYS_1234ABCD", SubsystemVendorId becomes "ABCD" and SubsystemId
            // "1234". A value shorter than eight characters makes Substring throw, and the device
            // is then skipped.
            pciDevInfo.PciSubsystemVendorId = pciDevInfo.PciSubsystemId?.Substring(4, 4);
            pciDevInfo.PciSubsystemId = pciDevInfo.PciSubsystemId?.Substring(0, 4);
            pciDevInfo.Capability.Add("PCI");
            // Link width, link speed and slot power are set only for devices judged PCI Express;
            // plain PCI devices leave them unset.
            if (CheckIfPciExpress(device.CompatibleIds))
            {
                pciDevInfo.Capability.Add("PCI Express");
                // A current width of 0 gives the bare "PCI Express" interface and no
                // CurrentLinkWidth. For example, width 4 gives "PCI Express x4" and "x4".
                if (device.PciCurrentLinkWidth > 0)
                {
                    pciDevInfo.Interface = $"PCI Express x{device.PciCurrentLinkWidth}";
                    pciDevInfo.CurrentLinkWidth = $"x{device.PciCurrentLinkWidth}";
                }
                else
                {
                    pciDevInfo.Interface = "PCI Express";
                }
                // A max width of 0 leaves both MaxLinkWidth and SlotPowerLimit unset.
                if (device.PciMaxLinkWidth > 0)
                {
                    pciDevInfo.MaxLinkWidth = $"x{device.PciMaxLinkWidth}";
                    // Power follows the max width: x1 gives 10W, x2 and x4 give 25W, x8 and x16
                    // give 75W. Any other width, such as 12 or 32, sets MaxLinkWidth but no power
                    // limit.
                    switch (device.PciMaxLinkWidth)
                    {
                        case 1:
                            pciDevInfo.SlotPowerLimit = "10W";
                            break;
                        case 2:
                        case 4:
                            pciDevInfo.SlotPowerLimit = "25W";
                            break;
                        case 8:
                        case 16:
                            pciDevInfo.SlotPowerLimit = "75W";
                            break;
                        default:
                            break;
                    }
                }
                // Current and max speeds are looked up separately, so either can be null on its
                // own when its code is outside 1–5.
                pciDevInfo.CurrentLinkSpeed = _linkSpeed.ContainsKey(device.PciCurrentLinkSpeed) ? _linkSpeed[device.PciCurrentLinkSpeed] : null;
                pciDevInfo.MaxLinkSpeed = _linkSpeed.ContainsKey(device.PciMaxLinkSpeed) ? _linkSpeed[device.PciMaxLinkSpeed] : null;
            }
            else
            {
                // PCI
                pciDevInfo.Interface = "PCI";
            }

            // The key grows one byte at a time, each as two uppercase hex digits to match the
            // table keys. Each level is looked up whether or not the level above matched.
            var key = device.PciBaseClass.ToString("X2");
            if (_pciBaseClassType.ContainsKey(key))
            {
                pciDevInfo.Capability.Add(_pciBaseClassType[key]);
            }

            // E.g. base 0x01 then subclass 0x08 extend "01" to "0108".
            key += device.PciSubClass.ToString("X2");
            if (_pciSubClassType.ContainsKey(key))
            {
                pciDevInfo.Capability.Add(_pciSubClassType[key]);
            }

            // Then prog-if 0x02 extends the key to "010802", which names NVM Express.
            key += device.PciProgIf.ToString("X2");
            if (_pciProgInterfaceType.ContainsKey(key))
            {
                pciDevInfo.Capability.Add(_pciProgInterfaceType[key]);
            }

            // DeviceType is the last capability added, which is the most specific name found. For
            // classes 01/08/02 that is "NVM Express". With no table match it falls back to "PCI
            // Express" or "PCI".
            pciDevInfo.DeviceType = pciDevInfo.Capability.Any() ? pciDevInfo.Capability.Last() : null;
        }


        /// <summary>
        /// Returns the text between infoName and the next delimiter after it, or null. Tracing
        /// "PCI\VEN_8086&amp;DEV_1234" with "VEN_" and "&amp;": index is 4, end is 8, "&amp;" is at
        /// 12, so the result is "8086". index &gt; 0 rejects both a missing name (-1) and a name at
        /// position 0, and remainder &gt; end rejects an empty value or a missing delimiter.
        /// </summary>
        private static string ExtractInfoTillDelimeter(string inputId, string infoName, string delimiter)
        {
            // Only the first occurrence of infoName is used.
            var index = inputId.IndexOf(infoName);
            var end = index + infoName.Length;
            var remainder = inputId.IndexOf(delimiter, end);
            // When infoName is missing, end is computed from -1 and the delimiter search still
            // runs, but index > 0 then forces null.
            return index > 0 && remainder > end ? inputId[end..remainder] : null;
        }

        /// <summary>
        /// Collects Name, setup class and child device ids for every present device of every class,
        /// keyed by the id returned for the instance-id property. An empty class GUID combined with
        /// DIGCF_ALLCLASSES selects all classes.
        /// </summary>
        private static void GetAllDevicesInfo(Dictionary<string, NonPciDeviceInformation> allDevices)
        {
            Guid classGuid = Guid.Empty;
            int invalidHandleValue = -1;
            // DIGCF_PRESENT limits the list to devices currently present.
            nint deviceInfoTable = PInvoke.Setupapi.SetupDiGetClassDevs(ref classGuid, null, nint.Zero, (uint)(PInvoke.Setupapi.GetClassFlags.DIGCF_PRESENT | PInvoke.Setupapi.GetClassFlags.DIGCF_ALLCLASSES));
            // The returned handle is compared with -1 in both widths. The list is walked, and
            // later destroyed, only when it is not -1.
            if (deviceInfoTable.ToInt64() != invalidHandleValue || deviceInfoTable.ToInt32() != invalidHandleValue)
            {
                // SetupAPI requires Size to hold the structure's size before SetupDiEnumDeviceInfo
                // can fill it.
                var deviceInfoData = new PInvoke.Setupapi.SpDevInfoData
                {
                    Size = (uint)Marshal.SizeOf<PInvoke.Setupapi.SpDevInfoData>()
                };
                //For each device interface 
                for (var i = 0; PInvoke.Setupapi.SetupDiEnumDeviceInfo(deviceInfoTable, (uint)i, ref deviceInfoData); i++)
                {
                    // The loop runs from index 0 until SetupDiEnumDeviceInfo returns false;
                    // deviceInfoData is reused for each index.
                    var deviceId = DeviceEnumeration.GetDeviceProperty<string>(deviceInfoTable, deviceInfoData, DeviceEnumeration.DevPropKeyDeviceInstanceId);

                    // Devices with an empty id are skipped. The first device seen for an id is
                    // kept and later duplicates are ignored, so Add cannot throw.
                    if (!string.IsNullOrEmpty(deviceId) && !allDevices.ContainsKey(deviceId))
                    {
                        var deviceInformation = new NonPciDeviceInformation
                        {
                            Name = DeviceEnumeration.GetDeviceProperty<string>(deviceInfoTable, deviceInfoData, DeviceEnumeration.DevPropKeyName),
                            Class = DeviceEnumeration.GetDeviceProperty<string>(deviceInfoTable, deviceInfoData, DeviceEnumeration.DevPropKeyDeviceClass)
                        };
                        // The children value is split on NUL characters with empty entries
                        // dropped, so separators and terminators leave no blank ids. Children
                        // stays null when the value is empty.
                        var children = DeviceEnumeration.GetDeviceProperty<string>(deviceInfoTable, deviceInfoData, DeviceEnumeration.DevPropKeyDeviceChildren);
                        if (!string.IsNullOrEmpty(children))
                        {
                            deviceInformation.Children = children.Split(new char[] { '\0' },
                                StringSplitOptions.RemoveEmptyEntries);
                        }
                        allDevices.Add(deviceId, deviceInformation);
                    }
                }
                // Releases the device info list; this is reached only after the handle check
                // succeeded.
                PInvoke.Setupapi.SetupDiDestroyDeviceInfoList(deviceInfoTable);
            }
        }

        /// <summary>
        /// Fills systemDrivers with each Win32_SystemDriver Name mapped to its PathName.
        /// CreatePciDeviceInfo matches a device's Service against these names.
        /// </summary>
        private void GetAllSystemDrivers(Dictionary<string, string> systemDrivers)
        {
            using WmiHelper? driverWmi = new WmiHelper("ROOT\\CIMV2", "Win32_SystemDriver");
            // A null Collection from the helper makes wmiList null. The using declaration disposes
            // the helper when the method returns.
            List<ManagementObject>? wmiList = driverWmi.Collection?.OfType<ManagementObject>().ToList();

            // On failure the dictionary is left empty, so every device then gets a null DriverName
            // in CreatePciDeviceInfo.
            if (wmiList == null)
            {
                _log.Error(PciDiagnostic.CollectErrorMessage).Debug("Unknown error during SystemDriver WMI query");
                return;
            }

            // Dictionary.Add throws when two drivers share a name under the case-insensitive
            // comparer. That exception propagates through GetPciSubSystemInfo and empties
            // CollectData's whole result.
            foreach (ManagementObject? driver in wmiList)
            {
                systemDrivers.Add(driver.GetValueOrDefault<string>("Name"), driver.GetValueOrDefault<string>("PathName"));
            }
        }
        #endregion

        #region private classes
        /// <summary>
        /// Additional information for devices that are not of a PCI type
        /// but are children of a PCI device.
        /// </summary>
        public class NonPciDeviceInformation
        {
            /// <summary>
            /// Friendly name read from the device's name property; may be null if that property is
            /// absent.
            /// </summary>
            public string Name;
            /// <summary>
            /// Instance ids of child devices; null when the device reported none.
            /// </summary>
            public string[]? Children;
            /// <summary>
            /// Setup class name of the device; may be null.
            /// </summary>
            public string? Class;
        }
        #endregion
    }
}
