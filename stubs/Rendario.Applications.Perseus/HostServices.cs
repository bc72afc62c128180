// Stand-ins for the host application's services that the project's services fetch: configuration,
// dialogs, stitching data, histograms, tile layers and the plug-in container. Each works on the host's
// current project and on files on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Xml.Serialization;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Common.Extensions;
using Maps.Common.ImageAnalysis;
using Maps.Plugins.Data;
using Maps.Plugins.Hardware.Annotation;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Quantities;
using Rendario.Types;
using ILayer = Rendario.Applications.Perseus.Project.ILayer;
using ILayerGroup = Rendario.Applications.Perseus.Project.ILayerGroup;
using IMultiChannelVisibleLayer = Rendario.Applications.Perseus.Project.IMultiChannelVisibleLayer;
using Sal = Rendario.Applications.SAL;

namespace Rendario.Applications.Perseus
{
    public class ConfigurationService : IConfigurationService
    {
        private readonly List<object> settings = new List<object>();

        public ConfigurationService(string appDataDir, string appDataFullPath, Version version)
        {
            AppDataDir = appDataDir;
            AppDataFullPath = appDataFullPath;
            Version = version;
        }

        public string AppDataDir { get; }
        public string AppDataFullPath { get; }
        public Version Version { get; }

        /// <summary>Settings objects the host keeps; GetSettings hands out the one of type T.</summary>
        public void AddSettings(object settingsObject) => settings.Add(settingsObject);

        public T GetSettings<T>() => settings.OfType<T>().First();

        /// <summary>Saves each settings object as XML (named after its type) in the user's folder.</summary>
        public void SaveSettings()
        {
            Directory.CreateDirectory(AppDataFullPath);
            foreach (var settingsObject in settings)
                using (var stream = File.Create(Path.Combine(AppDataFullPath, settingsObject.GetType().Name + ".xml")))
                    new XmlSerializer(settingsObject.GetType()).Serialize(stream, settingsObject);
        }
    }

    public class ShownMessage
    {
        public ShownMessage(string title, string message, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon)
        {
            Title = title;
            Message = message;
            Buttons = buttons;
            Icon = icon;
        }

        public string Title { get; }
        public string Message { get; }
        public MessageDialog.ButtonPreset Buttons { get; }
        public MessageDialog.DialogIcon Icon { get; }
    }

    /// <summary>Shows no window: records each message and answers as its default button would.</summary>
    public class DialogService : IDialogService
    {
        public ConcurrentQueue<ShownMessage> Shown { get; } = new ConcurrentQueue<ShownMessage>();

        public void ShowUnexpectedError(string message, Exception exception) =>
            Shown.Enqueue(new ShownMessage("Unexpected error", message + ": " + exception.Message, MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Error));

        public MessageDialog.Result ShowMessage(string title, string message, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon)
        {
            Shown.Enqueue(new ShownMessage(title, message, buttons, icon));
            // The first button is the default: Yes for Yes/No, OK for the others.
            return buttons == MessageDialog.ButtonPreset.YesNo ? MessageDialog.Result.Yes : MessageDialog.Result.Ok;
        }

        public void ShowUnexpectedError(string message, Exception exception, bool offerBugReport) => ShowUnexpectedError(message, exception);

        /// <summary>Every waiting dialog shown, open until the caller disposes it.</summary>
        public ConcurrentQueue<WaitingDialog> WaitingDialogs { get; } = new ConcurrentQueue<WaitingDialog>();

        public IDisposable ShowWaitingDialog(string message, string title)
        {
            var dialog = new WaitingDialog(title, message);
            WaitingDialogs.Enqueue(dialog);
            return dialog;
        }
    }

    public class WaitingDialog : IDisposable
    {
        public WaitingDialog(string title, string message)
        {
            Title = title;
            Message = message;
        }

        public string Title { get; }
        public string Message { get; }
        public bool IsOpen { get; private set; } = true;

        public void Dispose() => IsOpen = false;
    }

    /// <summary>Keeps the tile layers under registration and their stitching data under the tiles folder.</summary>
    public class StitchManager : IStitchManager
    {
        public const string StitchingDataFolder = "Stitching";

