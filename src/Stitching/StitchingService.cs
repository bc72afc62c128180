/*
 * Wraps the application's stitch manager for tile layers in three ways: it relays the manager's
 * state and completion events as this service's own events once Initialize subscribes, it derives
 * calibration figures from a layer's stored tile registrations, and it builds and queues stitch
 * jobs. The calibration methods find the layer in the current project, fetch its stitching data
 * store, and hold the store's SyncObject while they walk the valid registrations. For each one
 * they compare the measured relative position with the nominal grid offset taken from tile size
 * and overlap, and weight it by the registration's score. Every job path checks CanBeStitched
 * before anything is queued. Services other than the application are resolved from MapsServices on
 * each access.
 */
#nullable disable

namespace Maps.Plugins.Services.Stitching;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

using Rendario.Applications.Perseus.Base.Types;
using Common;
using Common.PerseusBase;
using Common.Services;

using Data;

using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Types;
using Rendario.Types;

using Interfaces.Services;
using Interfaces.Services.AnalyticsService;

using Newtonsoft.Json;

using Point = System.Windows.Point;

/// <summary>
/// Adapts the stitch manager to IStitchingService, so callers work with Interfaces.ITileLayer
/// rather than the project's TileLayer.
/// </summary>
public class StitchingService : IStitchingService
{
    /// <summary>
    /// Supplies the StitchManager, ProcessingJobDirector and PluginContainer used throughout; it is
    /// the only dependency passed in through the constructor.
    /// </summary>
    private readonly IPerseusApplication application;

    /// <summary>
    /// Resolved again on every access, so a service registered after construction is still found.
    /// </summary>
    private Licensing.Interfaces.ILicenseService licenseService => MapsServices.GetService<Licensing.Interfaces.ILicenseService>();

    private IProjectService projectService => MapsServices.GetService<IProjectService>();

    private IAnalyticsService analyticsService => MapsServices.GetService<IAnalyticsService>();

    private IConfigurationProvider configurationProvider => MapsServices.GetService<IConfigurationProvider>();

    public StitchingService(IPerseusApplication application)
    {
        this.application = application;
    }

    /// <summary>
    /// Must run before the relayed events can fire; calling it twice subscribes the handlers twice,
    /// so each manager event would be raised twice.
    /// </summary>
    public void Initialize()
    {
        application.StitchManager.StateChanged += this.StitchManager_StateChanged;
        application.StitchManager.StitchingCompleted += this.StitchManager_StitchingCompleted;
        var autoStitchMonitor = new AutoStitchMonitor();
    }

    /// <summary>
    /// Copies the manager's State into this service's event args, so subscribers never see the
    /// manager's own type.
    /// </summary>
    private void StitchManager_StateChanged(object sender, StateChangedEventArgs args)
    {
        var stitchingStateEvent = new StitchingStateEventArgs { StitchingState = args.State };
        this.StitchingStateChanged?.Invoke(this, stitchingStateEvent);
    }

    /// <summary>
    /// The explicit cast throws InvalidCastException if the output layer does not implement
    /// IMultiChannelVisibleLayer.
    /// </summary>
    private void StitchManager_StitchingCompleted(object sender, StitchingCompletedEventArgs e)
    {
        var stitchingCompletedEvent = new Interfaces.Services.StitchingCompletedEventArgs(e.SourceTileLayer, (IMultiChannelVisibleLayer)e.OutputImageLayer, e.OutputFileName);
        this.StitchingCompleted?.Invoke(this, stitchingCompletedEvent);
    }

    /// <summary>
    /// Raised only by InitiateManualStitching, and only after IsReadyForStitching has passed.
    /// </summary>
    public event EventHandler<InitiateStitchingEventArgs> InitiateManualStitchingRequest;

    public event EventHandler<Interfaces.Services.StitchingCompletedEventArgs> StitchingCompleted;

    public event EventHandler<StitchingStateEventArgs> StitchingStateChanged;

