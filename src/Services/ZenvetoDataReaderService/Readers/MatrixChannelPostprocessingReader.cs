/*
 * Reads an ImageChannelPostprocessing element from imported data and applies its display settings
 * to a matching channel of the current project. TryRead first extracts the channel Guid and the
 * optional settings into a ZenvetoMatrixChannelPostprocessing object. Each setting is null when
 * its element is absent. PostprocessChannel then runs on the dispatcher, maps the file's channel
 * Guid through the context's translation table, and finds the channel among the project's
 * multi-channel layers. It copies only the settings that are present onto that channel definition.
 * Cancellation is checked before reading and again before dispatching, and a cancel is always
 * rethrown.
 */
using System;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Common.Utils.ZenvetoImageMatrix;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;
using System.Xml;
using System.Windows.Media;
using Rendario.Applications.Perseus.HolderManager;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class MatrixChannelPostprocessingReader : ZenvetoDataReaderBase
    {
        private const string mapsNamespace = "http://www.thermofisher.com/schemas/maps";

        #region Service properties
        /// <summary>
        /// Resolved from MapsServices on each access.
        /// </summary>
        private IDispatcherService dispatcherService => MapsServices.GetService<IDispatcherService>();
        private ILayersManagerService layersManagerService => MapsServices.GetService<ILayersManagerService>();
        private IProjectService projectService => MapsServices.GetService<IProjectService>();
        private IHistogramService histogramService => MapsServices.GetService<IHistogramService>();
        #endregion

        /// <summary>
        /// Only an element with no namespace and the local name ImageChannelPostprocessing is
        /// handled; any other node returns false without being read.
        /// </summary>
        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            CheckCancel(context.CancelToken);

            if (xmlNode.NamespaceURI != string.Empty || xmlNode.LocalName != "ImageChannelPostprocessing")
            {
                return false;
            }

            try
            {
                var channelGuid = Guid.Empty;
                // The Guid is required; without it the element is rejected and no settings are
                // read.
                if (!TryRead(@"Guid", xmlNode, context, ref channelGuid))
                {
                    return false;
                }

                var channelPostprocess = new ZenvetoMatrixChannelPostprocessing(channelGuid);

                // The shared variable is reset before each read so a failed read cannot carry over
                // the previous setting's value; a missing setting becomes null and is later left
                // unchanged.
                var settingValue = 0.0;
                channelPostprocess.Gamma = TryRead(@"Gamma", xmlNode, context, ref settingValue) ? settingValue : (double?)null;

                settingValue = 0.0;
                channelPostprocess.Opacity = TryRead(@"Opacity", xmlNode, context, ref settingValue) ? settingValue : (double?)null;

                settingValue = 0;
                channelPostprocess.HistogramMin = TryRead(@"HistogramMin", xmlNode, context, ref settingValue) ? settingValue : (double?)null;

                settingValue = 0.0;
                channelPostprocess.HistogramMax = TryRead(@"HistogramMax", xmlNode, context, ref settingValue) ? settingValue : (double?)null;

                // Colour and additive flags use the same pattern: a value when the element reads,
                // null otherwise.
                var color = new Color();
                channelPostprocess.ColorOverride = TryRead(@"ColorOverride", xmlNode, context, ref color) ? color : (Color?)null;

                var additive = false;
                channelPostprocess.AdditiveOverride = TryRead(@"AdditiveOverride", xmlNode, context, ref additive) ? additive : (bool?)null;
                
                // Any exception from here on but a cancel is caught below, so a bad entry is logged
                // and reported as not read instead of aborting the import.
                PostprocessChannel(channelPostprocess, context);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("Exception while trying to read channel postprocessing", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The update runs inside dispatcherService.Invoke, and any exception in it is logged
        /// there. So TryRead still returns true when the channel is missing or applying fails.
        /// </summary>
        private void PostprocessChannel(ZenvetoMatrixChannelPostprocessing channelPostprocess, IZenvetoDataReaderContext context)
        {
            CheckCancel(context.CancelToken);
            dispatcherService.Invoke((Action)(() =>
            {
                try
                {
                    // Turns the Guid stored in the file into the Guid of the channel created in
                    // the project, so the channel must already have been imported earlier.
                    var projectChannelGuid = context.GuidTranslationTable[channelPostprocess.MatrixChannelGuid];

                    ChannelDefinition channelDef = null;

                    // Layers are searched in AllLayers order, and the first channel definition
                    // with the translated Guid wins.
                    foreach (var multiChannelLayer in projectService.CurrentProject.AllLayers<IMultiChannelVisibleLayer>())
                    {
                        channelDef = multiChannelLayer.ChannelDefinitions.FirstOrDefault(c => c.Guid == projectChannelGuid);

                        if (channelDef != null)
                        {
                            break;
                        }
                    }

                    // When no layer holds the channel, nothing is changed and only an error is
                    // logged.
                    if (channelDef == null)
                    {
                        Log.Error($"Cound not find matrix channel for postprocessing; matrix channel guid: {channelPostprocess.MatrixChannelGuid}");
                        return;
                    }

                    if (channelPostprocess.Opacity != null)
                    {
                        channelDef.Opacity = channelPostprocess.Opacity.Value;
                    }

                    if (channelPostprocess.Gamma != null)
                    {
                        channelDef.Gamma = channelPostprocess.Gamma.Value;
                    }

                    if (channelPostprocess.HistogramMin != null)
                    {
                        // The cast truncates the fraction; for example, a HistogramMin of 1023.9
                        // becomes 1023.
                        channelDef.UserMinPixelIntensity = (ushort)channelPostprocess.HistogramMin.Value;
                    }

                    if (channelPostprocess.HistogramMax != null)
                    {
                        channelDef.UserMaxPixelIntensity = (ushort)channelPostprocess.HistogramMax.Value;
                    }

                    if (channelPostprocess.ColorOverride != null)
                    {
                        // One override colour sets both the display colour and the intensity
                        // colour.
                        channelDef.DisplayColor = channelPostprocess.ColorOverride.Value;
                        channelDef.IntensityColor = channelPostprocess.ColorOverride.Value;
                    }

                    if (channelPostprocess.AdditiveOverride != null)
                    {
                        channelDef.IsAdditive = channelPostprocess.AdditiveOverride.Value;
                    }

                    // Runs once after all present settings are copied, so the changes are applied
                    // together.
                    channelDef.ApplyChanges();
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception while trying to use channel postprocessing {channelPostprocess.MatrixChannelGuid}", ex);
                }
            }));
        }

        /// <summary>
        /// Turns a requested cancel into an OperationCanceledException, which TryRead rethrows.
        /// </summary>
        private void CheckCancel(CancellationToken cancelToken)
        {
            if (cancelToken.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
        }

        private void OnProgressChanged(IProgressTracker progressTracker, float progressPercentage)
        {
            progressTracker?.UpdateProgress(progressPercentage);
        }

        private void OnProgressMessageChanged(IProgressTracker progressTracker, string message)
        {
            progressTracker?.UpdateMessage(message);
        }
    }
}