        public void ClearStitchingDataStore(TileLayer tileLayer, string projectPath)
        {
            lock (dataStores)
                dataStores.Remove(tileLayer.Guid);
            var folder = Path.Combine(tileLayer.GetTilesLocation(projectPath), StitchingDataFolder);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        /// <summary>This host runs no registration, so there is nothing to stop.</summary>
        public void StopRegistration(TileLayer tileLayer)
        {
        }

        private readonly Dictionary<Guid, StitchingDataStore> dataStores = new Dictionary<Guid, StitchingDataStore>();

        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<Maps.Plugins.Interfaces.Services.StitchingCompletedEventArgs> StitchingCompleted;

        public StitchingDataStore GetStitchingDataStore(TileLayer tileLayer, string projectPath) => GetStitchingDataStore(tileLayer, projectPath, false);

        /// <summary>A new store has the layer's grid, tile size in pixels and overlaps (as shares of a tile); registration fills it.</summary>
        public StitchingDataStore GetStitchingDataStore(TileLayer tileLayer, string projectPath, bool create)
        {
            lock (dataStores)
            {
                if (!dataStores.TryGetValue(tileLayer.Guid, out var dataStore) && create)
                {
                    var overlapX = tileLayer.TileHfw.Meters > 0 ? tileLayer.OverlapHorizontal.Meters / tileLayer.TileHfw.Meters : 0;
                    var overlapY = tileLayer.TileVfw.Meters > 0 ? tileLayer.OverlapVertical.Meters / tileLayer.TileVfw.Meters : 0;
                    dataStore = new StitchingDataStore(new Rendario.Stitching.Types.TileSet((int)tileLayer.Columns, (int)tileLayer.Rows, tileLayer.ScanResolution, overlapX, overlapY));
                    dataStores.Add(tileLayer.Guid, dataStore);
                }
                return dataStore;
            }
        }

        /// <summary>The stitched image's size: the area of the stitched tiles once they have positions, else the nominal grid.</summary>
        public System.Drawing.Size GetStitchedSize(TileLayer tileLayer)
        {
            var dataStore = GetStitchingDataStore(tileLayer, null, true);
            var area = new Rendario.Stitching.Algorithms.Common.CanvasAnalyzer(dataStore.TileSet).GetFullStitchingArea();
            if (!area.IsEmpty)
                return area.Size;
            var tileSize = dataStore.TileSet.TileSize;
            return new System.Drawing.Size(
                (int)Math.Round(tileSize.Width * (1 + ((int)tileLayer.Columns - 1) * (1 - dataStore.TileSet.OverlapX))),
                (int)Math.Round(tileSize.Height * (1 + ((int)tileLayer.Rows - 1) * (1 - dataStore.TileSet.OverlapY))));
        }

        /// <summary>A TIFF file holds at most 4 GB of image data.</summary>
        public bool CanStitchToTiff(int width, int height, int bitsPerPixel) => (long)width * height * bitsPerPixel / 8 < uint.MaxValue;

        /// <summary>The stitching engine's state changed.</summary>
        public void OnStateChanged(Maps.Plugins.Interfaces.Services.StitchingState state) =>
            StateChanged?.Invoke(this, new StateChangedEventArgs(state));

        /// <summary>The stitching engine finished a job: the tile layer was stitched into the image layer and file.</summary>
        public void OnStitchingCompleted(TileLayer sourceTileLayer, IMultiChannelVisibleLayer outputImageLayer, string outputFileName) =>
            StitchingCompleted?.Invoke(this, new Maps.Plugins.Interfaces.Services.StitchingCompletedEventArgs(sourceTileLayer, outputImageLayer, outputFileName));
    }

    public class HistogramManager : Rendario.Applications.Perseus.Interfaces.IHistogramService
    {
        private readonly Dictionary<Guid, IHistogram> histograms = new Dictionary<Guid, IHistogram>();

        public IHistogram GetOrCreateHistogram(Guid channelGuid)
        {
            lock (histograms)
            {
                if (!histograms.TryGetValue(channelGuid, out var histogram))
                    histograms.Add(channelGuid, histogram = new Histogram(ushort.MaxValue));
                return histogram;
            }
        }

        public void UnregisterHistogram(Guid channelGuid)
        {
            lock (histograms)
                histograms.Remove(channelGuid);
        }

        public void RegisterHistogram(Guid channelGuid, IHistogram histogram)
        {
            lock (histograms)
                histograms[channelGuid] = histogram;
        }