    /// <summary>
    /// Returns the score-weighted mean difference between the measured angle and the nominal grid
    /// angle of each valid registration. The layer lookup and data store are used without null
    /// checks here; CanGetScanRotationOffset tests exactly those conditions.
    /// </summary>
    public Angle GetScanRotationOffset(Interfaces.ITileLayer tileLayer)
    {
        var tileLayerForStitching = this.projectService.CurrentProject.FindLayer(tileLayer.Guid) as TileLayer;
        var dataStore = this.application.StitchManager.GetStitchingDataStore(tileLayerForStitching, this.projectService.CurrentProject.FileSystemLocation, true);

        var angle = Angle.FromRadians(0);
        var totalScore = 0d;

        lock (dataStore.SyncObject)
        {
            // Grid step is tile size times one minus overlap. For example, a width of 1000 px with
            // OverlapX 0.1 gives 900 px between neighbouring tile origins.
            var tileSizeX = dataStore.TileSet.TileSize.Width * (1d - dataStore.TileSet.OverlapX);
            var tileSizeY = dataStore.TileSet.TileSize.Height * (1d - dataStore.TileSet.OverlapY);

            foreach (var registration in dataStore.Registrations)
            {
                if (!registration.IsValid)
                {
                    continue;
                }

                var offsetX = tileSizeX * (registration.Tile.Column - registration.ReferenceTile.Column);
                // Both angles are negated atan2 values. A tile one column to the right of its
                // reference has a nominal offset of (900, 0) and angle 0; a measured position of
                // (900, 9) gives about -0.01 rad, so it adds -0.01 × score.
                var relativePositionAngle = Angle.FromRadians(-Math.Atan2(tileSizeY * (registration.Tile.Row - registration.ReferenceTile.Row), offsetX));
                var offsetAngle = Angle.FromRadians(-Math.Atan2(registration.RelativePosition.Y, registration.RelativePosition.X));
                angle += (offsetAngle - relativePositionAngle) * registration.Score;
                totalScore += registration.Score;
            }
        }

        // Avoids dividing by a zero total score when there are no valid registrations. Angle.Empty
        // then means no rotation could be derived.
        if (Math.Abs(totalScore) > Double.Epsilon)
        {
            return angle / totalScore;
        }

        return Angle.Empty;
    }

