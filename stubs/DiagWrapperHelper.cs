// Stand-in for the host SDK's adapter to native diagnostic wrappers: the helper interface, its
// empty base, the progress callback and the per-item result record.
using Torritix.Common.DiagWrapper.Helper;

namespace Torritix.Common.DiagWrapper.Helper
{
    /// <summary>
    /// Called by a native wrapper with the percentage of the test that is done.
    /// </summary>
    public delegate void RunTestCallback(int percentDone);

    /// <summary>
    /// How one tested item ended.
    /// </summary>
    public enum DiagStatus
    {
        Pass,
        Fail,
        Cancelled
    }

    /// <summary>
    /// One result of a native test run, in the wrapper's order.
    /// </summary>
    public class DiagResultInfo
    {
        public DiagResultInfo(int testCase, string itemId, DiagStatus status, int errorCode, string text)
        {
            TestCase = testCase;
            ItemId = itemId;
            Status = status;
            ErrorCode = errorCode;
            Text = text;
        }

        public int TestCase { get; }
        public string ItemId { get; }
        public DiagStatus Status { get; }
        public int ErrorCode { get; }
        public string Text { get; }
    }

    /// <summary>
    /// A helper that does nothing; wrappers override what they support.
    /// </summary>
    public class EmptyDiagWrapperHelper : Torritix.TechHub.Common.Utilities.Helpers.IDiagWrapperHelper
    {
        public virtual string GetResultsString() => string.Empty;

        public virtual List<string> GetValidItemIds() => new();

        public virtual bool Run(int testCase, string itemId, RunTestCallback runTestCallback) => false;

        public virtual List<DiagResultInfo> GetResultList() => new();

        public virtual void SetCancelFlag(bool flag)
        {
        }
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    /// <summary>
    /// What a plugin asks of a native diagnostic wrapper.
    /// </summary>
    public interface IDiagWrapperHelper
    {
        string GetResultsString();
        List<string> GetValidItemIds();
        bool Run(int testCase, string itemId, RunTestCallback runTestCallback);
        List<DiagResultInfo> GetResultList();
        void SetCancelFlag(bool flag);
    }
}
