// Stand-in for the histogram service contract that HistogramService implements (found in
// Maps.Common.Utils, where HistogramService looks and the files that use the host's service of that
// name do not). CreateHistogram(BitmapSource) is left out: it names a WPF type and src never calls it
// through the interface.
using System;
using Maps.Plugins.Interfaces;

namespace Maps.Common.Utils
{
    public interface IHistogramService
    {
        void SetMaxPixelIntensity(Guid channelGuid, ushort maxPixelIntensity);
        IHistogram CreateEmpty16BitHistogram();
        IHistogram CreateEmpty8BitHistogram();
    }
}
