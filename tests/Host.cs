/*
 * Does the host's part through reflection. It picks the plugin type by its PluginAttribute,
 * constructs it with a private IAgent, and invokes the method marked with
 * DiagnosticMethodAttribute. ProgressRecorder runs its Report on the caller's thread, so the tests
 * can read the updates in report order.
 */
using System.Reflection;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;

namespace Torritix.TechHub.Plugins.Tests
{
    /// <summary>
    /// Does the host's part: finds the plugin and its diagnostic method by their attributes.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Single throws unless exactly one type in the plugin's assembly carries the attribute.
        /// </summary>
        public static Type PluginType => typeof(PciDiagnostic).Assembly.GetTypes()
            .Single(type => type.GetCustomAttribute<PluginAttribute>() != null);

        public static BaseDiagnosticPlugin CreatePlugin()
        {
            // The agent is the only constructor argument, so the plugin needs a constructor that
            // accepts an IAgent.
            return (BaseDiagnosticPlugin)Activator.CreateInstance(PluginType, new Agent())!;
        }

        public static Task<List<DiagnosticsDatatypeItem<PciDiagnosticResult>>> RunDiagnostic(BaseDiagnosticPlugin plugin,
            List<string> itemIds, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            // NonPublic is included so a non-public diagnostic method is still found. Single
            // throws unless exactly one method carries the attribute.
            var method = PluginType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(candidate => candidate.GetCustomAttribute<DiagnosticMethodAttribute>() != null);
            // The argument order must match the method's parameters: item ids, arguments, progress
            // and token. An exception thrown synchronously by the method arrives wrapped in a
            // TargetInvocationException.
            return (Task<List<DiagnosticsDatatypeItem<PciDiagnosticResult>>>)method.Invoke(plugin,
                [itemIds, new PciDiagnosticArguments(), progress, cancellationToken])!;
        }

        private sealed class Agent : IAgent
        {
        }
    }

    /// <summary>
    /// Keeps every progress update, synchronously, and lets a test act on each.
    /// </summary>
    internal sealed class ProgressRecorder : IProgress<ProgressUpdate>
    {
        private readonly Action<ProgressUpdate>? _onReport;

        public ProgressRecorder(Action<ProgressUpdate>? onReport = null)
        {
            _onReport = onReport;
        }

        public List<ProgressUpdate> Updates { get; } = new();

        public void Report(ProgressUpdate value)
        {
            // The update is recorded before the callback runs, so a callback that cancels the run
            // leaves its own update in Updates.
            Updates.Add(value);
            _onReport?.Invoke(value);
        }
    }
}