    /// <summary>
    /// Returns true only if the layer, its project layer and a data store all exist and at least
    /// one registration is valid. The store is requested without the third argument that the other
    /// lookups pass.
    /// </summary>
    public bool CanGetScanRotationOffset(Interfaces.ITileLayer tileLayer)
    {
        if (tileLayer == null)
        {
            return false;
        }

        var tileLayerForStitching = this.projectService.CurrentProject.FindLayer(tileLayer.Guid) as TileLayer;
        if (tileLayerForStitching == null)
        {
            return false;
        }

        var dataStore = this.application.StitchManager.GetStitchingDataStore(tileLayerForStitching, this.projectService.CurrentProject.FileSystemLocation);
        if (dataStore == null)
        {
            return false;
        }

        lock (dataStore.SyncObject)
        {
            foreach (var registration in dataStore.Registrations)
            {
                if (registration.IsValid)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the score-weighted mean ratio of measured to nominal neighbour distance. A nominal
    /// 900 px with a measured 918 px gives 1.02, so tiles really lie 2% further apart than the grid
    /// assumes.
    /// </summary>
    public double GetHfwCorrection(Interfaces.ITileLayer tileLayer)
    {
        var tileLayerForStitching = this.projectService.CurrentProject.FindLayer(tileLayer.Guid) as TileLayer;
        var dataStore = this.application.StitchManager.GetStitchingDataStore(tileLayerForStitching, this.projectService.CurrentProject.FileSystemLocation, true);

        var hfwMult = 0d;
        var totalScore = 0d;

        lock (dataStore.SyncObject)
        {
            var tileSizeX = dataStore.TileSet.TileSize.Width * (1d - dataStore.TileSet.OverlapX);
            var tileSizeY = dataStore.TileSet.TileSize.Height * (1d - dataStore.TileSet.OverlapY);

            foreach (var registration in dataStore.Registrations)
            {
                if (registration.IsValid)
                {
                    var offsetX = tileSizeX * (registration.Tile.Column - registration.ReferenceTile.Column);
                    var offsetY = tileSizeY * (registration.Tile.Row - registration.ReferenceTile.Row);

                    var tileOffsetLength = Math.Sqrt(offsetX * offsetX + offsetY * offsetY);
                    var relativePositionLength = Math.Sqrt(registration.RelativePosition.X * registration.RelativePosition.X + registration.RelativePosition.Y * registration.RelativePosition.Y);
                    hfwMult += relativePositionLength / tileOffsetLength * registration.Score;
                    totalScore += registration.Score;
                }

                LoggingService.Log.Trace(this, $"Tile Registration: {registration}");
            }
        }

        if (Math.Abs(totalScore) > Double.Epsilon)
        {
            LoggingService.Log.Trace(this, $"Tile Registration: FoV multiplicator = {hfwMult / totalScore}");
            return hfwMult / totalScore;
        }

        // A value of 1 leaves the scale unchanged when no valid score exists.
        return 1d;
    }

    /// <summary>
    /// Finds the largest per-axis disagreement, over all valid registrations, between two
    /// corrections of a position. One applies that registration's own rotation and scale; the other
    /// applies the global averages from GetScanRotationOffset and GetHfwCorrection. The result is
    /// converted from pixels to meters.
    /// </summary>
    public double GetMaxErrorMargin(Interfaces.ITileLayer tileLayer)
    {
        var tileLayerForStitching = this.projectService.CurrentProject.FindLayer(tileLayer.Guid) as TileLayer;
        var dataStore = this.application.StitchManager.GetStitchingDataStore(tileLayerForStitching, this.projectService.CurrentProject.FileSystemLocation, true);

        var maximum = 0d;
        // Both globals are computed before this method takes the lock; each of those calls locks
        // and releases the store by itself.
        var hfwMult = this.GetHfwCorrection(tileLayer);
        var angle = this.GetScanRotationOffset(tileLayer);

        lock (dataStore.SyncObject)
        {
            var tileSizeX = dataStore.TileSet.TileSize.Width * (1d - dataStore.TileSet.OverlapX);
            var tileSizeY = dataStore.TileSet.TileSize.Height * (1d - dataStore.TileSet.OverlapY);

            foreach (var registration in dataStore.Registrations)
            {
                if (registration.IsValid)
                {
                    var offsetX = tileSizeX * (registration.Tile.Column - registration.ReferenceTile.Column);
                    var offsetY = tileSizeY * (registration.Tile.Row - registration.ReferenceTile.Row);

                    var tileOffsetLength = Math.Sqrt(offsetX * offsetX + offsetY * offsetY);
                    var relativePositionLength = Math.Sqrt(registration.RelativePosition.X * registration.RelativePosition.X + registration.RelativePosition.Y * registration.RelativePosition.Y);
                    var relativePositionAngle = Angle.FromRadians(-Math.Atan2(offsetY, offsetX));
                    var offsetAngle = (Angle.FromRadians(-Math.Atan2(registration.RelativePosition.Y, registration.RelativePosition.X)) - relativePositionAngle) * registration.Score;
                    var hfw = relativePositionLength / tileOffsetLength * registration.Score;

                    // Position is expressed in absolute mags.
                    var rotatedPosition = this.RotatePoint(registration.RelativePosition, offsetAngle / registration.Score);

                    // The registration value is scaled by the mag
                    var correctedPosition = new PointF((float)(rotatedPosition.X / (hfw / registration.Score)), (float)(rotatedPosition.Y / (hfw / registration.Score)));

                    // Corrects the same raw position using the averaged rotation and, on the next
                    // line, the averaged scale, so the delta shows how far this registration
                    // departs from the global fit.
                    var scanRotatedPosition = this.RotatePoint(registration.RelativePosition, angle);
                    var calibratedPosition = new PointF((float)(scanRotatedPosition.X / hfwMult), (float)(scanRotatedPosition.Y / hfwMult));

                    var deltaPosition = new PointF(correctedPosition.X - calibratedPosition.X, correctedPosition.Y - calibratedPosition.Y);
                    // Takes the larger absolute axis difference rather than the Euclidean length.
                    // For example, a delta of (2, -3) counts as 3 px.
                    var max = Math.Max(Math.Abs(deltaPosition.X), Math.Abs(deltaPosition.Y));

                    if (maximum < max)
                    {
                        maximum = max;
                    }
                }
            }
        }

        LoggingService.Log.Trace(this, $"Tile Registration: Maximum error margin = {maximum} px");
        // Converts pixels to meters using meters per pixel. For example, 3 px with TileHfw 100 µm
        // across 1000 px gives 3 × 1e-7 = 3e-7 m.
        return maximum * tileLayer.TileHfw.Meters / tileLayer.TilePixelWidth;
    }

    /// <summary>
    /// Returns the score-weighted mean Euclidean distance between each measured offset and its
    /// nominal grid offset, in meters. A nominal offset of (900, 0) against a measured (903, 4)
    /// differs by (3, 4), giving 5 px.
    /// </summary>
    public double GetAverageRelativePositionDiffSize(Interfaces.ITileLayer tileLayer)
    {
        var tileLayerForStitching = this.projectService.CurrentProject.FindLayer(tileLayer.Guid) as TileLayer;
        var dataStore = this.application.StitchManager.GetStitchingDataStore(tileLayerForStitching, this.projectService.CurrentProject.FileSystemLocation, true);

        var positionError = 0d;
        var totalScore = 0d;

        lock (dataStore.SyncObject)
        {
            var tileSizeX = dataStore.TileSet.TileSize.Width * (1d - dataStore.TileSet.OverlapX);
            var tileSizeY = dataStore.TileSet.TileSize.Height * (1d - dataStore.TileSet.OverlapY);

            foreach (var registration in dataStore.Registrations)
            {
                if (registration.IsValid)
                {
                    var offsetX = tileSizeX * (registration.Tile.Column - registration.ReferenceTile.Column);
                    var offsetY = tileSizeY * (registration.Tile.Row - registration.ReferenceTile.Row);

                    var differenceX = registration.RelativePosition.X - offsetX;
                    var differenceY = registration.RelativePosition.Y - offsetY;

                    var relativePositionError = Math.Sqrt(differenceX * differenceX + differenceY * differenceY);
                    positionError += relativePositionError * registration.Score;

                    totalScore += registration.Score;
                }
            }
        }

        // Tests for a strictly positive total, unlike the epsilon test elsewhere; a zero or
        // negative sum of scores returns 0.
        if (totalScore > 0)
        {
            LoggingService.Log.Trace(this, $"Tile Registration: Average relative position size = {positionError / totalScore} px");
            // Scales by TileHfw over TilePixelWidth for both axes, so the vertical part is treated
            // as having the horizontal pixel size.
            return positionError / totalScore * (tileLayer.TileHfw.Meters / tileLayer.TilePixelWidth);
        }

        return 0d;
    }

    /// <summary>
    /// Counts invalid registrations regardless of their score.
    /// </summary>
    public int GetInvalidRegistrationCount(Interfaces.ITileLayer tileLayer)
    {
        TileLayer tileLayerForStitching = this.projectService.CurrentProject.FindLayer(tileLayer.Guid) as TileLayer;
        StitchingDataStore datastore = this.application.StitchManager.GetStitchingDataStore(tileLayerForStitching, this.projectService.CurrentProject.FileSystemLocation, true);
        // Both count methods hold SyncObject while enumerating Registrations, which registration
        // changes while it runs.
        lock (datastore.SyncObject)
        {
            // Where is deferred, so the filter actually runs inside Count on the next line; that
            // is why both must stay inside the lock.
            IEnumerable<TileRegistration> invalidRegistrations = datastore.Registrations.Where(x => !x.IsValid);
            return invalidRegistrations.Count();
        }
    }

    /// <summary>
    /// Counts valid registrations, whatever their score, including registrations with a zero score
    /// that the averaging methods divide by.
    /// </summary>
    public int GetValidRegistrationCount(Interfaces.ITileLayer tileLayer)
    {
        TileLayer tileLayerForStitching = this.projectService.CurrentProject.FindLayer(tileLayer.Guid) as TileLayer;
        StitchingDataStore datastore = this.application.StitchManager.GetStitchingDataStore(tileLayerForStitching, this.projectService.CurrentProject.FileSystemLocation, true);
        lock (datastore.SyncObject)
        {
            IEnumerable<TileRegistration> validRegistrations = datastore.Registrations.Where(x => x.IsValid);
            return validRegistrations.Count();
        }
    }

    /// <summary>
    /// Applies the standard 2D rotation matrix. Rotating (1, 0) by 90° gives (0, 1). The result is
    /// narrowed to float to fit PointF.
    /// </summary>
    private PointF RotatePoint(PointF point, Angle angle)
    {
        var cosa = Math.Cos(angle.Radians);
        var sina = Math.Sin(angle.Radians);

        return new PointF((float)(point.X * cosa - point.Y * sina), (float)(point.X * sina + point.Y * cosa));
    }

    /// <summary>
    /// Availability is the same as for the rotation offset, since both need at least one valid
    /// registration.
    /// </summary>
    public bool CanGetHfwCorrection(Interfaces.ITileLayer tileLayer) => CanGetScanRotationOffset(tileLayer);

    /// <summary>
    /// Does not queue a job; it raises InitiateManualStitchingRequest so a subscriber can start
    /// stitching. It throws InvalidOperationException carrying the readiness reason.
    /// </summary>
    public void InitiateManualStitching(Interfaces.ITileLayer tileLayer)
    {
        if (!IsReadyForStitching(tileLayer, out var reasonNotReady))
        {
            throw new InvalidOperationException(reasonNotReady);
        }

        this.OnInitiateManualStitchingRequest(tileLayer);
    }

    /// <summary>
    /// Reads the stitching settings once and can queue zero, one or two jobs: one into the project
    /// when StitchToProject is set, and one to a file when StitchToFile is set. The two flags are
    /// independent.
    /// </summary>
    public void QueueStitchJob(Interfaces.ITileLayer tileLayer)
    {
        var settings = MapsServices.GetService<IConfigurationService>().GetSettings<IStitchingSettings>();
        if (settings.StitchToProject)
        {
            // Passes a null image directory and target filename, so QueueStitchJob(parameters)
            // uses the project folder and derives a unique layer name in the owner group.
            var parameters = new QueueStitchJobParameters(
                tileLayer,
                null,
                null,
                settings.CropStitchedImage,
                settings.BlendStitchedTiles,
                false,
                true,
                false,
                true,
                true,
                false,
                settings.NormalizeBrightess,
                settings.TargetImagePixelWidth,
                null,
                settings.UseCalculatedPositions);
            this.QueueStitchJob(parameters);
        }

        if (settings.StitchToFile)
        {
            string filenamePrefix = tileLayer.DisplayName + " (stitched)";
            int duplicateNumber = 1;
            PerseusProject project = this.projectService.CurrentProject;
            // The wildcard also matches any longer name that starts with the prefix. For example,
            // if "Scan (stitched).tif" exists, the next try is "Scan (stitched) (2)", then "(3)",
            // until nothing in the project folder starts with the candidate.
            while (Directory.GetDirectories(project.FileSystemLocation, filenamePrefix + "*").Length > 0 ||
                   Directory.GetFiles(project.FileSystemLocation, filenamePrefix + "*.*", SearchOption.TopDirectoryOnly).Length > 0)
            {
                duplicateNumber++;
                filenamePrefix = tileLayer.DisplayName + " (stitched) (" + duplicateNumber + ")";
            }

            // Has no extension, so DetermineFormat later falls through to TIFF when image export
            // is on.
            string targetPath = Path.Combine(project.FileSystemLocation, filenamePrefix);

            var parameters = new QueueStitchJobParameters(
                tileLayer,
                project.FileSystemLocation,
                targetPath,
                settings.CropStitchedImage,
                settings.BlendStitchedTiles,
                false,
                false,
                true,
                true,
                true,
                settings.AddScaleBar,
                settings.NormalizeBrightess,
                settings.TargetImagePixelWidth,
                null,
                settings.UseCalculatedPositions);
            this.QueueStitchJob(parameters);
        }
    }

    /// <summary>
    /// Validates every layer before queuing anything, so one unstitchable layer stops the whole
    /// batch. It then stitches each layer to a common size in targetDirectory.
    /// </summary>
    public void QueueStitchAndAdjustAllJobs(IList<Interfaces.ITileLayer> tileLayers, string targetDirectory)
    {
        // check licensing
        if (!this.licenseService.GetLicense(Licensing.Interfaces.LicenseOptionName.Stitching).IsActivated)
        {
            throw new NotSupportedException("Stitching is not licensed");
        }

        // re-check conditions
        foreach (var tileLayer in tileLayers)
        {
            if (!this.CanBeStitched(tileLayer, out var reasonWhyNot))
            {
                throw new InvalidOperationException("Tile set " + tileLayer.DisplayName + " is not able to be stitched: " + reasonWhyNot + ". All passed tile sets must be valid to stitch all.");
            }
        }

        // find largest tilesets
        var stitchManager = this.application.StitchManager;
        // Width and height take their maxima independently. Layers of 4000×2000 and 3000×5000 give
        // 4000×5000, which can be larger than any single layer.
        var size = new Size(0, 0);
        foreach (var tileSet in tileLayers)
        {
            var stitchedSize = stitchManager.GetStitchedSize(tileSet.GetTileLayerForAdapter());
            if (stitchedSize.Width > size.Width)
            {
                size.Width = stitchedSize.Width;
            }

            if (stitchedSize.Height > size.Height)
            {
                size.Height = stitchedSize.Height;
            }
        }

        LoggingService.Log.Info(this, $"Stitch all adjusting all {tileLayers.Count} tile layers to {size.Width}x{size.Height}");

        // The format is chosen once, from the first layer's bits per pixel, and applied to every
        // file in the batch; the list therefore needs at least one layer.
        var fileExtension = this.application.StitchManager.CanStitchToTiff(size.Width, size.Height, tileLayers[0].PixelFormat.BitsPerPixel) ? "tif" : "raw";

        // stitch to bigger tilesets; a layer whose name was taken by an earlier one (e.g. in another
        // group) gets "(2)", "(3)", … so that no job overwrites another's file
        var filenamePrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tileSet in tileLayers)
        {
            string filenamePrefix = tileSet.DisplayName + " (stitched)";
            // Add returns false when the prefix is already in the set, ignoring case. Two layers
            // named "Overview" become "Overview (stitched).tif" and "Overview (stitched) (2).tif".
            // Only names within this call are compared; existing files in targetDirectory are not
            // checked.
            for (int duplicateNumber = 2; !filenamePrefixes.Add(filenamePrefix); duplicateNumber++)
            {
                filenamePrefix = tileSet.DisplayName + " (stitched) (" + duplicateNumber + ")";
            }

            var targetPath = Path.Combine(targetDirectory, filenamePrefix + "." + fileExtension);
            // Passes the common size as the custom size and no target pixel width, so every output
            // matches the largest extent.
            var parameters = new QueueStitchJobParameters(
                tileSet,
                null,
                targetPath,
                MapsServices.GetService<IConfigurationService>().GetSettings<IStitchingSettings>().CropStitchedImage,
                MapsServices.GetService<IConfigurationService>().GetSettings<IStitchingSettings>().BlendStitchedTiles,
                false,
                true,
                true,
                true,
                false,
                false,
                MapsServices.GetService<IConfigurationService>().GetSettings<IStitchingSettings>().NormalizeBrightess,
                null,
                size,
                MapsServices.GetService<IConfigurationService>().GetSettings<IStitchingSettings>().UseCalculatedPositions);
            this.QueueStitchJob(parameters);
        }
    }

    /// <summary>
    /// Validates, resolves the target file, builds a StitchJob, queues it on the processing job
    /// director and returns it so the caller can track it.
    /// </summary>
    public IJob QueueStitchJob(QueueStitchJobParameters queueStitchJobParameters)
    {
        // Checks CanBeStitched again even when the caller already did, because every entry point
        // here funnels into this method.
        if (!this.CanBeStitched(queueStitchJobParameters.TileLayer, out var reasonNotReady))
        {
            throw new InvalidOperationException(reasonNotReady);
        }

        var tileLayer = queueStitchJobParameters.TileLayer.GetTileLayerForAdapter();
        var project = this.projectService.CurrentProject;
        var imageDirectory = queueStitchJobParameters.ImageDirectory ?? project.FileSystemLocation;
        string targetFilename;
        if (queueStitchJobParameters.TargetFilename == null)
        {
            var owner = project.FindOwnerGroup(tileLayer);
            var filenamePrefix = tileLayer.DisplayName + " (stitched)";
            // GetUniqueLayerName makes the prefix unique within the owner group before it becomes
            // a path inside the image directory.
            filenamePrefix = project.GetUniqueLayerName(owner, filenamePrefix, true);
            var itemPath = PerseusProject.GetProjectFileSystemPath(owner, filenamePrefix);
            targetFilename = Path.Combine(imageDirectory, itemPath);
        }
        else
        {
            targetFilename = queueStitchJobParameters.TargetFilename;
        }

        // Stitches the layer's display plane at its last time frame (TimeFrames - 1).
        var stitchJob = new StitchJob(
            tileLayer,
            tileLayer.DisplayPlane,
            tileLayer.TimeFrames - 1,
            null,
            imageDirectory,
            targetFilename,
            queueStitchJobParameters.ClipBoundaries,
            queueStitchJobParameters.BlendTiles,
            queueStitchJobParameters.NormalizeBrightness,
            queueStitchJobParameters.AddScaleBar)
        {
            EnableScaleBar = queueStitchJobParameters.AddScaleBar,
            UseCalculatedPositions = queueStitchJobParameters.UseCalculatedPositions,
            Flattened = queueStitchJobParameters.Flattened,
            ImportPyramidToProject = queueStitchJobParameters.ImportPyramidToProject,
            ImageFormat = queueStitchJobParameters.ExportToImage ? this.DetermineFormat(targetFilename) : ImageFormat.none,
            WaitForRegistration = true,
        };

        // Optional values are applied only when present, leaving the job's own defaults in place
        // otherwise.
        if (queueStitchJobParameters.TargetImagePixelWidth.HasValue)
        {
            stitchJob.TargetImagePixelWidth = queueStitchJobParameters.TargetImagePixelWidth.Value;
        }

        if (queueStitchJobParameters.CustomSize.HasValue)
        {
            stitchJob.CustomSize = queueStitchJobParameters.CustomSize.Value;
        }

        this.application.ProcessingJobDirector.QueueJob(stitchJob);
        return stitchJob;
    }

    /// <summary>
    /// Uses a case-sensitive suffix test, so "a.raw" gives raw, while "a.RAW" or a name with no
    /// extension gives TIFF.
    /// </summary>
    private ImageFormat DetermineFormat(string targetFilename)
    {
        if (targetFilename.EndsWith("raw"))
        {
            return ImageFormat.raw;
        }

        return ImageFormat.tiff;
    }

    public bool IsReadyForStitching(Interfaces.ITileLayer tileLayer)
    {
        return this.IsReadyForStitching(tileLayer, out _);
    }

    /// <summary>
    /// Adds registration state on top of CanBeStitched. Registration is checked on the override
    /// layer when RegistrationOverrideLayer is set, otherwise on the layer itself, and the reason
    /// text names that registration layer.
    /// </summary>
    public bool IsReadyForStitching(Interfaces.ITileLayer tileLayer, out string reasonNotReady)
    {
        if (!this.CanBeStitched(tileLayer, out reasonNotReady))
        {
            return false;
        }

        TileLayer serviceTileLayer = tileLayer.GetTileLayerForAdapter();
        TileLayer registrationTileLayer = serviceTileLayer.RegistrationOverrideLayer == null
                                              ? serviceTileLayer
                                              : this.projectService.CurrentProject.FindLayer((Guid)serviceTileLayer.RegistrationOverrideLayer) as TileLayer;

        // A negative reference channel index is treated as registration not yet started.
        if (serviceTileLayer.ReferenceChannelIndex < 0)
        {
            reasonNotReady = "Registration has not begun for " + registrationTileLayer.DisplayName + " yet.";
            return false;
        }

        // Each tile is paired by [Column, Row] with the tile at the same position in the
        // registration layer.
        foreach (var tile in serviceTileLayer.Tiles)
        {
            string referenceTileFile = tile.GetImageFilename(serviceTileLayer.ReferenceChannelIndex, serviceTileLayer.ReferencePlane, serviceTileLayer.TimeFrames - 1);
            // A tile blocks readiness only if it is acquired, the reference plane is non-negative,
            // a reference image file name exists for the last time frame, and the matching tile is
            // not registered.
            if (tile.Acquired && serviceTileLayer.ReferencePlane >= 0 && !string.IsNullOrEmpty(referenceTileFile) && !registrationTileLayer.Tiles[tile.Column, tile.Row].RegistrationDetails.IsRegistered)
            {
                reasonNotReady = "Registration has not completed for " + registrationTileLayer.DisplayName + " yet.";
                return false;
            }
        }

        reasonNotReady = null;
        return true;
    }

    private bool IsSupportedPixelFormat(System.Windows.Media.PixelFormat pixelFormat)
    {
        // only 8 and 16 bit gray is supported
        return pixelFormat == System.Windows.Media.PixelFormats.Gray8 ||
               pixelFormat == System.Windows.Media.PixelFormats.Gray16;
    }

    private void OnInitiateManualStitchingRequest(Interfaces.ITileLayer tileLayer)
    {
        this.InitiateManualStitchingRequest?.Invoke(this, new InitiateStitchingEventArgs { TileLayer = tileLayer });
    }

    /// <summary>
    /// Runs the checks in order and reports the first failure. The license comes first; overlap is
    /// read from the interface layer before the adapter is resolved.
    /// </summary>
    public bool CanBeStitched(Interfaces.ITileLayer tileLayer, out string reasonCantStitch)
    {
        if (!this.licenseService.GetLicense(Licensing.Interfaces.LicenseOptionName.Stitching).IsActivated)
        {
            reasonCantStitch = "License does not allow for stitching.";
            return false;
        }

        if (tileLayer.HorizontalOverlap < 0 || tileLayer.VerticalOverlap < 0)
        {
            reasonCantStitch = "Stitching not available for tile sets with negative horizontal or vertical overlap";
            return false;
        }

        TileLayer serviceTileLayer = tileLayer.GetTileLayerForAdapter();
        if (serviceTileLayer == null)
        {
            reasonCantStitch = "Internal error; tile set does not exist.";
            return false;
        }

        var tileLayerManager = this.application.PluginContainer.GetTileLayerManager(tileLayer);
        // A layer with no manager passes this check; only a manager that explicitly refuses blocks
        // stitching.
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

        if (serviceTileLayer.IsLockedByAcquisition())
        {
            reasonCantStitch = "Tile set it locked for acquisition.";
            return false;
        }

        var pixelFormat = tileLayer.PixelFormat;
        if (!this.IsSupportedPixelFormat(pixelFormat))
        {
            reasonCantStitch = $"Tile set pixel format [{pixelFormat}] is not supported; only 8-bit and 16-bit grayscale are supported.";
            return false;
        }

        reasonCantStitch = null;
        return true;
    }

    /// <summary>
    /// Reads the setting on every access, so a change takes effect without restarting.
    /// </summary>
    public bool Autostitch => MapsServices.GetService<IConfigurationService>().GetSettings<IStitchingSettings>().Autostitch;

    /// <summary>
    /// Results are taken to exist exactly when the manager returns a data store, requested here
    /// without the third argument.
    /// </summary>
    public bool HasStitchingResults(Interfaces.ITileLayer tileLayer)
    {
        TileLayer tileLayerForStitching = tileLayer.GetTileLayerForAdapter();
        return this.application.StitchManager.GetStitchingDataStore(tileLayerForStitching, this.projectService.CurrentProject.FileSystemLocation) != null;
    }

    /// <summary>
    /// Throws InvalidOperationException when no data store exists; tileLayer?.DisplayName keeps the
    /// message from failing on a null layer.
    /// </summary>
    public IStitchingResult GetStitchingResult(Interfaces.ITileLayer tileLayer)
    {
        if (!this.HasStitchingResults(tileLayer))
        {
            throw new InvalidOperationException("No stitching data is available for tile layer: " + tileLayer?.DisplayName);
        }

        TileLayer serviceTileLayer = tileLayer.GetTileLayerForAdapter();
        return new StitchingResult(this.application.StitchManager.GetStitchingDataStore(serviceTileLayer, this.projectService.CurrentProject.FileSystemLocation));
    }

    /// <summary>
    /// Delegates to CanvasAnalyzer for the full stitching area of the given tile set.
    /// </summary>
    private Rectangle GetFullRegistrationSize(TileSet stitchingTileSet)
    {
        var analyzer = new CanvasAnalyzer(stitchingTileSet);
        return analyzer.GetFullStitchingArea();
    }

    /// <summary>
    /// Returns the store's registrations without taking SyncObject, which the other readers in this
    /// class hold while they enumerate.
    /// </summary>
    public TileRegistrationCollection GetTileRegistrationCollection(Interfaces.ITileLayer tileLayer)
    {
        TileLayer serviceTileLayer = tileLayer.GetTileLayerForAdapter();
        StitchingDataStore dataStore = this.application.StitchManager.GetStitchingDataStore(serviceTileLayer, this.projectService.CurrentProject.FileSystemLocation, true);
        return dataStore.Registrations;
    }

    /// <summary>
    /// Returns the score-weighted mean signed offset of measured positions from the nominal grid,
    /// per axis. For example, differences of (3, -2) and (1, 0), each with score 1, average to (2,
    /// -1) px.
    /// </summary>
    public (Length Horizontal, Length Vertical) GetAverageShift(Interfaces.ITileLayer tileLayer)
    {
        TileLayer serviceTileLayer = tileLayer.GetTileLayerForAdapter();
        StitchingDataStore dataStore = this.application.StitchManager.GetStitchingDataStore(serviceTileLayer, this.projectService.CurrentProject.FileSystemLocation, true);

        var shiftX = 0d;
        var shiftY = 0d;
        var totalScore = 0d;

        lock (dataStore.SyncObject)
        {
            var tileSizeX = dataStore.TileSet.TileSize.Width * (1d - dataStore.TileSet.OverlapX);
            var tileSizeY = dataStore.TileSet.TileSize.Height * (1d - dataStore.TileSet.OverlapY);

            foreach (var registration in dataStore.Registrations)
            {
                if (registration.IsValid)
                {
                    var offsetX = tileSizeX * (registration.Tile.Column - registration.ReferenceTile.Column);
                    var offsetY = tileSizeY * (registration.Tile.Row - registration.ReferenceTile.Row);

                    var differenceX = registration.RelativePosition.X - offsetX;
                    var differenceY = registration.RelativePosition.Y - offsetY;

                    shiftX += differenceX * registration.Score;
                    shiftY += differenceY * registration.Score;

                    totalScore += registration.Score;
                }

                LoggingService.Log.Trace(this, $"Tile Registration: {registration}");
            }
        }

        // With no valid registrations, or scores summing to zero, there is no shift to average, so
        // no shift is returned instead of dividing by zero.
        if (Math.Abs(totalScore) <= Double.Epsilon)
        {
            return (Length.FromMeters(0), Length.FromMeters(0));
        }

        LoggingService.Log.Trace(this, $"Tile Registration: Shift X in pixels = {shiftX / totalScore}");
        LoggingService.Log.Trace(this, $"Tile Registration: Shift Y in pixels = {shiftY / totalScore}");

        // X is converted with TileHfw over TilePixelWidth and Y with TileVfw over TilePixelHeight,
        // so non-square pixels are handled here.
        return (Length.FromMeters(shiftX / totalScore * tileLayer.TileHfw.Meters / tileLayer.TilePixelWidth), Length.FromMeters(shiftY / totalScore * tileLayer.TileVfw.Meters / tileLayer.TilePixelHeight));
    }
}
