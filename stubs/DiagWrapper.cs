// Stand-in for the native PCIe diagnostic library: the test reads each device's configuration
// space from Linux sysfs and checks that it answers with the ids that the kernel reports for it.
using System.Buffers.Binary;
using Stubs;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.DiagnosticResults;

namespace PcieDiag
{
    /// <summary>
    /// Runs the PCIe test on the devices of one PCI bus.
    /// </summary>
    public class DiagWrapper
    {
        #region Fields
        private readonly List<(int, string, DiagStatus, int, string)> _results = new();
        private volatile bool _cancel;
        #endregion

        #region Error codes
        private const int NoError = 0;
        private const int DeviceError = 1;
        private const int UnknownTest = 2;
        private const int Cancelled = 3;
        #endregion

        /// <summary>
        /// A readable summary of the last run, one line per result.
        /// </summary>
        public string TestResults { get; private set; } = string.Empty;

        /// <summary>
        /// One line "PCIE,PCIE:bus,PCI bus bus" per PCI bus that has devices.
        /// </summary>
        public string GetConfiguration()
        {
            return string.Join("\n", Buses().Select(bus => $"PCIE,PCIE:{bus},PCI bus {bus}"));
        }

        public void SetCancelFlag(bool flag)
        {
            _cancel = flag;
        }

        /// <summary>
        /// The results of the last run: test case, item, status, error code and text.
        /// </summary>
        public List<(int, string, DiagStatus, int, string)> GetResultList()
        {
            return new(_results);
        }

        /// <summary>
        /// Tests each device of the item's bus in address order, reporting the percentage done
        /// after each one and stopping when the cancel flag is set; true when every device passed.
        /// Each run starts by clearing the flag, so a run after a cancelled one runs normally.
        /// </summary>
        public bool RunTest(int testCase, string itemId, RunTestCallback callback)
        {
            _results.Clear();
            _cancel = false;
            var devices = Sysfs.Entries(Sysfs.PciDevices).Where(path => $"PCIE:{Sysfs.Location(path).Bus}" == itemId).ToList();
            if (!Enum.IsDefined((PciDiagnosticType)testCase) || devices.Count == 0)
            {
                _results.Add((testCase, itemId, DiagStatus.Fail, UnknownTest, $"Unknown test case {testCase} or item {itemId}"));
            }
            else
            {
                for (var index = 0; index < devices.Count; index++)
                {
                    var address = Path.GetFileName(devices[index]);
                    if (_cancel)
                    {
                        _results.Add((testCase, itemId, DiagStatus.Cancelled, Cancelled, $"{address}: cancelled"));
                        break;
                    }
                    var (passed, text) = TestDevice(devices[index]);
                    _results.Add((testCase, itemId, passed ? DiagStatus.Pass : DiagStatus.Fail, passed ? NoError : DeviceError, $"{address}: {text}"));
                    callback((index + 1) * 100 / devices.Count);
                }
            }
            TestResults = string.Join("\n", _results.Select(result => result.Item5));
            return _results.All(result => result.Item3 == DiagStatus.Pass);
        }

        private static IEnumerable<int> Buses()
        {
            return Sysfs.Entries(Sysfs.PciDevices).Select(path => Sysfs.Location(path).Bus).Distinct();
        }

        /// <summary>
        /// A device passes when the first four bytes of its configuration space hold its vendor
        /// and device ids.
        /// </summary>
        private static (bool, string) TestDevice(string device)
        {
            try
            {
                var expected = Sysfs.ReadHex(device, "device") << 16 | Sysfs.ReadHex(device, "vendor");
                var header = new byte[4];
                using (var config = File.OpenRead(Path.Combine(device, "config")))
                {
                    config.ReadExactly(header);
                }
                var found = BinaryPrimitives.ReadUInt32LittleEndian(header);
                return found == expected
                    ? (true, "passed")
                    : (false, $"configuration space holds {found & 0xFFFF:X4}:{found >> 16:X4}, expected {expected & 0xFFFF:X4}:{expected >> 16:X4}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
            {
                return (false, e.Message);
            }
        }
    }
}
