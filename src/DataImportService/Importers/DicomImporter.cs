/*
 * Offers DICOM files with their own file filter and importer type, but passes both the file check
 * and the import itself unchanged to one BasicImageImporter created in the constructor.
 */
using Maps.Common;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DataImportService;
using System.Collections.Generic;
using System.Threading;

namespace Maps.Plugins.Services.DataImportService.Importers
{
    public class DicomImporter : BaseImporter, IDataImporter
    {
        readonly BasicImageImporter basicImageImporter;

        public DicomImporter() : base() {
            basicImageImporter = new BasicImageImporter();
        }

        /// <summary>
        /// The label before the bar and the patterns after it list the same six entries, one of
        /// which is the bare name DICOMDIR rather than a wildcard.
        /// </summary>
        public List<string> SupportedFileFilters => new List<string> { "DICOM Data (DICOMDIR;*.DIC;*.DCM;*.DICOM;*.j2ki;*.j2kr) | DICOMDIR;*.DIC;*.DCM;*.DICOM;*.j2ki;*.j2kr" };

        public EventAggregatorTypes.ImporterType ImporterType => EventAggregatorTypes.ImporterType.DICOM;

        public bool CanImport(List<string> files)
        {
            return basicImageImporter.CanImport(files);
        }

        public IList<System.Guid> Import(List<string> files, ILayerGroup targetGroup, IProgressTracker progressTracker, CancellationToken cancelToken)
        {
            return basicImageImporter.Import(files, targetGroup, progressTracker, cancelToken);
        }
    }
}
