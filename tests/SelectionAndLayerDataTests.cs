/*
 * Tests the selection, layer merging, layer export and analytics services, and the serialization
 * of analytics layer data. The constructor starts an application, opens a project with a group G
 * holding a 2 by 2 tile layer T and a 4 by 4 image pyramid layer I, and clears the first shown
 * dialog. Merge and export tests give layers pyramid files and histogram samples through
 * AddChannelPyramid, then check the resulting project tree, copied files, histogram bins and
 * recorded dialogs. The private TileManager, Provider and Consumer classes stand in for plug-ins
 * and record the calls made into them. The last tests round-trip AnalyticsLayerData through the
 * data-contract serializer and BinaryFormatter.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.DataStructures;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;
using Maps.Plugins.Services.AnalyticsService;
using Rendario.Applications.Perseus;
using Rendario.Applications.Perseus.HolderManager.LayerProperties;
using Rendario.Applications.Perseus.Project;
using Xunit;
using Histogram = Maps.Common.ImageAnalysis.Histogram;
using HostLayer = Rendario.Applications.Perseus.Project.ILayer;
using ILayer = Maps.Plugins.Interfaces.ILayer;
using Serializer = Maps.Common.Utils.DataContractSerializer;

namespace Maps.Plugins.Services.Tests
{
    public class SelectionAndLayerDataTests
    {
        private readonly PerseusApplication app = new PerseusApplication(Host.NewFolder());
        private readonly ServiceLocator.ServiceLocator locator;
        private readonly PerseusProject project;
        private readonly LayerGroup group = new LayerGroup { DisplayName = "G" };
        /// <summary>
        /// A 2 by 2 tile layer; the merge tests do not include it, so it only adds to the group's
        /// layer count.
        /// </summary>
        private readonly TileLayer tiles = new TileLayer("T") { Columns = 2, Rows = 2 };
        /// <summary>
        /// Its 4 by 4 size is what the merge tests match other image layers against.
        /// </summary>
        private readonly ImagePyramidLayer image = new ImagePyramidLayer("I", false) { WidthInPixels = 4, HeightInPixels = 4 };

        public SelectionAndLayerDataTests()
        {
            locator = Host.Start(app);
            // The project is opened first; the group receives its two layers before it is added to
            // the project.
            project = app.ProjectService.OpenProject(Host.NewFolder());
            group.Layers.Add(tiles);
            group.Layers.Add(image);
            project.LayerGroups.Add(group);
            // Dequeuing the start-up warning leaves Shown empty, so later Single and Empty checks
            // see only each test's own dialogs.
            app.DialogService.Shown.TryDequeue(out _); // the simulator's warning (tests/App.config)
        }

        private T Get<T>() => locator.GetService<T>();

        // V8. A tile layer made current or selected is presented to plug-ins by the plug-in selection
        // service, which the start has made: under Mono the tile selection is followed through the code.
        [Fact]
        public void HostSelection_FollowsTheLayers()
        {
            var handler = Get<ISelectionServiceHandler>();
            var second = new ImagePyramidLayer("J", false);
            group.Layers.Add(second);
            var changing = new List<HostLayer>();
            // The handler records CurrentLayer at the moment the event fires, so the list holds
            // the value each change is replacing.
            handler.CurrentLayerChanging += (s, e) => changing.Add(handler.CurrentLayer);
            // Selecting through the handler also sets the project's current layer.
            handler.Select(image);
            Assert.Same(image, project.CurrentLayer);

            // Adding a selected layer keeps the image selected and makes the added layer current.
            handler.AddSelectedLayer(second);
            Assert.Equal(new HostLayer[] { image, second }, handler.SelectedLayers);
            Assert.Same(second, handler.CurrentLayer);
            // No tiles are selected when only image layers are chosen.
            Assert.Empty(handler.CurrentTiles);
            Assert.Equal(new HostLayer[] { null, image }, changing); // raised before each change
        }

        [Fact]
        public void HostSelection_RemovedLayersAndNewProjectsUpdateTheSelection()
        {
            var handler = Get<ISelectionServiceHandler>();
            var second = new ImagePyramidLayer("J", false);
            group.Layers.Add(second);
            var changes = 0;
            handler.SelectedLayersChanged += (s, e) => changes++;
            // Replacing the selection with two layers raises SelectedLayersChanged once, not once
            // per layer.
            handler.ChangeSelection(new HostLayer[] { second, image }, null);
            Assert.Equal(1, changes);

            // After the image is deleted from the project, the remaining selected layer is
            // current.
            project.DeleteLayer(image);
            Assert.Same(second, handler.CurrentLayer);
            // Opening another project clears the selection.
            app.ProjectService.OpenProject(Host.NewFolder());
            Assert.Empty(handler.SelectedLayers);
        }

        [Fact]
        public void HostSelection_SelectsParentsAndRefusesUnknownLayersAndTiles()
        {
            // The host layer is selected before the handler is first fetched, and the handler
            // reports it as current.
            image.IsSelected = true;
            var handler = Get<ISelectionServiceHandler>();
            Assert.Same(image, handler.CurrentLayer);
            // Selecting with expandParents set expands the containing group.
            handler.Select(image, expandParents: true);
            Assert.True(group.IsExpanded);
            // Selecting the parent returns the group and deselects the child.
            Assert.Same(group, handler.SelectParent(image));
            Assert.False(image.IsSelected);
            // A root group has no parent, so null is returned and the group stays current.
            Assert.Null(handler.SelectParent(group));
            Assert.Same(group, handler.CurrentLayer);

            // A group that is not in the project is refused with the base Exception class, since
            // Assert.Throws matches the exact type.
            Assert.Throws<Exception>(() => handler.Select(new LayerGroup(), false));
            // A null layer gives ArgumentException and null tile data gives ArgumentNullException;
            // the exact-type match keeps the two apart although one derives from the other.
            Assert.Throws<ArgumentException>(() => handler.SelectParent(null));
            Assert.Throws<ArgumentNullException>(() => handler.Select((TileData)null, true));
        }

        // V9
        [Fact]
        public void PluginSelection_MirrorsTheHostSelectionAsAdapters()
        {
            // An image layer: a tile layer's adapter (and so its tiles' selection) needs WPF under Mono.
            // It is selected in the host before the plug-in selection service is first fetched.
            image.IsSelected = true;
            var selection = Get<ISelectionService>();
            // CreateAdapter gives the same adapter instance the service reports, so Assert.Same
            // can compare them.
            var imageLayer = Adapters.CreateAdapter(image);
            Assert.Same(imageLayer, selection.CurrentLayer);
            Assert.Equal(new ILayer[] { imageLayer }, selection.SelectedLayers);

            var groupLayer = Adapters.CreateAdapter(group);
            selection.SelectLayer(groupLayer);
            Assert.Same(groupLayer, selection.CurrentLayer);
            selection.ClearSelectedTiles();
            Assert.Empty(selection.SelectedTiles);
            // Asking for the image adapter's parent selects and returns the group's adapter.
            Assert.Same(groupLayer, selection.SelectParentLayer(imageLayer));
            // Deleting the group through the host project empties both the selected layers and the
            // current layer.
            project.DeleteLayer(group);
            Assert.Empty(selection.SelectedLayers);
            Assert.Null(selection.CurrentLayer);
        }

        [Fact]
        public void PluginSelection_RefusesWithoutAProject()
        {
            // A second application is started with no project opened.
            var other = new PerseusApplication(Host.NewFolder());
            var selection = Host.Start(other).GetService<ISelectionService>();
            // Without a project the call throws the base Exception with this exact message.
            Assert.Equal("Service not available. No project loaded.", Assert.Throws<Exception>(() => selection.ClearSelectedTiles()).Message);
        }

        /// <summary>
        /// Makes pyramid files and a histogram sample so copies can be traced to their source.
        /// </summary>
        private void AddChannelPyramid(ImagePyramidLayer layer, int planes, int channel, byte value)
        {
            // For each z below planes, writes 0.png into the folder
            // GetPyramidFolderForPyramidLayer gives for 0, z and the channel, with the layer name
            // plus z as text; "J1" therefore means layer J, z 1.
            for (int z = 0; z < planes; z++)
            {
                var folder = Directory.CreateDirectory(app.ImagePyramidManager.GetPyramidFolderForPyramidLayer(layer, 0, z, channel));
                File.WriteAllText(Path.Combine(folder.FullName, "0.png"), layer.DisplayName + z);
            }
            // Adds one sample of value to the channel's histogram, so bin value of a copied
            // histogram should hold 1.
            app.HistogramManager.GetOrCreateHistogram(layer.ChannelDefinitions[channel].Guid).Add(value);
        }

        // L12
        [Fact]
        public void Merge_CopiesEveryChannelsPyramidAndHistogramIntoANewSelectedLayer()
        {
            var second = new ImagePyramidLayer("J", false) { WidthInPixels = 4, HeightInPixels = 4 };
            // J gets a second channel, so merging I (one channel) with J (two) gives three
            // channels.
            second.ChannelDefinitions.Add(new ChannelDefinition("Default"));
            group.Layers.Add(second);
            AddChannelPyramid(image, 1, 0, 10);
            AddChannelPyramid(second, 1, 0, 20);
            AddChannelPyramid(second, 1, 1, 30);
            var merging = Get<ILayerMergingService>();
            var layers = new List<ILayer> { Adapters.CreateAdapter(image), Adapters.CreateAdapter(second) };
            Assert.True(merging.CanMergeLayers(layers, out _));

            merging.MergeLayers(layers);

            // The merged layer is appended as the group's last layer.
            var merged = (ImagePyramidLayer)group.Layers.Last();
            Assert.Equal("Merged Layer", merged.DisplayName);
            // The merged channels are expected as "Channel 1", "Channel 1" and "J"; the third one
            // comes from J's channel added as "Default".
            Assert.Equal(new[] { "Channel 1", "Channel 1", "J" }, merged.ChannelDefinitions.Select(c => c.DisplayName));
            var pyramid = app.ImagePyramidManager.GetPyramidLocation(merged);
            // Merged channel 2 comes from J's channel 1, so its folder C2 holds "J0".
            Assert.Equal("J0", File.ReadAllText(Path.Combine(pyramid, "C2", "0.png")));
            // Bin 30 holding one sample shows J's second channel histogram was copied to the third
            // merged channel.
            Assert.Equal(1, ((Histogram)app.HistogramManager.GetOrCreateHistogram(merged.ChannelDefinitions[2].Guid)).Bins[30]);
            Assert.True(File.Exists(Path.Combine(pyramid, "PreprocessParameters.xml")));
            // The merged layer becomes the current selection.
            Assert.Same(merged, Get<ISelectionServiceHandler>().CurrentLayer);
            var dialog = app.DialogFactoryService.ProgressDialogs.Single();
            // One progress dialog was used, ending at 100 with the caption "2/2" for the two
            // source layers.
            Assert.Equal(100, dialog.Content.Progress);
            Assert.Equal("2/2", dialog.Content.Caption);
        }

        [Fact]
        public void Merge_RefusesLayersThatDoNotMatch()
        {
            var merging = Get<ILayerMergingService>();
            var big = new ImagePyramidLayer("Big", false) { WidthInPixels = 8, HeightInPixels = 4 };
            group.Layers.Add(big);
            var imageLayer = Adapters.CreateAdapter(image);

            // A single layer cannot be merged, and the reason is left empty.
            Assert.False(merging.CanMergeLayers(new List<ILayer> { imageLayer }, out var reason));
            Assert.Equal("", reason);
            // A group is refused by type, and its name appears in the reason.
            Assert.False(merging.CanMergeLayers(new List<ILayer> { imageLayer, Adapters.CreateAdapter(group) }, out reason));
            Assert.Equal("Selected layer 'G' is an invalid layer type for merging.", reason);
            // An 8 by 4 layer does not match the 4 by 4 image.
            Assert.False(merging.CanMergeLayers(new List<ILayer> { imageLayer, Adapters.CreateAdapter(big) }, out reason));
            Assert.StartsWith("Selected layer 'Big' must match", reason);

            merging.MergeLayers(new List<ILayer> { imageLayer, Adapters.CreateAdapter(big) });
            Assert.Equal("Unable to Merge", app.DialogService.Shown.Single().Title);
            Assert.Equal(3, group.Layers.Count);
        }

        [Fact]
        public void Merge_CopiesEveryPlaneAndStopsOnCancelOrError()
        {
            // Both layers get two planes, and AddChannelPyramid writes a file for each one.
            var second = new ImagePyramidLayer("J", false) { WidthInPixels = 4, HeightInPixels = 4, NumPlanes = 2 };
            image.NumPlanes = 2;
            group.Layers.Add(second);
            AddChannelPyramid(image, 2, 0, 1);
            AddChannelPyramid(second, 2, 0, 1);
            var merging = Get<ILayerMergingService>();
            var layers = new List<ILayer> { Adapters.CreateAdapter(image), Adapters.CreateAdapter(second) };

            merging.MergeLayers(layers);
            var merged = (ImagePyramidLayer)group.Layers.Last();
            Assert.Equal("J1", File.ReadAllText(Path.Combine(app.ImagePyramidManager.GetPyramidFolderForPyramidLayer(merged, 0, 1, 1), "0.png")));

            // The handler cancels each progress dialog as soon as it is added to ProgressDialogs.
            NotifyCollectionChangedEventHandler cancel = (s, e) => ((ProgressDialog)e.NewItems[0]).Cancel();
            app.DialogFactoryService.ProgressDialogs.CollectionChanged += cancel;
            merging.MergeLayers(layers);
            app.DialogFactoryService.ProgressDialogs.CollectionChanged -= cancel;
            // The cancelled merge adds no layer (four: T, I, J and the first merge) and shows no
            // dialog.
            Assert.Equal(4, group.Layers.Count);
            Assert.Empty(app.DialogService.Shown);

            // Giving J's channel a different GroupGuid makes the merge end with an "Error" dialog
            // and no new layer.
            second.ChannelDefinitions[0].GroupGuid = Guid.NewGuid();
            merging.MergeLayers(layers);
            Assert.Equal(4, group.Layers.Count);
            Assert.Equal("Error", app.DialogService.Shown.Single().Title);
        }

        private class TileManager : ITileLayerManager, ILayerExportHandler
        {
            public List<string> Exported = new List<string>();
            public Guid PluginGuid { get; } = Guid.NewGuid();
            public bool CanServe(ITileLayer tileLayer) => tileLayer.PluginGuid == PluginGuid;
            public bool CanBeExported(ITileLayer tileLayer) => false;
            public void OnExportLayer(ITileLayer sourceLayer, ITileLayer exportedLayer, IConfigurationProvider configurationProvider) =>
                Exported.Add("tiles " + (sourceLayer.Guid == exportedLayer.Guid));
            public void OnExportLayer(ILayer sourceLayer, ILayer exportedLayer, IConfigurationProvider configurationProvider) =>
                Exported.Add("layer " + exportedLayer.DisplayName);
            public bool OnCopyGrid(ITileLayer source, ITileLayer target) => false;
            public bool IsStitchingSupported(ITileLayer tileLayer) => true;
        }

        // L13
        [Fact]
        public void Export_ClonesTheLayersWithTheirGroupsDataAndHistogramsIntoANewProject()
        {
            AddChannelPyramid(image, 1, 0, 7);
            // Both handlers are added as plug-ins, and each one is expected to get the export
            // callback.
            var handlers = new[] { new TileManager(), new TileManager() };
            app.PluginContainer.Plugins.AddRange(handlers);
            var progress = new List<double>();
            var description = new List<string>();
            // The progress and description callbacks collect into the two lists; the final false
            // argument is passed as given.
            var result = Get<ILayerExportService>().ExportLayersToNewProject("Exported", Host.NewFolder(), new List<ILayer> { Adapters.CreateAdapter(image) },
                progress.Add, description.Add, CancellationToken.None, false);

            Assert.Equal(ExportLayersResult.ExportState.Success, result.State);
            // Reading the new project back from disk gives the same Guid.
            var target = PerseusProject.Open(result.Project.FileSystemLocation);
            Assert.Equal(result.Project.Guid, target.Guid);
            var exported = Adapters.GetProjectFromAdapter(result.Project);
            // The copy keeps the source Guids: its group has G's Guid and its single layer has I's
            // Guid.
            var clone = (ImagePyramidLayer)exported.LayerGroups.Single(g => g.Guid == group.Guid).Layers.Single();
            Assert.Equal(image.Guid, clone.Guid);
            // The pyramid file "I0" is copied into the new project under the clone's path.
            Assert.Equal("I0", File.ReadAllText(Path.Combine(exported.FileSystemLocation, clone.ProjectFileSystemPath, "C0", "0.png")));
            // IndexOf(1) finds the first bin holding one sample; 7 shows the histogram was copied
            // with the clone's channel.
            Assert.Equal(7, ((Histogram)app.HistogramManager.GetOrCreateHistogram(clone.ChannelDefinitions[0].Guid)).Bins.ToList().IndexOf(1));
            Assert.Equal(100, progress.Last());
            Assert.Equal(new[] { "Creating new project", "Starting export of 1 layers", "Exporting: I" }, description);
            // The new project is not added to the project history.
            Assert.Empty(app.ProjectHistory.Projects.Where(p => p.Guid == target.Guid));
            // Each handler got only the layer callback, for I, and no tile callback.
            Assert.All(handlers, h => Assert.Equal(new[] { "layer I" }, h.Exported));
        }

        [Fact]
        public void Export_RefusesEmptyListsUnservedOrKnownLayersAndStopsOnCancel()
        {
            var service = Get<ILayerExportService>();
            // The target project is opened straight from a new folder and wrapped in an adapter.
            var target = Adapters.CreateAdapter(PerseusProject.Open(Host.NewFolder()));
            // An empty layer list is refused for both export forms.
            Assert.Throws<InvalidOperationException>(() => service.ExportLayersToProject(target, new List<ILayer>(), d => { }, s => { }, CancellationToken.None));
            Assert.Throws<InvalidOperationException>(() => service.ExportLayersToNewProject("N", Host.NewFolder(), new List<ILayer>(), d => { }, s => { }, CancellationToken.None));

            // An already cancelled token gives the Cancel state, and the target's only group holds
            // no layers.
            var cancelled = service.ExportLayersToProject(target, new List<ILayer> { Adapters.CreateAdapter(image) }, d => { }, s => { }, new CancellationToken(true));
            Assert.Equal(ExportLayersResult.ExportState.Cancel, cancelled.State);
            Assert.Empty(Adapters.GetProjectFromAdapter(target).LayerGroups.Single().Layers);
            // The second export of the same layer does not throw; its result carries an exception
            // saying the layer already exists.
            service.ExportLayersToProject(target, new List<ILayer> { Adapters.CreateAdapter(image) }, d => { }, s => { }, CancellationToken.None);
            var result = service.ExportLayersToProject(target, new List<ILayer> { Adapters.CreateAdapter(image) }, d => { }, s => { }, CancellationToken.None);
            Assert.Contains("The layer already exists in the target project", result.Exception.Message);
        }

        private class Provider : IAnalyticsProvider
        {
            public bool IsAcquisitionLicensed { get; set; } = true;
            public bool IsAvailable => true;
            public AnalyticsHealthStatus Health = AnalyticsHealthStatus.Normal;
            public List<string> Calls = new List<string>();
            public AnalyticsHealthStatus GetHealthStatus() => Health;
            public event EventHandler ProviderChanged;
            public event EventHandler StatusChanged;
            public void RaiseStatusChanged() => StatusChanged?.Invoke(this, EventArgs.Empty);
            public void EnableProvider(AnalyticsProviderType providerType) => Calls.Add("enable " + providerType);
            public void DisableProvider(AnalyticsProviderType providerType) => Calls.Add("disable " + providerType);
            public IAnalyticsDataset GetDataset(ILayer layer, IConfigurationProvider configurationProvider) => null;
        }

        private class Consumer : IAnalyticsConsumer
        {
            public List<object> Calls = new List<object>();
            public Guid PluginGuid { get; set; }
            public bool AnalyticsAvailableForLayer(ILayerPluginInfo layer) => true;
            public void UpdateTileLayer(ITileLayer tileLayer, IAnalyticsSetupResult setupResult) => Calls.Add(tileLayer);
            public IList<IAnalyticsDataset> CreateTemplateDatasets(IAnalyticsProvider provider)
            {
                Calls.Add(provider);
                return new List<IAnalyticsDataset>();
            }
        }

        // L15
        [Fact]
        public void Analytics_UsesThePluginsProviderAndMakesTheConsumersTemplatesForEachProject()
        {
            var analytics = Get<IAnalyticsService>();
            var provider = new Provider();
            // T is given the consumer's PluginGuid, tying the consumer to that tile layer.
            var consumer = new Consumer { PluginGuid = tiles.PluginGuid = Guid.NewGuid() };
            analytics.RegisterAnalyticsProvider(AnalyticsProviderType.Mineralogy, provider);
            analytics.RegisterAnalyticsConsumer(consumer);
            // A registered provider that has not been chosen leaves analytics unavailable.
            Assert.False(analytics.IsAvailable);

            analytics.SetAnalyticsProvider(AnalyticsProviderType.Mineralogy);
            // The project is reopened after the provider is chosen; the consumer is then asked for
            // templates once, with the provider.
            app.ProjectService.OpenProject(project.FileSystemLocation);

            // The tile layer parts (IsAnalyticsAvailable, UpdateTileLayer) need a plug-in tile layer: followed through the code.
            Assert.Equal(new object[] { provider }, consumer.Calls);
            // An image layer has no analytics.
            Assert.False(analytics.AnalyticsAvailableForLayer(Adapters.CreateAdapter(image)));
            // Switching to Noop disables the Mineralogy provider, and Current becomes null.
            analytics.SetAnalyticsProvider(AnalyticsProviderType.Noop);
            Assert.Equal(new[] { "enable Mineralogy", "disable Mineralogy" }, provider.Calls);
            Assert.Null(analytics.Current);
        }

        [Fact]
        public void Analytics_NeedsALicensedHealthyProviderAndRefusesUnknownOrRepeatedRegistrations()
        {
            var analytics = Get<IAnalyticsService>();
            // Choosing a type that is not registered throws; at first only Noop is registered.
            Assert.Throws<ApplicationException>(() => analytics.SetAnalyticsProvider(AnalyticsProviderType.Mineralogy));
            Assert.Equal(AnalyticsProviderType.Noop, analytics.RegisteredAnalyticsProviderTypes.Single());
            var provider = new Provider { IsAcquisitionLicensed = false };
            var consumer = new Consumer();
            analytics.RegisterAnalyticsProvider(AnalyticsProviderType.Mineralogy, provider);
            analytics.RegisterAnalyticsConsumer(consumer);
            // The provider is chosen while it is unlicensed, so analytics stays unavailable.
            analytics.SetAnalyticsProvider(AnalyticsProviderType.Mineralogy);
            app.ProjectService.OpenProject(project.FileSystemLocation);
            Assert.False(analytics.IsAvailable);
            provider.RaiseStatusChanged();
            // Being licensed is not enough while health reports Error.
            provider.IsAcquisitionLicensed = true;
            provider.Health = AnalyticsHealthStatus.Error;
            Assert.False(analytics.IsAvailable);
            provider.Health = AnalyticsHealthStatus.Normal;
            provider.RaiseStatusChanged();
            // Across the open and both status changes, the consumer is asked for templates only
            // once.
            Assert.Equal(new object[] { provider }, consumer.Calls);

            // Registering the Noop type again is refused.
            Assert.Throws<ApplicationException>(() => analytics.RegisterAnalyticsProvider(AnalyticsProviderType.Noop, provider));
            // Both consumers keep the default Guid.Empty PluginGuid, so the second registration is
            // refused, and lookup by Guid.Empty finds the first.
            Assert.Throws<ApplicationException>(() => analytics.RegisterAnalyticsConsumer(new Consumer()));
            // Looking up an unknown plug-in Guid throws.
            Assert.Throws<ApplicationException>(() => analytics.GetAnalyticsConsumer(Guid.NewGuid()));
            Assert.Same(consumer, analytics.GetAnalyticsConsumer(Guid.Empty));
        }

        // L16
        [Fact]
        public void AnalyticsLayerData_IsSavedAndReadBackWithItsVisibleProperties()
        {
            var channelGroup = new AnalyticsChannelGroup("Silicates", Guid.NewGuid());
            var properties = new AnalyticsVisibleLayerProperties(new List<IAnalyticsChannelGroup> { channelGroup });
            var channel = Guid.NewGuid();
            properties.AddChannelProperties(channel, new AnalyticsChannelProperties(Element.Si, channelGroup.Guid));
            // The data carries a channel group, Si channel properties tied to that group, and a
            // validation error.
            var data = new AnalyticsLayerData { SampleName = "Sample", SizeFractionWeightPercent = 12.5, AnalyticsVisibleLayerProperties = properties };
            data.ValidationErrors.Add("Missing survey");

            var stream = new MemoryStream();
            Serializer.Serialize(stream, data);
            stream.Position = 0;
            // Written by the data-contract serializer and read through
            // DeserializeWithBinaryFallback.
            var read = Serializer.DeserializeWithBinaryFallback<AnalyticsLayerData>(stream);

            Assert.Equal("Sample", read.SampleName);
            Assert.Equal(12.5, read.SizeFractionWeightPercent);
            // SampleWeight, SkipEdgeParticles and MiningTagsAreValid are expected to read back as
            // 100, true and true.
            Assert.Equal(100, read.SampleWeight);
            Assert.True(read.SkipEdgeParticles);
            Assert.True(read.MiningTagsAreValid);
            var readProperties = (AnalyticsVisibleLayerProperties)read.AnalyticsVisibleLayerProperties;
            Assert.Equal("Silicates", ((AnalyticsChannelGroup)readProperties.ChannelGroups.Single()).DisplayName);
            Assert.Equal(Element.Si, readProperties.ChannelProperties[channel].Element);
            Assert.Equal(channelGroup.Guid, readProperties.ChannelProperties[channel].ChannelGroupGuid);

            var changes = new List<string>();
            // After reading, the nested properties and the validation error list still raise
            // events: the nested change is reported with an "AnalyticsChannelProperties." prefix,
            // and the added error raises MiningTagsAreValidChanged.
            read.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
            read.MiningTagsAreValidChanged += (s, e) => changes.Add("valid");
            readProperties.SelectedChannelGroupGuid = channelGroup.Guid;
            read.ValidationErrors.Add("again");
            Assert.Equal(new[] { "AnalyticsChannelProperties.SelectedChannelGroupGuid", "valid" }, changes);
        }

        [Fact]
        public void AnalyticsLayerData_IsBinarySerializedWithoutItsSubscribers()
        {
            var data = new AnalyticsLayerData { SampleName = "Sample" };
            var changes = new List<string>();
            // The subscriber is a lambda closing over this test's list and is not marked
            // serializable, so the BinaryFormatter call succeeding shows the event's subscribers
            // are left out.
            data.MiningTagsAreValidChanged += (s, e) => changes.Add("valid");

            var stream = new MemoryStream();
            new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(stream, data);
            stream.Position = 0;
            // The binary stream is read back through the same fallback method as a data-contract
            // stream.
            Assert.Equal("Sample", Serializer.DeserializeWithBinaryFallback<AnalyticsLayerData>(stream).SampleName);
        }

        [Fact]
        public void AnalyticsLayerData_CopiesTheDescriptionAndAClonedVisibleProperties()
        {
            var properties = new AnalyticsVisibleLayerProperties { SelectedChannelGroupGuid = Guid.NewGuid() };
            var channel = Guid.NewGuid();
            properties.AddChannelProperties(channel, new AnalyticsChannelProperties(Element.Fe));
            var source = new AnalyticsLayerData { SurveyName = "Survey", FdiDatasetId = Guid.NewGuid(), AnalyticsVisibleLayerProperties = properties };
            var copy = new AnalyticsLayerData();

            // The source's channel is removed after copying; the copy still has it, so CopyFrom
            // cloned the visible properties.
            copy.CopyFrom(source);
            properties.RemoveChannelProperties(channel);

            var copied = (AnalyticsVisibleLayerProperties)copy.AnalyticsVisibleLayerProperties;
            Assert.Equal("Survey", copy.SurveyName);
            // FdiDatasetId is not copied and stays Guid.Empty, while SurveyName and the selected
            // channel group are copied.
            Assert.Equal(Guid.Empty, copy.FdiDatasetId);
            Assert.Equal(properties.SelectedChannelGroupGuid, copied.SelectedChannelGroupGuid);
            Assert.Equal(Element.Fe, copied.ChannelProperties[channel].Element);
            // Adding properties for a channel that already has them throws ArgumentException.
            Assert.Throws<ArgumentException>(() => copied.AddChannelProperties(channel, new AnalyticsChannelProperties(Element.O)));
        }
    }
}
