/*
 * Runs the diagnostic method through Host.RunDiagnostic against sysfs trees and checks the
 * returned items and the updates that ProgressRecorder keeps. By default SysfsTree writes each
 * device's own device and vendor ids into the first four bytes of its config file. The configIds
 * argument overrides those bytes to simulate a device that answers wrongly.
 */
using Torritix.TechHub.Common;

namespace Torritix.TechHub.Plugins.Tests
{
    [Collection(SysfsCollection.Name)]
    public class DiagnosticRunTests
    {
        [Fact]
        public async Task RunPassesWhenEveryDeviceOfTheBusAnswers()
        {
            // The bus 1 device answers with ids 0, yet the run is expected to pass. So only bus 0
            // devices count toward the item Pcie_0.
            using var tree = new SysfsTree()
                .Device("0000:00:00.0", 0x8086, 0x0d57, 0x060000)
                .Device("0000:00:02.0", 0x8086, 0x46a6, 0x030000)
                .Device("0000:01:00.0", 0x144d, 0xa808, 0x010802, configIds: 0);
            var progress = new ProgressRecorder();

            var results = await Host.RunDiagnostic(Host.CreatePlugin(), ["Pcie_0"], progress, CancellationToken.None);

            var item = Assert.Single(results);
            Assert.Equal(("Pcie_0", "Pass", true), (item.ItemId, item.Result.OverallResult.ResultString, item.Result.OverallResult.Result));
            // The updates are expected at 0, 50 and 100, followed by one more update at 100. That
            // last update carries the completion flag and the overall result.
            Assert.Equal([0, 50, 100, 100], progress.Updates.Select(update => update.Progress));
            var last = progress.Updates[^1];
            Assert.Equal((100, true, ResultType.Pass), (last.OverallProgress, last.IsDiagnosticCompleted, last.Result));
        }

        [Fact]
        public async Task DeviceThatAnswersWithOtherIdsFailsTheRun()
        {
            // All-ones config ids stand for a device that answers with the wrong ids. Only the
            // failing address is expected in the error text.
            using var tree = new SysfsTree()
                .Device("0000:00:00.0", 0x8086, 0x0d57, 0x060000)
                .Device("0000:00:02.0", 0x8086, 0x46a6, 0x030000, configIds: 0xffffffff);
            var progress = new ProgressRecorder();

            var results = await Host.RunDiagnostic(Host.CreatePlugin(), ["Pcie_0"], progress, CancellationToken.None);

            Assert.Equal(("Fail", false), (results[0].Result.OverallResult.ResultString, results[0].Result.OverallResult.Result));
            var last = progress.Updates[^1];
            Assert.Equal(ResultType.Fail, last.Result);
            Assert.Contains("0000:00:02.0", last.ErrorCodeDescription);
            Assert.DoesNotContain("0000:00:00.0", last.ErrorCodeDescription);
        }

        [Fact]
        public async Task ItemThatIsNotPresentGetsOnlyANoDeviceUpdate()
        {
            using var tree = new SysfsTree().Device("0000:00:00.0", 0x8086, 0x0d57, 0x060000);
            var progress = new ProgressRecorder();

            // Pcie_1 has no device on bus 1. It is expected to be missing from the results and to
            // get only a NoDevice update.
            var results = await Host.RunDiagnostic(Host.CreatePlugin(), ["Pcie_0", "Pcie_1"], progress, CancellationToken.None);

            Assert.Equal("Pcie_0", Assert.Single(results).ItemId);
            // Pcie_0 is the first of two items, so its overall progress is expected to stop at
            // half.
            Assert.Equal(50, progress.Updates.Last(update => update.DeviceId == "Pcie_0").OverallProgress);
            var noDevice = Assert.Single(progress.Updates, update => update.DeviceId == "Pcie_1");
            Assert.Equal((ResultType.NoDevice, 100, true), (noDevice.Result, noDevice.OverallProgress, noDevice.IsDiagnosticCompleted));
        }

        [Fact]
        public async Task CancelledRunIsCancelledAndTheNextRunPasses()
        {
            using var tree = new SysfsTree()
                .Device("0000:00:00.0", 0x8086, 0x0d57, 0x060000)
                .Device("0000:00:02.0", 0x8086, 0x46a6, 0x030000);
            var plugin = Host.CreatePlugin();
            using var cancellation = new CancellationTokenSource();
            // The run is cancelled from inside the first update past 0. That is the update at 50,
            // after which no further progress is expected.
            var progress = new ProgressRecorder(update =>
            {
                if (update.Progress > 0)
                {
                    cancellation.Cancel();
                }
            });

            var cancelled = await Host.RunDiagnostic(plugin, ["Pcie_0"], progress, cancellation.Token);
            // The second run reuses the same plugin and is expected to pass, so a cancelled run
            // must not leave state behind.
            var next = await Host.RunDiagnostic(plugin, ["Pcie_0"], new ProgressRecorder(), CancellationToken.None);

            Assert.Equal(("Cancelled", false), (cancelled[0].Result.OverallResult.ResultString, cancelled[0].Result.OverallResult.Result));
            Assert.Equal([0, 50, 50], progress.Updates.Select(update => update.Progress));
            Assert.Equal(("Pass", true), (next[0].Result.OverallResult.ResultString, next[0].Result.OverallResult.Result));
        }
    }
}