        /// <summary>Histograms are kept by channel Guid for every project, so the copy is registered under the target channel.</summary>
        public void ExportHistogramToProject(Guid channelGuid, PerseusProject targetProject, Guid targetChannelGuid)
        {
            if (GetOrCreateHistogram(channelGuid) is Histogram histogram)
                RegisterHistogram(targetChannelGuid, histogram.Clone());
        }

        /// <summary>Unregisters the histograms of all the layer's channels.</summary>
        public void UnregisterHistogram(ILayer layer)
        {
            if (layer is IMultiChannelVisibleLayer multiChannelLayer)
                foreach (var channel in multiChannelLayer.ChannelDefinitions)
                    UnregisterHistogram(channel.Guid);
        }
    }

    /// <summary>Makes tile and annotation layers in the current project; a layer with no target group gets a new root group.</summary>
    public class TileLayerService : ITileLayerService
    {
        private readonly IProjectService projectService;

        public TileLayerService(IProjectService projectService)
        {
            this.projectService = projectService;
        }

        public TileLayer CreateNewTileLayer(TileLayerCreationParameters parameters)
        {
            var tileLayer = new TileLayer(parameters.Name ?? "Tile Set")
            {
                PluginGuid = parameters.TileLayerManager?.PluginGuid ?? Guid.Empty,
                Origin = parameters.Position.ToSal(),
                TileHfw = parameters.TileHfw.ToRendarioType(),
                TileVfw = parameters.TileHfw.ToRendarioType(),
                LayerRotation = parameters.AreaRotation.ToRendarioType(),
                Columns = parameters.Columns,
                Rows = parameters.Rows
            };
            tileLayer.ChannelDefinitions.Add(new ChannelDefinition("Channel 1"));
            Add(Adapters.GetLayerForAdapter(parameters.TargetGroup) as ILayerGroup, tileLayer, true);
            return tileLayer;
        }

        /// <summary>A new tile layer with the grid, tile sizes, overlaps, rotation and channels of tileLayer; no tiles are copied.</summary>
        public TileLayer CopyGrid(TileLayer tileLayer, ILayerGroup targetGroup, string name, Guid? newPluginGuid)
        {
            var copy = new TileLayer(name)
            {
                PluginGuid = newPluginGuid ?? tileLayer.PluginGuid,
                Origin = tileLayer.Origin,
                TileHfw = tileLayer.TileHfw,
                TileVfw = tileLayer.TileVfw,
                OverlapHorizontal = tileLayer.OverlapHorizontal,
                OverlapVertical = tileLayer.OverlapVertical,
                LayerRotation = tileLayer.LayerRotation,
                ScanResolution = tileLayer.ScanResolution,
                BitsPerPixel = tileLayer.BitsPerPixel,
                Columns = tileLayer.Columns,
                Rows = tileLayer.Rows
            };
            foreach (var channel in tileLayer.ChannelDefinitions)
                copy.ChannelDefinitions.Add(new ChannelDefinition(channel.DisplayName));
            Add(targetGroup, copy, true);
            return copy;
        }

        public AnnotationLayer CreateNewAnnotationLayer(IAnnotationManager annotationManager, ILayerGroup targetGroup, string name,
            Sal.Position position, SizeLength size, Angle rotation, bool hiddenInTreeview, bool expandParent, bool withCenterCrosshairs, bool checkDisplayName)
        {
            var layer = new AnnotationLayer(name, annotationManager)
            {
                StagePosition = position,
                Size = size,
                LayerRotation = rotation,
                HiddenInTreeview = hiddenInTreeview,
                HasCenterCrosshairs = withCenterCrosshairs
            };
            if (expandParent && targetGroup is LayerGroup group)
                group.IsExpanded = true;
            Add(targetGroup, layer, checkDisplayName);
            return layer;
        }

