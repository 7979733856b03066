// Stand-in for the diagnostics host's plugin contract: the attributes it looks for, the agent it
// hands to a plugin, and the ids it knows the PCI diagnostic and its datatype by.

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Marks the class that the host loads as a plugin, with its id, name, version and description.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public string? Version { get; set; }

        public string? Description { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The host's agent, handed to each plugin's constructor.
    /// </summary>
    public interface IAgent
    {
    }
}

namespace Torritix.TechHub.Metadata
{
    /// <summary>
    /// Marks the plugin method that the host runs as the diagnostic.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public sealed class DiagnosticMethodAttribute : Attribute
    {
    }

    /// <summary>
    /// The id the host knows the PCI diagnostic by.
    /// </summary>
    public static class PciDeviceDiagnosticInfo
    {
        public static readonly Guid Guid = new("5d0f3c8e-6a41-4b7c-9e52-1f0a7d3b2c64");
    }

    /// <summary>
    /// Describes a result datatype; its Guid is read through GetDatatypeGuid().
    /// </summary>
    public sealed class DatatypeMetadata
    {
        internal DatatypeMetadata(Guid datatypeGuid)
        {
            DatatypeGuid = datatypeGuid;
        }

        internal Guid DatatypeGuid { get; }
    }
}
