/*
 * Plugin that runs the PCI bus functional diagnostic through a PcieDiag wrapper and hands
 * telemetry collection to a lazily built retriever. RunPciDiagAsync asks the base class for device
 * status, sends a no-device progress update for each inactive device and runs RunTestAsync for
 * each active one. RunTestAsync drives the wrapper on a worker thread and feeds its callbacks into
 * one ProgressUpdate. It then derives the overall result from that update's result key, and
 * exceptions become a BoardError result instead of escaping.
 */
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins;

[Plugin(
    Id,
    Name,
    Version = Version,
    Description = Description
)]
public class PciDiagnostic : BaseDiagnosticPlugin
{
    private const string Id = "{c2625abd-d24b-4322-9770-f58e4f024a95}";
    private const string Name = "Pci Diagnostics Plugin";
    private const string LogId = "PciDiag";
    private const string Version = "1.0.0.0";
    private const string Description = "Run the PCI diagnostic test";

    /// <summary>
    /// The only item id this plugin reports and accepts; GetItemIdMappedValue rejects any other.
    /// </summary>
    private const string PciId = "Pcie_0";

    /// <summary>
    /// Built on first Value access and then shared by every test run of this plugin instance, so
    /// the cancel flag and the results live on one wrapper.
    /// </summary>
    private readonly Lazy<IDiagWrapperHelper> _pciWrapper = new(() =>
    {
        return new PciDiagWrapperHelper();
    });

    private readonly Lazy<IPciDeviceRetriever> _retriever;

    internal const string CollectErrorMessage = "Failure executing the Pci Telemetry Data Collection.";
    internal const string ErrorMessage = "Failure during Pci diagnostics";

    public PciDiagnostic(IAgent agent) : base(LogId, PciDeviceDiagnosticInfo.Guid)
    {
        // Deferred so the retriever is built only when CollectData is first called, and it uses
        // the base-class log.
        _retriever = new(() =>
        {
            return new PciDeviceRetriever(_log);
        });
        _log.Verbose("Constructed PciDiagnostic");
    }

    private string GetItemIdMappedValue(string dtpItemId)
    {
        // Any id other than PciId throws; inside RunTestAsync this is caught and reported as a
        // BoardError result.
        if (!dtpItemId.Equals(PciId))
        {
            throw new InvalidOperationException($"Invalid DTP item id {dtpItemId}");
        }

        return "PCIE:0";
    }

    public override List<string> GetItemIds(Guid diagnosticId)
    {
        return new()
        {
            PciId
        };
    }

    public override List<CommodityDataCommonFormat>? CollectData(CancellationToken cancellationToken)
    {
        return _retriever.Value.CollectData(cancellationToken);
    }

    private string GetTestName()
    {
        return "PCI Bus - Functional Tests";
    }

    private string GetTestKey()
    {
        return "idiag.pci.test";
    }

    [DiagnosticMethod]
    private async Task<List<DiagnosticsDatatypeItem<PciDiagnosticResult>>> RunPciDiagAsync(List<string> itemIDs,
        PciDiagnosticArguments arguments, IProgress<ProgressUpdate>? progress, CancellationToken cancellationToken)
    {
        var datatypeGuid = new PciDiagnosticResult().Metadata.GetDatatypeGuid();

        var devices = GetDeviceStatus(datatypeGuid, itemIDs, progress, GetTestName(), GetTestKey());
        // An empty device list returns an empty result list without running any test.
        if (!devices.Any())
            return new();

        var results = new List<DiagnosticsDatatypeItem<PciDiagnosticResult>>();

        // One-based and also incremented for inactive devices, so progress percentages cover every
        // listed device; device 2 of 3 gives (int)(200.0 / 3) = 66.
        var deviceIndex = 1;
        var totalDeviceCount = devices.Count();
        foreach(var device in devices)
        {
            if(!device.isActive)
            {
                SendNoDeviceProgressUpdate(progress, GetTestName(), GetTestKey(), device.itemId, (int)(deviceIndex * 100.0 / totalDeviceCount));
            }
            else
            {
                // Devices run one after another, each awaited before the next starts, and each
                // result is stamped with the UTC time it finished.
                results.Add(new DiagnosticsDatatypeItem<PciDiagnosticResult>(
                    await RunTestAsync(arguments.GetDiagnosticType(), device.itemId, progress, deviceIndex, totalDeviceCount, cancellationToken),
                    device.itemId, DateTimeOffset.UtcNow));
            }
            deviceIndex++;
        }

        return results;
    }