        /// <summary>Takes the channel out of the layer and deletes its image files.</summary>
        public void DeleteChannelInTileLayer(TileLayer tileLayer, ChannelDefinition channelDefinition)
        {
            int channel = tileLayer.ChannelDefinitions.IndexOf(channelDefinition);
            if (channel < 0)
                return;
            var folder = tileLayer.GetTilesLocation(projectService.CurrentProject.FileSystemLocation);
            foreach (var tile in tileLayer.Tiles)
            {
                for (int t = 0; tile != null && t < tileLayer.TimeFrames; t++)
                {
                    for (int plane = tileLayer.FirstPlaneIndex; plane < tileLayer.FirstPlaneIndex + tileLayer.Planes; plane++)
                    {
                        var file = tile.GetImageFilename(channel, plane, t);
                        if (file != null && File.Exists(Path.Combine(folder, file)))
                            File.Delete(Path.Combine(folder, file));
                    }
                }
                tile?.RemoveChannel(channel);
            }
            tileLayer.ChannelDefinitions.Remove(channelDefinition);
        }

        private void Add(ILayerGroup targetGroup, Layer layer, bool uniqueName)
        {
            var project = projectService.CurrentProject;
            if (uniqueName)
                project.AssignUniqueLayerName(targetGroup, layer);
            if (targetGroup != null)
            {
                targetGroup.Layers.Add(layer);
                return;
            }
            var group = new LayerGroup { DisplayName = layer.DisplayName };
            project.AssignUniqueLayerName(null, group);
            group.Layers.Add(layer);
            project.LayerGroups.Add(group);
        }

        private readonly List<TileSetTemplate> templates = new List<TileSetTemplate>();

        public event EventHandler TemplatesChanged;
        public event EventHandler<Rendario.EventArgs<TileSetTemplate>> TemplateAdded;
        public event EventHandler<Rendario.EventArgs<TileSetTemplate>> TemplateRemoved;

        public TileSetTemplate CreateTemplateFromTileLayer(TileLayer tileLayer) => CreateTemplateFromTileLayer(tileLayer.DisplayName, tileLayer);

        public TileSetTemplate CreateTemplateFromTileLayer(string templateName, TileLayer tileLayer)
        {
            var template = new TileSetTemplate { Name = templateName };
            CopyTileLayerToTemplate(tileLayer, template);
            return template;
        }

        public void CopyTileLayerToTemplate(TileLayer tileLayer, TileSetTemplate template)
        {
            template.PluginGuid = tileLayer.PluginGuid;
            template.Columns = tileLayer.Columns;
            template.Rows = tileLayer.Rows;
            template.TileHfw = tileLayer.TileHfw;
            template.TileVfw = tileLayer.TileVfw;
            template.OverlapHorizontal = tileLayer.OverlapHorizontal;
            template.OverlapVertical = tileLayer.OverlapVertical;
            template.ScanResolution = tileLayer.ScanResolution;
            template.BitsPerPixel = tileLayer.BitsPerPixel;
        }

        /// <summary>The templates of the plug-in that owns the layer.</summary>
        public IEnumerable<TileSetTemplate> GetTemplatesForLayer(TileLayer tileLayer) => templates.Where(t => t.PluginGuid == tileLayer.PluginGuid).ToList();

        public void AddTemplate(TileSetTemplate template)
        {
            templates.Add(template);
            TemplateAdded?.Invoke(this, new Rendario.EventArgs<TileSetTemplate>(template));
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RemoveTemplate(TileSetTemplate template)
        {
            if (!templates.Remove(template))
                return;
            if (ActiveTemplate == template)
                ActiveTemplate = null;
            TemplateRemoved?.Invoke(this, new Rendario.EventArgs<TileSetTemplate>(template));
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerable<TileSetTemplate> Templates => templates;

        public TileSetTemplate ActiveTemplate { get; set; }
    }

    /// <summary>The plug-in services the host has loaded.</summary>
    public class PluginContainer : IPluginContainer
    {
        public List<object> Plugins { get; } = new List<object>();

        /// <summary>The loaded tile layer manager whose plug-in owns the tile layer, or null.</summary>
        public ITileLayerManager GetTileLayerManager(ITileLayer tileLayer) =>
            Plugins.OfType<ITileLayerManager>().FirstOrDefault(m => m.PluginGuid == tileLayer.PluginGuid);

        /// <summary>The loaded plug-in with this id, or null.</summary>
        public IPluginFactory GetPlugin(Guid pluginGuid) =>
            Plugins.OfType<IPluginFactory>().FirstOrDefault(p => p.PluginGuid == pluginGuid);

        public IEnumerable<T> GetServices<T>() => Plugins.OfType<T>();

        public T GetCurrentService<T>() where T : class => Plugins.OfType<T>().FirstOrDefault();
    }
}
