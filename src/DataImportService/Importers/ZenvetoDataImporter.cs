using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common;
using Maps.Common.Services;
using Maps.Common.Types;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;
using Maps.Plugins.Services.DataImportService.Importers.XLEF;
using System.Linq;

namespace Maps.Plugins.Services.DataImportService.Importers {
    /// <summary>
    /// Imports ZENVETO XML files, each of which needs its companion image; selected image files are
    /// mapped to their .zenveto.xml file before reading.
    /// </summary>
    public class ZenvetoDataImporter : BaseImporter, IDataImporter {
        private const string zenvetoFileExtension = ".zenveto.xml";

        private IProgressTracker progressTracker;
        private CancellationToken cancellationToken;
        private DateTime startTime;

        //using property injections will allow us to mock them in unit test
        private IImagePyramidManager imagePyramidManager => MapsServices.GetService<IImagePyramidManager>();

        private readonly Length defaultPixelSize = Length.FromMicrometers(0.129);
        private readonly Length defaultStageX = Length.FromMicrometers(0d);
        private readonly Length defaultStageY = Length.FromMicrometers(0d);
        private readonly Length defaultStageZ = Length.FromMicrometers(0d);

        private readonly Color defaultChannelColor = Colors.White;

        private IDispatcherService dispatcherService => MapsServices.GetService<IDispatcherService>();

        private IDialogService DialogService => MapsServices.GetService<IDialogService>();

        private IZenvetoDataReaderService ZenvetoDataReaderService => MapsServices.GetService<IZenvetoDataReaderService>();

        public EventAggregatorTypes.ImporterType ImporterType => EventAggregatorTypes.ImporterType.Zenveto;

        public List<string> SupportedFileFilters => new List<string> { "ZENVETO File (*.zenveto.xml) |*.zenveto.xml; *.jpg" };

        /// <summary>
        /// Every path must resolve to an existing .zenveto.xml file; one unresolved path rejects
        /// the whole list, and an empty list is accepted.
        /// </summary>
        public bool CanImport(List<string> files) {
            // We cannot import ZENVETO data only. Associated image file are also expected.
            // Currently, we support TIFF and exisging PVI files as associated files.
            foreach (string path in files) {
                if (FindAssociatedZenvetoFile(path) == null) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Progress tracker and token are kept in fields for the helper methods, so one instance
        /// should not run two imports at once.
        /// </summary>
        public IList<Guid> Import(List<string> files, ILayerGroup destGroup, IProgressTracker tracker, CancellationToken cancelToken) {
            var zenvetoFiles = new List<string>();
            var importedImageGuids = new List<Guid>();

            startTime = DateTime.Now;

            // Assume that all other parameters are validated.
            // E.g., destinationGroup has been passed to this function and is not null.
            progressTracker = tracker;
            cancellationToken = cancelToken;

            StartImportLogEntry(files, "Zenveto Importer");

            foreach (string path in files) {
                string zenvetoFile = FindAssociatedZenvetoFile(path);
                if (zenvetoFile == null) {
                    throw new ArgumentException("ZENVETO Data importer cannot import file " + path + ".\r\n" +
                                                "The file format is unexpected.");
                }
                // Picking both an image and its XML, or two images sharing one XML, would
                // otherwise import the same XML twice.
                if (!zenvetoFiles.Contains(zenvetoFile)) {
                    zenvetoFiles.Add(zenvetoFile);
                }
            }

            var numberOfZenvetoFiles = zenvetoFiles.Count;

            for (int i = 0; i < numberOfZenvetoFiles; ++i) {
                // Numbering is 1-based for display, e.g. "(2 of 3".
                OnProgressMessageChanged($"Parsing ZENVETO xml file {zenvetoFiles[i]} ({i + 1} of {numberOfZenvetoFiles}");

                var resultGuidList = Import(zenvetoFiles[i], destGroup);
                importedImageGuids.AddRange(resultGuidList);
            }
            return importedImageGuids;
        }

        private IList<Guid> Import(string file, ILayerGroup destGroup) {
            IList<Guid> resultGuids = null;

            // Parsing runs under the invariant culture so numbers in the XML read the same on
            // every machine; the finally restores the caller's culture even on failure.
            CultureInfo cultureBackup = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try {
                // Only reached when the caller passes no group; an existing root group named
                // "Imported" is reused before a new one is created.
                if (destGroup == null) {
                    destGroup = CreateProjectLayerGroupIfMissing("Imported", destGroup);
                }

                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read)) {
                    resultGuids = ZenvetoDataReaderService.Read(stream, destGroup, Path.GetDirectoryName(file), progressTracker, cancellationToken);
                }
            } catch (Exception ex) {
                Log.Error("Error importing ZENVETO data: " + ex);
                // Wrap Exception Type, so that importer user can catch only one exception type for all importer types
                throw new ImageImportException("Error importing ZENVETO data", ex);
            } finally {
                Thread.CurrentThread.CurrentCulture = cultureBackup;
            }

            // startTime is set once per public Import, so with several files this logs the time
            // elapsed since the whole batch began.
            Log.Info($"Import completed. Time to import: {(DateTime.Now - startTime).TotalSeconds} seconds");
            return resultGuids;
        }

        private string FindAssociatedZenvetoFile(String filePath) {
            if (String.IsNullOrEmpty(filePath)) {
                return null;
            }

            // The extension is checked case-insensitively, and a path ending in .zenveto.xml is
            // returned without checking that it exists.
            if (filePath.ToLower().EndsWith(zenvetoFileExtension)) {
                return filePath;
            }

            // When a user would try to import a .jpg file, use the .zenveto.xml file associated
            // with the .jpg file 
            string assumedZenvetoFile = Path.ChangeExtension(filePath, zenvetoFileExtension);
            if (File.Exists(assumedZenvetoFile)) {
                return assumedZenvetoFile;
            }

            return null;
        }

        /// <summary>
        /// Only root groups are searched by name, yet a new group is created under targetGroup when
        /// that is given.
        /// </summary>
        private ILayerGroup CreateProjectLayerGroupIfMissing(string name, ILayerGroup targetGroup = null) {
            foreach (var layerGroup in layersManagerService.GetRootLayerGroups()) {
                if (layerGroup.DisplayName == name) {
                    return layerGroup;
                }
            }
            return layersManagerService.CreateLayerGroup(name, targetGroup);
        }

        private void CheckCancel() {
            if (cancellationToken.IsCancellationRequested) {
                throw new OperationCanceledException();
            }
        }

        private void OnProgressChanged(float progressPercentage) {
            // Not all message are supplied with a tracker.
            // E.g., a ZENVETO reader which is used for reading multiple ZENVETO file does not use progress tracking
            if (progressTracker != null) {
                progressTracker.UpdateProgress(progressPercentage);
            }
        }

        private void OnProgressMessageChanged(string message) {
            // Not all message are supplied with a tracker.
            // E.g., a ZENVETO reader which is used for reading multiple ZENVETO file does not use progress tracking
            if (progressTracker != null) {
                progressTracker.UpdateMessage(message);
            }
        }
    }
}
