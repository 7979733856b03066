// Stand-in for the host SDK's diagnostic plugin base: item status, no-device updates, result keys,
// and the evaluation of a native wrapper's results into progress and an overall result.
using Google.Protobuf.WellKnownTypes;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    /// <summary>
    /// Base class of a diagnostic plugin, built with its log id and the id of its diagnostic.
    /// </summary>
    public abstract class BaseDiagnosticPlugin
    {
        #region Fields
        protected readonly IDtpLog _log;
        private readonly Guid _diagnosticId;
        #endregion

        #region Constructor
        protected BaseDiagnosticPlugin(string logId, Guid diagnosticId)
        {
            _log = new DtpLog(logId);
            _diagnosticId = diagnosticId;
        }
        #endregion

        #region Methods
        /// <summary>
        /// The items of the diagnostic that are present on this machine.
        /// </summary>
        public abstract List<string> GetItemIds(Guid diagnosticId);

        /// <summary>
        /// The telemetry records of the plugin's devices.
        /// </summary>
        public abstract List<CommodityDataCommonFormat>? CollectData(CancellationToken cancellationToken);

        /// <summary>
        /// One distinct key for each result type.
        /// </summary>
        public static string GetMappedResultKey(ResultType result)
        {
            return $"idiag.result.{result.ToString().ToLowerInvariant()}";
        }

        /// <summary>
        /// Gives each requested item with whether it is active: an item is active when the plugin
        /// lists it for its own diagnostic.
        /// </summary>
        protected List<(string itemId, bool isActive)> GetDeviceStatus(Guid datatypeGuid, List<string> itemIds,
            IProgress<ProgressUpdate>? progress, string testName, string testKey)
        {
            var present = GetItemIds(_diagnosticId);
            return itemIds.Select(itemId => (itemId, present.Contains(itemId))).ToList();
        }

        /// <summary>
        /// Reports one completed update that says the item is not present.
        /// </summary>
        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate>? progress, string testName, string testKey,
            string itemId, int overallProgress)
        {
            progress?.Report(new ProgressUpdate
            {
                OverallProgress = overallProgress,
                StartTime = DateTimeOffset.UtcNow.ToTimestamp(),
                TestName = testName,
                TestKey = testKey,
                DeviceId = itemId,
                Result = ResultType.NoDevice,
                ResultKey = GetMappedResultKey(ResultType.NoDevice),
                IsDiagnosticCompleted = true
            });
        }

        /// <summary>
        /// Sets the result of a finished run from the wrapper's results for the test case:
        /// Cancelled when the token or a result says so, Pass when every result passed, Fail
        /// otherwise, with the failing results' texts and first error code.
        /// </summary>
        protected void ProcessDiagnosticResult(int testCase, Lazy<IDiagWrapperHelper> wrapper, ProgressUpdate progressData,
            CancellationToken cancellationToken)
        {
            var results = wrapper.Value.GetResultList().Where(result => result.TestCase == testCase).ToList();
            var failed = results.Where(result => result.Status == DiagStatus.Fail).ToList();
            if (cancellationToken.IsCancellationRequested || results.Any(result => result.Status == DiagStatus.Cancelled))
            {
                progressData.Result = ResultType.Cancelled;
            }
            else if (results.Count > 0 && failed.Count == 0)
            {
                progressData.Result = ResultType.Pass;
            }
            else
            {
                progressData.Result = ResultType.Fail;
                progressData.ErrorCodeDescription = string.Join("; ", failed.Select(result => result.Text));
                progressData.StatusCode = failed.FirstOrDefault()?.ErrorCode.ToString() ?? progressData.StatusCode;
            }
            progressData.ResultKey = GetMappedResultKey(progressData.Result);
        }
        #endregion
    }

    /// <summary>
    /// Shared steps of a diagnostic run.
    /// </summary>
    public static class BaseDiagnostic
    {
        /// <summary>
        /// Copies the wrapper's percentage into the update and sets the time since it started.
        /// </summary>
        public static void HandleDiagnosticProgressUpdate(int percentDone, ProgressUpdate progressData)
        {
            progressData.Progress = percentDone;
            progressData.Duration = (DateTimeOffset.UtcNow - progressData.StartTime.ToDateTimeOffset()).ToDuration();
        }

        /// <summary>
        /// Passes only when every key is the Pass key; the string names the first other outcome.
        /// </summary>
        public static (string ResultString, bool Result) EvaluateOverallResult(IEnumerable<string> resultKeys)
        {
            var outcomes = resultKeys.Select(key => System.Enum.GetValues<ResultType>()
                .FirstOrDefault(type => BaseDiagnosticPlugin.GetMappedResultKey(type) == key)).ToList();
            var outcome = outcomes.Count == 0 ? ResultType.Unknown : outcomes.FirstOrDefault(type => type != ResultType.Pass, ResultType.Pass);
            return (outcome.ToString(), outcome == ResultType.Pass);
        }
    }
}
