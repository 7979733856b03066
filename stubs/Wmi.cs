// Stand-in for WMI: System.Management throws PlatformNotSupportedException on Linux, so the
// Win32_SystemDriver query that the retriever makes is answered from the PCI drivers in sysfs.
using Stubs;

namespace System.Management
{
    /// <summary>
    /// One WMI object: a bag of named properties.
    /// </summary>
    public class ManagementObject
    {
        private readonly Dictionary<string, object?> _properties = new();

        /// <summary>
        /// The named property, or null when the object has none of that name.
        /// </summary>
        public object? this[string propertyName]
        {
            get => _properties.GetValueOrDefault(propertyName);
            set => _properties[propertyName] = value;
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    using System.Management;

    /// <summary>
    /// Runs a WMI query for every instance of one class.
    /// </summary>
    public sealed class WmiHelper : IDisposable
    {
        /// <summary>
        /// ROOT\CIMV2's Win32_SystemDriver is answered with one object per PCI driver, with its
        /// Name and PathName; any other class can't be answered and leaves Collection null.
        /// </summary>
        public WmiHelper(string wmiNamespace, string className)
        {
            if (wmiNamespace.Equals("ROOT\\CIMV2", StringComparison.OrdinalIgnoreCase) &&
                className.Equals("Win32_SystemDriver", StringComparison.OrdinalIgnoreCase))
            {
                Collection = Sysfs.Entries(Sysfs.PciDrivers)
                    .Select(path => new ManagementObject { ["Name"] = Path.GetFileName(path), ["PathName"] = path })
                    .ToList();
            }
        }

        /// <summary>
        /// The objects the query found, or null when it failed.
        /// </summary>
        public List<ManagementObject>? Collection { get; }

        public void Dispose()
        {
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    using System.Management;

    /// <summary>
    /// Reads WMI object properties.
    /// </summary>
    public static class ManagementObjectExtensions
    {
        /// <summary>
        /// The named property as a T, or T's default when it is missing or of another type.
        /// </summary>
        public static T? GetValueOrDefault<T>(this ManagementObject managementObject, string propertyName)
        {
            return managementObject[propertyName] is T value ? value : default;
        }
    }
}
