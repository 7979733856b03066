// Stand-in for the host SDK's data types: progress updates, result types, the common telemetry
// record, the PCI result and argument types, the PCI device record and their extensions.
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;

namespace Torritix.TechHub.Common
{
    /// <summary>
    /// The outcome of a diagnostic step.
    /// </summary>
    public enum ResultType
    {
        Unknown,
        Pass,
        Fail,
        Cancelled,
        NoDevice,
        BoardError
    }

    /// <summary>
    /// One progress report of a diagnostic run, as the host shows it.
    /// </summary>
    public class ProgressUpdate
    {
        #region Properties
        public int OverallProgress { get; set; }
        public int Progress { get; set; }
        public Timestamp StartTime { get; set; } = new();
        public Duration? Duration { get; set; }
        public string TestName { get; set; } = string.Empty;
        public string TestKey { get; set; } = string.Empty;
        public string ErrorCodeDescription { get; set; } = string.Empty;
        public ResultType Result { get; set; }
        public string ResultKey { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string StatusCode { get; set; } = string.Empty;
        public string REKey { get; set; } = string.Empty;
        public bool IsDiagnosticCompleted { get; set; }
        #endregion

        /// <summary>
        /// Gives a copy that later changes to this update don't reach.
        /// </summary>
        public ProgressUpdate Clone()
        {
            var copy = (ProgressUpdate)MemberwiseClone();
            copy.StartTime = StartTime.Clone();
            copy.Duration = Duration?.Clone();
            return copy;
        }
    }

    /// <summary>
    /// One telemetry record in the host's common format.
    /// </summary>
    public class CommodityDataCommonFormat
    {
        #region Properties
        public Guid DatatypeGuid { get; init; }
        public string ItemId { get; init; } = string.Empty;
        public object? Data { get; init; }
        public DateTimeOffset CollectionTime { get; init; }

        /// <summary>
        /// The last argument of GetCommonType, kept as given.
        /// </summary>
        public bool Flag { get; init; }

        public List<string> Capability { get; set; } = new();
        #endregion

        /// <summary>
        /// Wraps one device record, stamped with the datatype and the time of collection.
        /// </summary>
        public static CommodityDataCommonFormat GetCommonType(DatatypeMetadata metadata, object data, string itemId, bool flag)
        {
            return new CommodityDataCommonFormat
            {
                DatatypeGuid = metadata.DatatypeGuid,
                ItemId = itemId,
                Data = data,
                CollectionTime = DateTimeOffset.UtcNow,
                Flag = flag
            };
        }
    }
}

namespace Torritix.TechHub.DiagnosticResults
{
    /// <summary>
    /// The test cases of the native PCIe diagnostic.
    /// </summary>
    public enum PciDiagnosticType
    {
        Functional
    }

    /// <summary>
    /// What the host passes to the PCI diagnostic.
    /// </summary>
    public class PciDiagnosticArguments
    {
        public PciDiagnosticType DiagnosticType { get; set; }
    }

    /// <summary>
    /// The overall outcome of one diagnostic run.
    /// </summary>
    public class DiagnosticResult
    {
        public int Iteration { get; set; }
        public int TotalIterations { get; set; }
        public bool Result { get; set; }
        public string ResultString { get; set; } = string.Empty;
    }

    /// <summary>
    /// The result of the PCI diagnostic for one item.
    /// </summary>
    public class PciDiagnosticResult
    {
        private static readonly DatatypeMetadata _metadata = new(new Guid("a3e1b7d2-4c59-4f08-8b6e-2d9c0f51e7a3"));

        public DatatypeMetadata Metadata => _metadata;
        public PciDiagnosticType DiagnosticType { get; set; }
        public DiagnosticResult OverallResult { get; set; } = new();
    }

    /// <summary>
    /// A result with the item it belongs to and the time it was made.
    /// </summary>
    public class DiagnosticsDatatypeItem<T>
    {
        public DiagnosticsDatatypeItem(T result, string itemId, DateTimeOffset time)
        {
            Result = result;
            ItemId = itemId;
            Time = time;
        }

        public T Result { get; }
        public string ItemId { get; }
        public DateTimeOffset Time { get; }
    }
}

namespace Torritix.TechHub.TelemetryData
{
    /// <summary>
    /// The telemetry record of one PCI device.
    /// </summary>
    public class PciDevInfo
    {
        #region Properties
        public string? Name { get; set; }
        public string? DeviceInstanceID { get; set; }
        public string? Location { get; set; }
        public string? Description { get; set; }
        public string? Manufacturer { get; set; }
        public string? PDO { get; set; }
        public string? DriverVersion { get; set; }
        public Timestamp? DriverDateTimeStamp { get; set; }
        public string? DriverProvider { get; set; }
        public string? DriverName { get; set; }
        public List<string> HardwareId { get; } = new();
        public string? TypeDescription { get; set; }
        public string? Classification { get; set; }
        public string? PciVendorId { get; set; }
        public string? PciDeviceId { get; set; }
        public string? PciRevision { get; set; }
        public string? PciSubsystemId { get; set; }
        public string? PciSubsystemVendorId { get; set; }
        public List<string> Capability { get; } = new();
        public string? Interface { get; set; }
        public string? CurrentLinkWidth { get; set; }
        public string? MaxLinkWidth { get; set; }
        public string? SlotPowerLimit { get; set; }
        public string? CurrentLinkSpeed { get; set; }
        public string? MaxLinkSpeed { get; set; }
        public string? DeviceType { get; set; }
        #endregion
    }
}

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    /// <summary>
    /// Reads the datatype of a result and the test case of the PCI arguments.
    /// </summary>
    public static class DiagnosticExtensions
    {
        public static Guid GetDatatypeGuid(this DatatypeMetadata metadata) => metadata.DatatypeGuid;

        public static PciDiagnosticType GetDiagnosticType(this PciDiagnosticArguments arguments) => arguments.DiagnosticType;
    }
}