    private async Task<PciDiagnosticResult> RunTestAsync(PciDiagnosticType diagnosticType, string itemId,
        IProgress<ProgressUpdate>? progress, int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
    {
        // Starts as a failed single-iteration result; only the evaluation after a run, or the one
        // in the catch, fills in its outcome.
        var result = new PciDiagnosticResult
        {
            DiagnosticType = diagnosticType,
            OverallResult = new DiagnosticResult
            {
                Iteration = 1,
                TotalIterations = 1,
                Result = false,
                ResultString = string.Empty
            }
        };

        // One mutable ProgressUpdate serves the whole run; callbacks change it in place, and each
        // report sends a Clone of it rather than the shared instance.
        var progressData = new ProgressUpdate
        {
            OverallProgress = 0,
            Progress = 0,
            StartTime = DateTimeOffset.UtcNow.ToTimestamp(),
            TestName = GetTestName(),
            TestKey = GetTestKey(),
            ErrorCodeDescription = string.Empty,
            Duration = null,
            Result = ResultType.Unknown,
            ResultKey = GetMappedResultKey(ResultType.Unknown),
            DeviceId = itemId,
            StatusCode = "D0701",
            REKey = "PCIE_D0701"
        };

        // The blocking wrapper call runs on a thread-pool thread; if the token is already
        // cancelled, Task.Run cancels the task without running the body.
        return await Task.Run(() =>
        {
            // Cancelling during the run sets the wrapper's cancel flag; the registration is
            // disposed when the body exits, so later cancellations do not reach the wrapper.
            using var _ = cancellationToken.Register(() =>
            {
                _pciWrapper.Value.SetCancelFlag(true);
            });

            float percentDone = 0;  // Percentage of the test that is done
            try
            {
                progress?.Report(progressData.Clone());
                _log.Debug($"{nameof(PciDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: {percentDone}% done");

                // The numeric value of the diagnostic type serves as the wrapper's test case, the
                // item id is mapped first, and each callback updates progressData before a
                // snapshot is reported.
                _pciWrapper.Value.Run((int)diagnosticType, GetItemIdMappedValue(itemId), cbd =>
                {
                    BaseDiagnostic.HandleDiagnosticProgressUpdate(cbd, progressData);
                    progress?.Report(progressData.Clone());
                });
                // Runs after Run returns and works on the same progressData; the ResultKey left
                // after this call is what the overall result is evaluated from.
                ProcessDiagnosticResult((int)diagnosticType, _pciWrapper, progressData, cancellationToken);

                //As we are not running the combo pcie test not using StatusCode
                progressData.StatusCode = "D0701";

                (result.OverallResult.ResultString, result.OverallResult.Result) = BaseDiagnostic.EvaluateOverallResult([progressData.ResultKey]);
            }
            catch (Exception e)
            {
                // Any failure, including an invalid item id or an exception from the wrapper, is
                // recorded as BoardError with the exception message rather than rethrown.
                progressData.Result = ResultType.BoardError;
                progressData.ResultKey = GetMappedResultKey(progressData.Result);
                progressData.ErrorCodeDescription = $"Pci Diagnostic Failed: {e.Message}";
                (result.OverallResult.ResultString, result.OverallResult.Result) = BaseDiagnostic.EvaluateOverallResult([progressData.ResultKey]);
                _log.Error(ErrorMessage).Debug(progressData.ErrorCodeDescription);
            }
            finally
            {
                // Overall progress is this device's share of all devices; device 1 of 3 gives
                // (int)(1.0 / 3 * 100) = 33.
                progressData.OverallProgress = (int)(deviceIndex * 1.0 / totalDeviceCount * 100);
                progressData.IsDiagnosticCompleted = true;

                // The last device is pinned to 100% whatever the arithmetic produced.
                if (deviceIndex == totalDeviceCount && progressData.OverallProgress != 100)
                {
                    progressData.OverallProgress = 100;
                }
                // The final snapshot, marked completed, is reported even after a failure.
                progress?.Report(progressData.Clone());
                _log.Info($"{nameof(PciDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");
            }
            return result;
        }, cancellationToken);
    }
}
