namespace Maps.Plugins.Services.DataImportService
{
    using System;
    using System.Collections.Generic;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services.DataImportService;
    using Maps.Plugins.Services.DataImportService.Importers;

    using EventAggregatorTypes = Maps.Common.EventAggregatorTypes;

    /// <summary>
    /// The Data import service.
    /// </summary>
    public class DataImportService : IDataImportService
    {
        /// <summary>
        ///     Whether or not an import is currently in progress.
        /// </summary>
        public bool ImportInProgress { get; private set; }

        /// <summary>
        ///     Event is raised every time another import is started or finished.
        ///     The bool parameter is false if an import just finished and true if an import just started.
        /// </summary>
        public event EventHandler<bool> ImportInProgressChanged;

        /// <summary>
        /// All registered data importers.
        /// </summary>
        private readonly List<IDataImporter> importers = new List<IDataImporter>();

        /// <summary>
        /// The lock covers importer selection and the in-progress check so two callers cannot both
        /// start an import.
        /// </summary>
        private object lockObject = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="DataImportService"/> class.
        /// </summary>
        public DataImportService()
        {
            // The same ZenvetoDataImporter instance is shared with the Arctis importer, which
            // delegates to it.
            var zenvetoImporter = new ZenvetoDataImporter();
            // Registration order decides which importer wins among non-priority importers that
            // accept the same files.
            this.importers.Add(zenvetoImporter);
            this.importers.Add(new BasicImageImporter());
            this.importers.Add(new LeicaDataImporter());
            this.importers.Add(new ArctisDataImporter(zenvetoImporter));
            this.importers.Add(new DicomImporter());
        }

        /// <summary>
        /// Imports an image or a folder with images to PerseusLayout.
        /// </summary>
        /// <param name="files">Files to import.</param>
        /// <param name="targetGroup">The target group in the layer tree where the new Image Layer should be placed.</param>
        /// <param name="progressTracker">The UI feedback parameter to visualize progress and allow cancellation of import.</param>
        /// <param name="cancellationToken"></param>
        /// <param name="priorityImporter">importer that should be used first.</param>
        /// <returns>The unique id of the new image layer.</returns>
        public Task<IList<Guid>> ImportData(
                                        List<string> files, 
                                        ILayerGroup targetGroup, 
                                        IProgressTracker progressTracker, 
                                        CancellationToken cancellationToken, 
                                        EventAggregatorTypes.ImporterType priorityImporter = EventAggregatorTypes.ImporterType.Zenveto)
        {
            IDataImporter importerToUse = null;
            lock (this.lockObject)
            {
                // find fitting data importer
                var otherImporters = new List<IDataImporter>();
                foreach (var importer in this.importers)
                {
                    // Non-priority importers are set aside in order; only an importer of the
                    // priority type is tried in this pass.
                    if (importer.ImporterType != priorityImporter)
                    {
                        otherImporters.Add(importer);
                        continue;
                    }

                    if (!importer.CanImport(files))
                    {
                        continue;
                    }

                    importerToUse = importer;
                    break;
                }

                if (importerToUse == null)
                {
                    foreach (var importer in otherImporters)
                    {
                        if (!importer.CanImport(files))
                        {
                            continue;
                        }

                        importerToUse = importer;
                        break;
                    }
                }

                if (importerToUse == null)
                {
                    // Thrown before the in-progress flag is set, so a failed lookup leaves the
                    // service ready for the next import.
                    throw new NotImplementedException(
                        "No importer found that can import selected files");
                }

                if (this.ImportInProgress)
                {
                    throw new Exception(
                        "Cannot start image import. Another import is already running.");
                }

                this.ImportInProgress = true;
            }

            // Raised outside the lock so handlers cannot block other callers waiting on it.
            this.ImportInProgressChanged?.Invoke(this, this.ImportInProgress);
            
            // run import
            return Task.Run(() =>
                {
					try
				    {
                        // ReSharper disable once AccessToDisposedClosure
						return importerToUse.Import(files, targetGroup, progressTracker, cancellationToken);
                    }
					finally
					{
					    // Reset in finally so a failing or cancelled import still clears the flag
					    // and notifies listeners, on the worker thread.
					    this.ImportInProgress = false;
						this.ImportInProgressChanged?.Invoke(this, this.ImportInProgress);
					}
				});
        }

        public void RegisterImporter(IDataImporter importer)
        {
            // Duplicates are skipped by equality; new importers go last and so are tried after the
            // built-in ones.
            if (!this.importers.Contains(importer))
            {
                this.importers.Add(importer);
            }
        }


        /// <summary>
        /// Gets all supported formats of registered data importers as import filters for a file selection dialog.
        /// An example result string of this method should look like:
        /// "Image files (*.tif, *.tiff)|*.tif;*.tiff|Stk files (*.stk)|*.stk|8-bit PNG files (*.png)|*.png|All files (*.*)|*.*"
        /// </summary>
        /// <returns>A string with all import filter for all registered data importers.</returns>
        public string GetImportFilters(EventAggregatorTypes.ImporterType priorityImporter = EventAggregatorTypes.ImporterType.BasicImage)
        {
            var result = "";
            if (priorityImporter != EventAggregatorTypes.ImporterType.None)
            {
                // get priority importer filters (this filter will be first)
                var importer = this.importers.First(i => i.ImporterType == priorityImporter);
                result = AddSupporterFileFilters(result, importer);

                // get rest of the filters 
                foreach(var otherImporter in this.importers.Where(i => i.ImporterType != priorityImporter))
                {
                    result = AddSupporterFileFilters(result, otherImporter);
                }
            }
            else
            {
                foreach (var importer in this.importers)
                {
                    result = AddSupporterFileFilters(result, importer);
                }
            }

            // The catch-all filter is always last, even when no importer adds filters.
            result += "|All files (*.*)|*.*";
            return result;
        }

        private static string AddSupporterFileFilters(string filter, IDataImporter importer)
        {
            foreach (string singleFilter in importer.SupportedFileFilters)
            {
                // A separator is only added between entries, so the result never starts with "|".
                if (!string.IsNullOrEmpty(filter))
                {
                    filter += "|";
                }
                filter += singleFilter;
            }
            return filter;
        }
    }
}
