/*
 * Contract for collecting PCI telemetry as common-format commodity records, with cancellation
 * passed through.
 */
using Torritix.TechHub.Common;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.TelemetryData;
using System.Collections.Generic;

namespace Torritix.TechHub.Plugins
{
    public interface IPciDeviceRetriever
    {
        List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
    }
}
