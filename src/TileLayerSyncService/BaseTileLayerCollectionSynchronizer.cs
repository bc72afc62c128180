/*
 * Keeps the tile layers of each sync collection consistent by copying a property change made on
 * one layer to the other layers of its collection. QueueChange filters and queues PropertyChanged
 * events. A 100 ms one-shot timer, restarted on every queued change, then runs ExecuteUpdateQueues
 * once changes pause, so a burst of edits is applied in one pass. Property changes go through the
 * per-type actions in UpdateActionForTypeDictionary, while position changes only call the
 * PositionChanged hook. The queues and the timer are shared under updateLock. The
 * updatingInProgress flag stops the changes made while applying updates from being queued again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using Maps.Common.Services;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;


namespace Maps.Plugins.Services.TileLayerSyncService
{
    public abstract class BaseTileLayerCollectionSynchronizer : ITileLayerCollectionSynchronizer
    {
        private readonly object updateLock = new object();

        /// <summary>
        /// One-shot debounce timer: the constructor turns AutoReset off, and QueueChange stops and
        /// restarts it, so it fires 100 ms after the last queued change, on a thread-pool thread.
        /// </summary>
        private Timer updateTimer = new Timer(TimeSpan.FromMilliseconds(100).TotalMilliseconds);

        /// <summary>
        /// Set while the queues are applied, so that PropertyChanged events raised by the target
        /// layers are not queued back as new changes.
        /// </summary>
        private bool updatingInProgress = false;


        /// <summary>
        /// Maps a property collection type to the action that copies a named property from a source
        /// layer to a target. QueueChange ignores types that are not registered here. The
        /// constructor registers ITileLayer.
        /// </summary>
        protected readonly Dictionary<Type, Action<string, ITileLayer, ITileLayer>> UpdateActionForTypeDictionary =
            new Dictionary<Type, Action<string, ITileLayer, ITileLayer>>();

        /// <summary>
        /// Pending non-position changes: one key per changed layer, collection and type, each
        /// holding the distinct property names changed since the last run.
        /// </summary>
        private readonly Dictionary<PropertyUpdateRequestKey, List<string>> propertyUpdateQueue = new Dictionary<PropertyUpdateRequestKey, List<string>>();

        /// <summary>
        /// Pending position changes, with at most one entry per collection.
        /// </summary>
        private readonly List<UpdateRequestKey> positionUpdateList = new List<UpdateRequestKey>();

        /// <summary>
        /// Property names whose changes are never queued.
        /// </summary>
        protected readonly List<string> PropertyBlackOutList = new List<string>()
        {
            "IsSelected",
            "IsExpanded",
            "DisplayName",
            "ProjectFileSystemPath",
            "HasAcquiredTiles",
            "AllTilesAreAcquired",
            "AcquisitionProgress",
            "Permissions"
        };

        /// <summary>
        /// Properties treated as position changes. They go to positionUpdateList and are ignored
        /// while a layer is being dragged.
        /// </summary>
        protected readonly List<string> PositionWhiteList = new List<string>()
        {
            "Origin",
            "StagePosition",
            "LayerRotation",
            "ScanRotation"
        };

        /// <summary>
        /// Changing any of these calls PhysicalDimensionChanged on each target, after which every
        /// name in this list is copied to the target again.
        /// </summary>
        protected readonly List<string> PhysicalDimensionWhiteList = new List<string>()
        {
            "Width",
            "Height",
            "TileHfw",
            "TotalHfw",
            "TileVfw",
            "TotalVfw",
            "TilePixelHeight",
            "TilePixelWidth",
            "Rows",
            "Columns",
        };

        /// <summary>
        /// Layers per sync collection id. The list passed to CreateNewSyncCollection is stored by
        /// reference, so later changes the caller makes to it show here. The dictionary is cleared
        /// when the current project changes.
        /// </summary>
        protected readonly Dictionary<Guid, List<ITileLayer>> LayerSyncCollections = new Dictionary<Guid, List<ITileLayer>>();

        /// <summary>
        /// True between a layer's DragStarted and DragFinished events. The flag is shared by all
        /// layers of all collections handled by this instance.
        /// </summary>
        private bool layerBeingDragged = false;

        private bool disposed;
        /// <summary>
        /// Identifies the plugin whose layers this synchronizer handles;
        /// TileLayerCollectionSyncService registers synchronizers under it.
        /// </summary>
        public abstract Guid pluginGuid { get; }

        /// <summary>
        /// Keys use reference equality, so QueueChange finds an existing entry by comparing the
        /// collection, the layer Guid and the type itself.
        /// </summary>
        private class PropertyUpdateRequestKey : UpdateRequestKey
        {
            public Type PropertyCollectionType { get; }

            public PropertyUpdateRequestKey(ITileLayer tilelayer, Guid collectionid, Type collectionType) : base(tilelayer, collectionid)
            {
                PropertyCollectionType = collectionType;
            }
        }

        private class UpdateRequestKey
        {
            public ITileLayer TileLayerChanged { get; }

            public Guid CollectionIdToUpdate { get; }

            public UpdateRequestKey(ITileLayer tilelayer, Guid collectionid)
            {
                TileLayerChanged = tilelayer;
                CollectionIdToUpdate = collectionid;
            }
        }

        private ILayersManagerService layersManagerService => MapsServices.GetService<ILayersManagerService>();

        private IDialogService dialogService => MapsServices.GetService<IDialogService>();

        private IProjectManagerService projectManagerService => MapsServices.GetService<IProjectManagerService>();

        /// <summary>
        /// Subscribes to the project and layer services, so those services must be available when a
        /// subclass is constructed. A project change drops all collections, and a removed layer is
        /// taken out of every collection.
        /// </summary>
        protected BaseTileLayerCollectionSynchronizer()
        {
            updateTimer.AutoReset = false;
            updateTimer.Elapsed += UpdateTimerFinished;
            projectManagerService.CurrentProjectChanged += (sender, args) =>
            {
                LayerSyncCollections.Clear();
            };
            layersManagerService.LayerRemoved += (sender, args) =>
            {
                RemoveLayerFromCollections(args.Layer);
            };
            UpdateActionForTypeDictionary.Add(typeof(ITileLayer), UpdateTileLayer);
        }


        /// <summary>
        /// Copies one named property from source to target; names with no case here, such as Width
        /// or Height, do nothing. Pixel width and height go through SetScanResolution, and the
        /// target keeps its other dimension.
        /// </summary>
        private void UpdateTileLayer(string propertyChanged, ITileLayer source, ITileLayer target)
        {
            switch (propertyChanged)
            {
                case "Columns":
                    target.Columns = source.Columns;
                    break;
                case "Rows":
                    target.Rows = source.Rows;
                    break;
                case "Planes":
                    target.Planes = source.Planes;
                    break;
                case "PlaneSpacing":
                    target.PlaneSpacing = source.PlaneSpacing;
                    break;
                case "FirstPlaneDistance":
                    target.FirstPlaneDistance = source.FirstPlaneDistance;
                    break;
                case "ReferencePlaneIndex":
                    target.ReferencePlaneIndex = source.ReferencePlaneIndex;
                    break;
                case "DisplayPlaneIndex":
                    target.DisplayPlaneIndex = source.DisplayPlaneIndex;
                    break;
                case "FirstPlaneIndex":
                    target.FirstPlaneIndex = source.FirstPlaneIndex;
                    break;
                case "PlanesUnaligned":
                    target.PlanesUnaligned = source.PlanesUnaligned;
                    break;
                case "TimeFrames":
                    target.TimeFrames = source.TimeFrames;
                    break;
                case "HorizontalOverlap":
                    target.HorizontalOverlap = source.HorizontalOverlap;
                    break;
                case "VerticalOverlap":
                    target.VerticalOverlap = source.VerticalOverlap;
                    break;
                case "TileHfw":
                    target.TileHfw = source.TileHfw;
                    break;
                case "TotalHfw":
                    target.TotalHfw = source.TotalHfw;
                    break;
                case "Origin":
                    target.Origin = source.Origin;
                    break;
                case "ScanRotation":
                    target.ScanRotation = source.ScanRotation;
                    break;
                case "TilePixelWidth":
                    target.SetScanResolution(source.TilePixelWidth, target.TilePixelHeight);
                    break;
                case "TilePixelHeight":
                    target.SetScanResolution(target.TilePixelWidth, source.TilePixelHeight);
                    break;
                case "PixelFormat":
                    target.PixelFormat = source.PixelFormat;
                    break;
                case "ReferenceChannelIndex":
                    target.ReferenceChannelIndex = source.ReferenceChannelIndex;
                    break;
                case "SuspendTileUpdates":
                    target.SuspendTileUpdates = source.SuspendTileUpdates;
                    break;
                case "AutoHistogramEqualization":
                    target.AutoHistogramEqualization = source.AutoHistogramEqualization;
                    break;
                case "AcquisitionProgress":
                    target.AcquisitionProgress = source.AcquisitionProgress;
                    break;
                case "TileAcquisitionOrder":
                    target.TileAcquisitionOrder = source.TileAcquisitionOrder;
                    break;
                case "MaskShape":
                    target.MaskShape = source.MaskShape;
                    break;
            }
        }

        /// <summary>
        /// Stores the list under a new Guid and subscribes each layer to change events; later calls
        /// refer to the collection by the returned id.
        /// </summary>
        public Guid CreateNewSyncCollection(List<ITileLayer> layersToSync)
        {
            Guid newgroupid = Guid.NewGuid();
            LayerSyncCollections.Add(newgroupid, layersToSync);
            foreach (ITileLayer layer in layersToSync)
            {
                SetupTileLayer(layer, newgroupid);
            }

            return newgroupid;
        }

        /// <summary>
        /// Throws if the id is unknown. Adding a layer that is already in the collection does
        /// nothing, so its events are not subscribed twice.
        /// </summary>
        public void AddLayerToSyncCollection(Guid syncCollectionId, ITileLayer layer)
        {

            if (!LayerSyncCollections.ContainsKey(syncCollectionId))
            {
                throw new Exception("desired synchronizer group doesn't exist");
            }

            if (!LayerSyncCollections[syncCollectionId].Contains(layer))
            {
                LayerSyncCollections[syncCollectionId].Add(layer);
                SetupTileLayer(layer, syncCollectionId);
            }
        }

        /// <summary>
        /// The handlers capture collectionId, so a layer that belongs to two collections gets one
        /// handler per collection and each of its changes is queued for both.
        /// </summary>
        protected virtual void SetupTileLayer(ITileLayer tileLayer, Guid collectionId)
        {
            InitialSetupForTileset(tileLayer);


            tileLayer.DragStarted += (sender, args) =>
            {
                layerBeingDragged = true;
            };
            tileLayer.DragFinished += (sender, args) =>
            {
                layerBeingDragged = false;
            };

            tileLayer.PropertyChanged += (sender, args) =>
            {
                QueueChange(tileLayer, collectionId, typeof(ITileLayer), args.PropertyName);
            };
        }

        /// <summary>
        /// Hook called for each target layer without acquired tiles when a queued position change
        /// is applied; it does nothing here.
        /// </summary>
        protected virtual void PositionChanged(ITileLayer tileLayer)
        {
        }

        /// <summary>
        /// Hook called for each target and each physical-dimension property copied to it, before
        /// the full dimension copy; it does nothing here.
        /// </summary>
        protected virtual void PhysicalDimensionChanged(ITileLayer changed)
        {
        }

        /// <summary>
        /// Hook run for each layer as it joins a collection, before its events are subscribed; it
        /// does nothing here.
        /// </summary>
        protected virtual void InitialSetupForTileset(ITileLayer tileLayer)
        {
        }



        /// <summary>
        /// Ignores blacked-out names, unregistered types, events raised while the queues are being
        /// applied, and position changes during a drag.
        /// </summary>
        protected void QueueChange(ITileLayer layerChanged, Guid collectionId, Type propertyCollectionType, string propertyName)
        {
            if (PropertyBlackOutList.Contains(propertyName) || !UpdateActionForTypeDictionary.ContainsKey(propertyCollectionType) || updatingInProgress || (PositionWhiteList.Contains(propertyName) && layerBeingDragged))
            {
                return;
            }


            lock (updateLock)
            {
                // Stopping here and starting the timer again at the end of the lock restarts the
                // 100 ms wait, so updates run only after changes pause.
                updateTimer?.Stop();
                if (PositionWhiteList.Contains(propertyName))
                {
                    UpdateRequestKey key = new UpdateRequestKey(layerChanged, collectionId);
                    // Only the first position change per collection is kept, so if another layer
                    // of that collection moves before the timer fires, the first layer stays the
                    // source.
                    if (positionUpdateList.FirstOrDefault((existingKey) => existingKey.CollectionIdToUpdate == key.CollectionIdToUpdate) == null)
                    {
                        positionUpdateList.Add(key);
                    }
                }
                else
                {
                    PropertyUpdateRequestKey key = new PropertyUpdateRequestKey(layerChanged, collectionId, propertyCollectionType);

                    // For example, Rows and then Columns changed on layer A queue one key holding
                    // [Rows, Columns], and a repeated Rows change is not added again.
                    if (propertyUpdateQueue.Keys.FirstOrDefault((existingKey) => existingKey.CollectionIdToUpdate == key.CollectionIdToUpdate
                    && existingKey.TileLayerChanged.Guid == key.TileLayerChanged.Guid
                    && existingKey.PropertyCollectionType == key.PropertyCollectionType) != null)
                    {
                        PropertyUpdateRequestKey keyExisting = propertyUpdateQueue.Keys.First((existingKey) => existingKey.CollectionIdToUpdate == key.CollectionIdToUpdate
                        && existingKey.TileLayerChanged.Guid == key.TileLayerChanged.Guid
                        && existingKey.PropertyCollectionType == key.PropertyCollectionType);
                        List<string> existingList = propertyUpdateQueue[keyExisting];
                        if (!existingList.Contains(propertyName))
                        {
                            existingList.Add(propertyName);
                        }
                    }
                    else
                    {
                        propertyUpdateQueue.Add(key, new List<string> { propertyName });
                    }
                }

                updateTimer?.Start();
            }
        }

        private void UpdateTimerFinished(object sender, ElapsedEventArgs e)
        {
            ExecuteUpdateQueues();
        }

        /// <summary>
        /// Runs on the timer thread; holding updateLock keeps QueueChange from altering the queues
        /// while they are iterated.
        /// </summary>
        private void ExecuteUpdateQueues()
        {
            lock (updateLock)
            {
                using (Maps.Plugins.Services.Properties.Performance.Log("Synchronizing tile layer collection"))
                    try
                    {
                        updatingInProgress = true;
                        int totalActionCount = propertyUpdateQueue.Count + positionUpdateList.Count;
                        // Two property keys and one position key give about 33.3 percent per
                        // action, which is then split by property and by layer.
                        double percentPerAction = 100d / totalActionCount;
                        double currentPercent = 0;

                        foreach (KeyValuePair<PropertyUpdateRequestKey, List<string>> keyValuePair in propertyUpdateQueue)
                        {
                            ITileLayer changedLayer = keyValuePair.Key.TileLayerChanged;
                            Guid collectionId = keyValuePair.Key.CollectionIdToUpdate;
                            Type type = keyValuePair.Key.PropertyCollectionType;
                            List<string> properties = keyValuePair.Value;

                            Action<string, ITileLayer, ITileLayer> actionforModifiedProperty = UpdateActionForTypeDictionary[type];
                            List<ITileLayer> layersToUpdate = GetOtherLayersFromSyncGroup(changedLayer, collectionId);
                            bool physicalDimensionChanged = false;
                            double percentPerLayer = percentPerAction / properties.Count;
                            // A change from a layer that already has acquired tiles is not copied;
                            // instead that layer loses the Manipulating permission. Targets with
                            // acquired tiles are skipped too.
                            if (!changedLayer.HasAcquiredTiles)
                            {
                                foreach (string property in properties)
                                {
                                    foreach (ITileLayer layer in layersToUpdate)
                                    {
                                        if (!layer.HasAcquiredTiles)
                                        {
                                            actionforModifiedProperty.Invoke(property, changedLayer, layer);
                                            if (PhysicalDimensionWhiteList.Contains(property))
                                            {
                                                PhysicalDimensionChanged(layer);
                                                physicalDimensionChanged = true;
                                            }
                                        }

                                        double percentToAdd = percentPerLayer / layersToUpdate.Count;
                                        currentPercent += percentToAdd;
                                    }
                                }

                                // After the per-property copies, every physical-dimension property
                                // is copied again to each target without acquired tiles, so all of
                                // them match the source, not only the changed ones.
                                if (physicalDimensionChanged)
                                {
                                    foreach (ITileLayer layer in layersToUpdate)
                                    {
                                        if (!layer.HasAcquiredTiles)
                                        {
                                            EnsurePhysicalDimensionsMatch(changedLayer, layer);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // XOR with All leaves every flag of All except Manipulating,
                                // provided All includes Manipulating.
                                changedLayer.Permissions = LayerPermission.All ^ LayerPermission.Manipulating;
                            }

                        }
                        if (positionUpdateList.Count > 0)
                        {
                            foreach (UpdateRequestKey key in positionUpdateList)
                            {
                                ITileLayer changedLayer = key.TileLayerChanged;
                                Guid collectionId = key.CollectionIdToUpdate;
                                List<ITileLayer> layersToUpdate = GetOtherLayersFromSyncGroup(changedLayer, collectionId);
                                // No property values are copied for position changes; each target
                                // without acquired tiles is only passed to PositionChanged.
                                double percentPerLayer = percentPerAction / layersToUpdate.Count;
                                if (!changedLayer.HasAcquiredTiles)
                                {
                                    foreach (ITileLayer layer in layersToUpdate)
                                    {
                                        if (!layer.HasAcquiredTiles)
                                        {
                                            PositionChanged(layer);
                                            currentPercent += percentPerLayer;
                                        }
                                    }
                                }
                                else
                                {
                                    changedLayer.Permissions = LayerPermission.All ^ LayerPermission.Manipulating;
                                }
                            }
                        }
                    }
                    catch (ArgumentException e)
                    {
                        // Errors are logged and not rethrown. The finally block clears both queues
                        // either way, so changes that failed are dropped rather than retried.
                        Log.Error("error syncing properties", e);
                    }
                    catch (Exception e)
                    {
                        Log.Error("error trying to update tile set array", e);
                    }
                    finally
                    {
                        updatingInProgress = false;
                        propertyUpdateQueue.Clear();
                        positionUpdateList.Clear();
                    }
            }
        }

        /// <summary>
        /// Keeps only the layers that the layers manager can still find by Guid.
        /// </summary>
        private List<ITileLayer> RemoveMissingLayers(List<ITileLayer> collectionToCheck)
        {
            List<ITileLayer> cleanList = new List<ITileLayer>();

            foreach (ITileLayer layer in collectionToCheck)
            {
                if (layersManagerService.FindLayer(layer.Guid) != null)
                {
                    cleanList.Add(layer);
                }
            }

            return cleanList;
        }

        /// <summary>
        /// Called from the LayerRemoved handler. Layers that are not tile layers are ignored, and
        /// collections left empty stay in the dictionary.
        /// </summary>
        private void RemoveLayerFromCollections(ILayer layer)
        {
            if (layer is ITileLayer toRemove)
            {
                foreach (KeyValuePair<Guid, List<ITileLayer>> keyValuePair in LayerSyncCollections)
                {
                    if (keyValuePair.Value.Contains(toRemove))
                    {
                        keyValuePair.Value.Remove(toRemove);
                    }
                }
            }
        }

        private void EnsurePhysicalDimensionsMatch(ITileLayer source, ITileLayer target)
        {
            foreach (string propertyName in PhysicalDimensionWhiteList)
            {
                UpdateTileLayer(propertyName, source, target);
            }
        }

        private List<ITileLayer> GetOtherLayersFromSyncGroup(ITileLayer layerChanged, Guid collectionId)
        {
            // Works on a copy, so removing the source layer and missing layers leaves the stored
            // list unchanged. Throws KeyNotFoundException if the collection id is gone, for
            // example after a project change; the general catch in ExecuteUpdateQueues logs it.
            List<ITileLayer> layersToUpdate = LayerSyncCollections[collectionId].ToList();
            layersToUpdate.Remove(layerChanged);
            layersToUpdate = RemoveMissingLayers(layersToUpdate);
            return layersToUpdate;
        }

        public void Dispose()
        {
            // The disposed flag makes repeated calls do nothing. The timer is nulled, which the
            // null-conditional timer calls in QueueChange allow for.
            if (disposed == false)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                updateTimer?.Dispose();
                updateTimer = null;
            }
        }

        ~BaseTileLayerCollectionSynchronizer()
        {
            // Passes false, so finalization releases nothing.
            OnDispose(false);
        }
    }
}
