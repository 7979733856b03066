/*
 * Adapts the PcieDiag DiagWrapper to the diagnostic helper base type by forwarding runs,
 * cancellation, result text and result lists to one wrapper instance created in the constructor.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using Torritix.Common.DiagWrapper.Helper;
using PcieDiag;
using Torritix.TechHub.Common.Utilities.Helpers;

namespace Torritix.TechHub.Plugins
{
    internal class PciDiagWrapperHelper : EmptyDiagWrapperHelper
    {
        private readonly DiagWrapper _wrapper;

        public PciDiagWrapperHelper()
        {
            _wrapper = new DiagWrapper();
        }
        public override string GetResultsString()
        {
            return _wrapper.TestResults;
        }
        public override List<string> GetValidItemIds()
        {
            // The first .* is greedy, so on each line of the configuration text that has at least
            // two commas, group 1 captures the second-to-last comma-separated field: "a,b,c,d"
            // yields "c", and lines with fewer commas produce no id.
            Regex extractor = new(@".*,(.*),.*");
            return extractor.Matches(_wrapper.GetConfiguration()).Select(m => m.Groups[1]?.Value).ToList();
        }

        public override bool Run(int testCase, string itemId, RunTestCallback runTestCallback)
        {
            return _wrapper.RunTest(testCase, itemId, runTestCallback);
        }

        public override List<DiagResultInfo> GetResultList()
        {
            return _wrapper.GetResultList().Select(info =>
            {
                // Copies the five tuple fields by position into a DiagResultInfo.
                return new DiagResultInfo(info.Item1, info.Item2, info.Item3, info.Item4, info.Item5);
            }).ToList();

        }
        public override void SetCancelFlag(bool flag)
        {
            _wrapper.SetCancelFlag(flag);
        }
    }
}
