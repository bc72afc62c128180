namespace Maps.Plugins.Services.DataImportService.Importers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    using static Maps.Common.EventAggregatorTypes;
    using Maps.Common.Services;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services.DataImportService;

    /// <summary>
    /// Shares the ZENVETO importer's file check and import, and only differs in its type and file
    /// filter.
    /// </summary>
    public class ArctisDataImporter : IDataImporter
    {
        private readonly ZenvetoDataImporter zenvetoDataImporter;

        public ArctisDataImporter(ZenvetoDataImporter zenvetoDataImporter)
        {
            this.zenvetoDataImporter = zenvetoDataImporter;
        }

        public ImporterType ImporterType => ImporterType.Arctis;

        /// <summary>
        /// A new list is built on every read, so changing it has no lasting effect.
        /// </summary>
        public List<string> SupportedFileFilters => new List<string> {"Arctis Project File (*.zenveto.xml) |*.zenveto.xml"};


        public bool CanImport(List<string> files)
        {
            // Any file set the ZENVETO importer accepts also passes here, so which of the two is
            // chosen depends on priority and order.
            return this.zenvetoDataImporter.CanImport(files);
        }

        public IList<Guid> Import(List<string> files, ILayerGroup targetGroup, IProgressTracker progressTracker,
                              CancellationToken cancelToken)
        {
            return this.zenvetoDataImporter.Import(files, targetGroup, progressTracker, cancelToken);
        }
    }
}
