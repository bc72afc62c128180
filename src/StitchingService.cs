/*
 * Provides stitching operations on plugin tile layers by mapping each ITileLayer adapter to the
 * host's project layer and its stitching data store. CanBeStitched is the shared gate;
 * IsReadyForStitching adds a registration check, and both queuing and manual stitching pass
 * through one of them first. QueueStitchJob turns parameters into a StitchJob on the host's job
 * director. QueueStitchAndAdjustAllJobs first sizes every layer to the largest registration area
 * so the outputs share one canvas. GetOffset derives a rotation angle from a tile position read
 * under the data store's lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Types;
using Maps.Common;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Adapters;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.LicenseService;
using Maps.Plugins.Services.Properties;
using StitchingDataStore = Rendario.Applications.Perseus.Interfaces.StitchingDataStore;
using TileData = Rendario.Applications.Perseus.Project.TileData;
using TileLayer = Rendario.Applications.Perseus.Project.TileLayer;

namespace Maps.Plugins.Services
{
    public class StitchingService : IStitchingService
    {
        public StitchingService(IPerseusApplication application)
        {
            this.application = application;
        }

        /// <summary>
        /// Each service is resolved from MapsServices on every access.
        /// </summary>
        private ILicenseService licenseService
        {
            get
            {
                return MapsServices.GetService<ILicenseService>();
            }
        }

        private IDialogService dialogService
        {
            get
            {
                return MapsServices.GetService<IDialogService>();
            }
        }

        private IProjectService projectService
        {
            get
            {
                return MapsServices.GetService<IProjectService>();
            }
        }

        /// <summary>
        /// Empty because every dependency is looked up when needed.
        /// </summary>
        public void Initialize()
        {
        }

        private readonly IPerseusApplication application;

        /// <summary>
        /// Does none of CanGetOffset's null or tile checks, so callers should confirm CanGetOffset
        /// first.
        /// </summary>
        public Angle GetOffset(ITileLayer tileLayer)
        {
            TileLayer appTileLayer = projectService.CurrentProject.FindLayer(tileLayer.Guid) as TileLayer;
            StitchingDataStore dataStore = application.StitchManager.GetStitchingDataStore(appTileLayer, projectService.CurrentProject.FileSystemLocation, true);

            // Reads the tile set under the store's SyncObject, the same lock CanGetOffset takes.
            lock (dataStore.SyncObject)
            {
                TileSet tileSet = dataStore.TileSet;
                // Row 0 and column Columns-1 are the top-right tile of the grid; with a single
                // column that is the origin tile at X 0, which shows no skew.
                PointF position = tileSet.Tiles[0, (int)tileLayer.Columns - 1].Position;

                // The angle is minus the arctangent of Y over X. Example: position (1000, 10)
                // gives -atan(0.01), about -0.01 radians. An X of 0 short-circuits to Angle.Empty
                // without dividing.
                Angle offset = position.X == 0 ? Angle.Empty : Angle.FromRadians(-Math.Atan(position.Y / position.X));

                return offset;
            }
        }

        /// <summary>
        /// Returns false rather than throwing for a null layer, a layer not found in the current
        /// project, no data store, or a top-right tile that is absent or has no position.
        /// </summary>
        public bool CanGetOffset(ITileLayer tileLayer)
        {
            if (tileLayer == null)
            {
                return false;
            }

            TileLayer appTileLayer = projectService.CurrentProject.FindLayer(tileLayer.Guid) as TileLayer;

            if (appTileLayer == null)
            {
                return false;
            }

            // Passes false as the last argument where GetOffset passes true, and treats a null
            // store as no offset.
            StitchingDataStore dataStore = application.StitchManager.GetStitchingDataStore(appTileLayer, projectService.CurrentProject.FileSystemLocation, false);

            if (dataStore == null)
            {
                return false;
            }

            lock (dataStore.SyncObject)
            {
                TileSet tileSet = dataStore.TileSet;

                if (tileSet.HasTile(0, (int)tileLayer.Columns - 1))
                {
                    return tileSet.Tiles[0, (int)tileLayer.Columns - 1].HasPosition;
                }

                return false;
            }
        }

        /// <summary>
        /// Does not stitch by itself: once the readiness checks pass, it only raises
        /// InitiateManualStitchingRequest for a subscriber to handle. A failed check throws
        /// InvalidOperationException carrying the reason.
        /// </summary>
        public void InitiateManualStitching(ITileLayer tileLayer)
        {
            string invalidityReason;
            if (!IsReadyForStitching(tileLayer, out invalidityReason))
            {
                throw new InvalidOperationException(invalidityReason);
            }

            OnInitiateManualStitchingRequest(tileLayer);
        }

        public void QueueStitchJob(ITileLayer tileLayer)
        {
            // With a null target filename, QueueStitchJob builds the file path from the project
            // and layer name, and the null size leaves out a custom size.
            var queueStitchJobParameters = new QueueStitchJobParameters(tileLayer, null, null, true, true, false, true, false, true, true, null);

            QueueStitchJob(queueStitchJobParameters);
        }

        /// <summary>
        /// All or nothing: the license and every layer are checked before any job is queued, so one
        /// layer that cannot be stitched throws and nothing is queued.
        /// </summary>
        public void QueueStitchAndAdjustAllJobs(IList<ITileLayer> tileLayers, bool autoStart, string targetDirectory)
        {
            if (!licenseService.IsLicensed(LicenseOptionName.Stitching))
            {
                throw new NotSupportedException("Stitching is not licensed");
            }

            foreach (ITileLayer tileLayer in tileLayers)
            {
                string reasonCantStitch;
                if (!CanBeStitched(tileLayer, out reasonCantStitch))
                {
                    throw new InvalidOperationException(String.Format("Tile set {0} is not able to be stitched: {1}. All passed tile sets must be valid to stitch all.", tileLayer.DisplayName, reasonCantStitch));
                }
            }

            var stitchManager = application.StitchManager;

            // The common size is the per-axis maximum over all layers. Example: areas of 1200x800
            // and 1000x900 give 1200x900, which every job then gets as its custom size.
            Size finalRegistrationSize = new Size(0, 0);

            foreach (ITileLayer tsAdapter in tileLayers)
            {
                TileLayer tileLayer = Adapters.Adapters.GetTileLayerForAdapter(tsAdapter);
                var stitchingDataStore = stitchManager.GetStitchingDataStore(tileLayer, projectService.CurrentProject.FileSystemLocation, true);
                var tileSetSize = GetFullRegistrationSize(stitchingDataStore.TileSet);

                if (tileSetSize.Width > finalRegistrationSize.Width)
                {
                    finalRegistrationSize.Width = tileSetSize.Width;
                }

                if (tileSetSize.Height > finalRegistrationSize.Height)
                {
                    finalRegistrationSize.Height = tileSetSize.Height;
                }
            }

            Log.Info($"Stitch all adjusting all {tileLayers.Count} tile layers to {finalRegistrationSize.Width}x{finalRegistrationSize.Height}");

            // Ordinal and case-insensitive, so "Scan" and "scan" yield the same prefix and the
            // second one gets a number.
            var filenamePrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ITileLayer tileLayer in tileLayers)
            {
                // Output is named after the layer's display name; a name taken by an earlier layer
                // (e.g. in another group) gets "(2)", "(3)", ... so that no job overwrites another's file.
                string filenamePrefix = $"{tileLayer.DisplayName} (stitched)";
                // Add returns false for a name already taken, so the loop retries with higher
                // numbers; the Add that succeeds also records the numbered name. Example: a third
                // "Scan" fails on the plain name and "(2)", then takes "(3)".
                for (int duplicateNumber = 2; !filenamePrefixes.Add(filenamePrefix); duplicateNumber++)
                {
                    filenamePrefix = $"{tileLayer.DisplayName} (stitched) ({duplicateNumber})";
                }

                // The file name comes from the plugin layer's DisplayName, not from the unique
                // layer name that QueueStitchJob computes.
                string targetFilename = Path.Combine(targetDirectory, $"{filenamePrefix}.tif");

                // Each batch job gets the shared registration size and the caller's autoStart
                // value.
                var queueStitchJobParameters = new QueueStitchJobParameters(tileLayer, 
                                                                            null,
                                                                            targetFilename, 
                                                                            false,
                                                                            false,
                                                                            false, 
                                                                            false, 
                                                                            true, 
                                                                            true,
                                                                            autoStart, 
                                                                            finalRegistrationSize);

                QueueStitchJob(queueStitchJobParameters);
            }
        }

        /// <summary>
        /// Rechecks CanBeStitched even when the caller already did, then looks up the owner group
        /// so the "(stitched)" layer name can be made unique within that group.
        /// </summary>
        public IJob QueueStitchJob(QueueStitchJobParameters queueStitchJobParameters)
        {
            string reasonCantStitch;
            if (!CanBeStitched(queueStitchJobParameters.TileLayer, out reasonCantStitch))
            {
                throw new InvalidOperationException(reasonCantStitch);
            }

            TileLayer appTileLayer = Adapters.Adapters.GetTileLayerForAdapter(queueStitchJobParameters.TileLayer);
            PerseusProject perseusProject = projectService.CurrentProject;

            var ownerGroup = perseusProject.FindOwnerGroup(appTileLayer, false);

            string stitchedLayerName = string.Format("{0} (stitched)", appTileLayer.DisplayName);
            stitchedLayerName = perseusProject.GetUniqueLayerName(ownerGroup, stitchedLayerName);

            string layerPath = PerseusProject.GetProjectFileSystemPath(ownerGroup, stitchedLayerName);

            // A null ImageDirectory falls back to the project folder. A null TargetFilename falls
            // back to that folder combined with the owner group path of the stitched layer name.
            string imageDirectory = queueStitchJobParameters.ImageDirectory ?? perseusProject.FileSystemLocation;
            string targetFilename = queueStitchJobParameters.TargetFilename ?? System.IO.Path.Combine(imageDirectory, layerPath);

            // Stitches the layer's display plane at its last time frame (TimeFrames - 1).
            StitchJob stitchJob = new StitchJob(appTileLayer, appTileLayer.DisplayPlane, appTileLayer.TimeFrames - 1, null, imageDirectory, targetFilename, queueStitchJobParameters.ClipBoundaries, queueStitchJobParameters.BlendTiles, false);
            stitchJob.Flattened = queueStitchJobParameters.Flattened;
            stitchJob.ImportPyramidToProject = queueStitchJobParameters.ImportPyramidToProject;
            stitchJob.ImageFormat = queueStitchJobParameters.ExportToTiff ? ImageFormat.Tiff : ImageFormat.Jpg;

            // Set on every job regardless of the parameters.
            stitchJob.WaitForRegistration = true;
            if (queueStitchJobParameters.CustomSize.HasValue)
            {
                stitchJob.CustomSize = queueStitchJobParameters.CustomSize.Value;
            }

            // Idle state is read before queuing because queuing changes it. Start runs only if the
            // director had no jobs and Autorun is set, so this method never restarts a busy
            // director.
            var jobWasIdle = application.JobDirector.IdleWithNoJobs;
            application.JobDirector.QueueJob(stitchJob);

            if (jobWasIdle && queueStitchJobParameters.Autorun)
            {
                application.JobDirector.Start();
            }

            return stitchJob;
        }

        /// <summary>
        /// Same checks as the overload below, with the reason discarded.
        /// </summary>
        public bool IsReadyForStitching(ITileLayer tileLayer)
        {
            string reasonNotReady;
            return IsReadyForStitching(tileLayer, out reasonNotReady);
        }

        public bool IsReadyForStitching(ITileLayer tileLayer, out string reasonNotReady)
        {
            string reasonCantStitch;
            if (!CanBeStitched(tileLayer, out reasonCantStitch))
            {
                reasonNotReady = reasonCantStitch;
                return false;
            }

            TileLayer appTileLayer = Adapters.Adapters.GetTileLayerForAdapter(tileLayer);

            // Not ready while any acquired tile that has an image for the reference channel,
            // reference plane and last time frame is still unregistered. A negative ReferencePlane
            // skips the check for every tile.
            foreach (TileData tile in appTileLayer.Tiles)
            {
                if (tile.Acquired && appTileLayer.ReferencePlane >= 0 && !string.IsNullOrEmpty(tile.GetImageFilename(appTileLayer.ReferenceChannelIndex, appTileLayer.ReferencePlane, appTileLayer.TimeFrames - 1)) && !tile.RegistrationDetails.IsRegistered)
                {
                    reasonNotReady = $"Registration has not completed for {tileLayer.DisplayName} yet.";
                    return false;
                }
            }

            reasonNotReady = null;
            return true;
        }

        public event EventHandler<InitiateStitchingEventArgs> InitiateManualStitchingRequest;

        private void OnInitiateManualStitchingRequest(ITileLayer tileLayer)
        {
            InitiateManualStitchingRequest?.Invoke(this, new InitiateStitchingEventArgs { TileLayer = tileLayer });
        }

        /// <summary>
        /// Checks run in a fixed order and only the first failure is reported: license,
        /// non-negative overlaps, existing host layer, plugin support, acquired tiles, then
        /// acquisition lock.
        /// </summary>
        public bool CanBeStitched(ITileLayer tileLayer, out string reasonCantStitch)
        {
            if (!licenseService.IsLicensed(LicenseOptionName.Stitching))
            {
                reasonCantStitch = "License does not allow for stitching.";
                return false;
            }

            if (tileLayer.HorizontalOverlap < 0.0 || tileLayer.VerticalOverlap < 0.0)
            {
                reasonCantStitch = "Stitching not available for tile sets with negative horizontal or vertical overlap";
                return false;
            }

            TileLayer appLayer = Adapters.Adapters.GetTileLayerForAdapter(tileLayer);
            if (appLayer == null)
            {
                reasonCantStitch = "Internal error; tile set does not exist.";
                return false;
            }

            var tileLayerManager = application.PluginContainer.GetTileLayerManager(tileLayer);

            // A layer without a tile layer manager passes this check.
            if (tileLayerManager != null && !tileLayerManager.IsStitchingSupported(tileLayer))
            {
                reasonCantStitch = "Tile set is not stitchable.";
                return false;
            }

            if (!tileLayer.HasAcquiredTiles)
            {
                reasonCantStitch = "Tile set has no acquired tiles.";
                return false;
            }

            if (appLayer.IsLockedByAcquisition())
            {
                reasonCantStitch = "Tile set it locked for acquisition.";
                return false;
            }

            reasonCantStitch = null;
            return true;
        }

        /// <summary>
        /// Read fresh from configuration on each access.
        /// </summary>
        public bool Autostitch
        {
            get
            {
                return MapsServices.GetService<IConfigurationService>().GetSettings<IStitchingSettings>().Autostitch;
            }
        }

        /// <summary>
        /// Returns a Rectangle from CanvasAnalyzer; the batch sizing uses only its Width and
        /// Height.
        /// </summary>
        private Rectangle GetFullRegistrationSize(TileSet stitchingTileSet)
        {
            var canvasAnalyzer = new CanvasAnalyzer(stitchingTileSet);

            return canvasAnalyzer.GetFullStitchingArea();
        }
    }
}
