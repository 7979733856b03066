// Does the diagnostics host's part, which is not to be had here: finds the plugin, lists its
// items, collects its telemetry and runs its diagnostic, printing what each step gives.
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins;

namespace Example
{
    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            var pluginType = typeof(PciDiagnostic).Assembly.GetTypes()
                .Single(type => type.GetCustomAttribute<PluginAttribute>() != null);
            var plugin = pluginType.GetCustomAttribute<PluginAttribute>()!;
            Console.WriteLine($"Plugin {plugin.Id}: {plugin.Name} {plugin.Version}, {plugin.Description}");

            var instance = (BaseDiagnosticPlugin)Activator.CreateInstance(pluginType, new ExampleAgent())!;
            var itemIds = instance.GetItemIds(PciDeviceDiagnosticInfo.Guid);
            Console.WriteLine($"Item ids: {string.Join(", ", itemIds)}");

            var json = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            foreach (var record in instance.CollectData(CancellationToken.None) ?? new())
            {
                Console.WriteLine($"Telemetry {record.ItemId} [{string.Join(", ", record.Capability)}]");
                Console.WriteLine(JsonSerializer.Serialize(record.Data, json));
            }

            var method = pluginType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(candidate => candidate.GetCustomAttribute<DiagnosticMethodAttribute>() != null);
            var run = (Task<List<DiagnosticsDatatypeItem<PciDiagnosticResult>>>)method.Invoke(instance,
                [args.Length > 0 ? args.ToList() : itemIds, new PciDiagnosticArguments(), new ConsoleProgress(), CancellationToken.None])!;
            foreach (var result in await run)
            {
                Console.WriteLine($"Result {result.ItemId}: {result.Result.OverallResult.ResultString} ({result.Result.OverallResult.Result})");
            }
        }

        /// <summary>
        /// The host's agent; the plugin calls none of its members.
        /// </summary>
        private sealed class ExampleAgent : IAgent
        {
        }

        /// <summary>
        /// Prints each progress update as it comes.
        /// </summary>
        private sealed class ConsoleProgress : IProgress<ProgressUpdate>
        {
            public void Report(ProgressUpdate value)
            {
                var description = string.IsNullOrEmpty(value.ErrorCodeDescription) ? string.Empty : $": {value.ErrorCodeDescription}";
                Console.WriteLine($"Progress {value.DeviceId}: overall {value.OverallProgress}%, step {value.Progress}%, {value.ResultKey}{description}");
            }
        }
    }
}
