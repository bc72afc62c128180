// Stand-in for the host application's pyramid preprocessing parameters: what a multi-channel pyramid
// shows of each channel (its name, group and the grey range its histogram covers), written beside the
// pyramid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Maps.Common.ImageAnalysis;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class PyramidPreprocessParameters
    {
        public const string FileName = "PreprocessParameters.xml";

        private readonly List<XElement> channels = new List<XElement>();

        /// <summary>Reads each channel's histogram, telling progress (percent) after each when asked.</summary>
        public PyramidPreprocessParameters(IEnumerable<ChannelDefinition> channelDefinitions, IEnumerable<ChannelGroup> channelGroups,
            IHistogramService histogramService, Action<double> progress)
        {
            var list = channelDefinitions.ToList();
            var groups = channelGroups.ToDictionary(g => g.Guid);
            for (int i = 0; i < list.Count; i++)
            {
                var channel = list[i];
                var element = new XElement("Channel", new XAttribute("Guid", channel.Guid), new XAttribute("DisplayName", channel.DisplayName ?? ""));
                if (groups.TryGetValue(channel.GroupGuid, out var group))
                    element.Add(new XAttribute("Group", group.DisplayName ?? ""));
                if (histogramService.GetOrCreateHistogram(channel.Guid) is Histogram histogram)
                {
                    var filled = Enumerable.Range(0, histogram.Bins.Length).Where(b => histogram.Bins[b] > 0).ToList();
                    if (filled.Count > 0)
                        element.Add(new XAttribute("Min", filled.First()), new XAttribute("Max", filled.Last()));
                }
                channels.Add(element);
                progress?.Invoke(100.0 * (i + 1) / list.Count);
            }
        }

        public void WriteToFile(string pyramidFolder)
        {
            Directory.CreateDirectory(pyramidFolder);
            new XElement("PreprocessParameters", channels).Save(Path.Combine(pyramidFolder, FileName));
        }
    }
}
