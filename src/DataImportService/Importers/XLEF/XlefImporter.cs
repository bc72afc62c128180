/*
 * Imports XLEF files, each of which lists XLCF and XLIF references under
 * Element/Children/Reference. Import first counts items across every referenced file and throws
 * XlefFormatImportException when any XLIF file is reported as unsupported. It then imports each
 * XLEF file through one StepProgressTracker sized by that count. References go to
 * XlcfImporter.ImportXlcf or XlifImporter.Import, all into the caller's target group.
 */
using Maps.Common;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DataImportService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Maps.Plugins.Services.DataImportService.Importers.XLEF
{
    /// <summary>
    /// Imports a composite file of Components
    /// </summary>
    public class XlefImporter : BaseImporter, IDataImporter
    {
        /// <summary>
        /// The path is relative to the document element, so it reaches the references of every
        /// Element directly under the root.
        /// </summary>
        const string xmlReferencePath = "Element/Children/Reference";
        public List<string> SupportedFileFilters => new List<string> { "XLEF Files (*.xlef) |*.xlef" };

        public EventAggregatorTypes.ImporterType ImporterType => EventAggregatorTypes.ImporterType.Leica;

        public bool CanImport(List<string> files)
        {
            // Uses the same exact, case-sensitive extension rule as the XLCF importer; an empty
            // list is accepted.
            return files.All(file => Path.GetExtension(file) == ".xlef");
        }

        public IList<Guid> Import(List<string> files, ILayerGroup targetGroup, IProgressTracker progressTracker, CancellationToken cancelToken)
        {
            List<Guid> resultGuids = new List<Guid>();
            // The count is taken before any file is imported, so an unsupported XLIF file anywhere
            // in the tree stops the call before any import starts.
            StepProgressTracker stepTracker = new StepProgressTracker(CountItemsOrThrowIfMemoryBlockFilesUsed(files), progressTracker);
            foreach (var file in files)
            {
                resultGuids.AddRange(ImportXlef(file, targetGroup, stepTracker, cancelToken));
            }
            return resultGuids;
        }

        /// <summary>
        /// Sums item counts over all references of all XLEF files, counting XLCF references with
        /// XlcfImporter.CountItems, which recurses without throwing, and XLIF references with
        /// XlifImporter.CountItems. For example, one XLEF file that references an XLCF worth 3
        /// items and an XLIF worth 2 returns 5.
        /// </summary>
        int CountItemsOrThrowIfMemoryBlockFilesUsed(List<String> xlefFiles)
        {
            int count = 0;
            HashSet<string> filesWithMemoryBlockFiles = new HashSet<string>();
            List<string> unsupportedXlifFiles = new List<string>();
            foreach (string xlefFile in xlefFiles)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(xlefFile);
                foreach (XmlNode referenceNode in xmlDoc.DocumentElement.SelectNodes(xmlReferencePath))
                {
                    string filePath = referenceNode.Attributes["File"].Value;
                    string ext = Path.GetExtension(filePath);
                    // The extension is read from the escaped reference; the path is then unescaped
                    // and joined to the XLEF file's folder before counting.
                    string absolutePath = Path.Combine(Path.GetDirectoryName(xlefFile), Uri.UnescapeDataString(filePath));
                    int partialCount = 0;
                    List<string> partialUnsupportedXlifFiles = new List<string>();

                    switch (ext)
                    {
                        case ".xlcf":
                            XlcfImporter.CountItems(new List<string> { absolutePath }, out partialCount, out partialUnsupportedXlifFiles);
                            break;
                        case ".xlif":
                            XlifImporter.CountItems(new List<string>() { absolutePath }, out partialCount, out partialUnsupportedXlifFiles);
                            break;
                    }
                    count += partialCount;
                    unsupportedXlifFiles.AddRange(partialUnsupportedXlifFiles);
                    if (partialUnsupportedXlifFiles.Count > 0)
                    {
                        filesWithMemoryBlockFiles.Add(xlefFile);
                    }
                }
            }
            // A file enters this set only together with at least one unsupported XLIF path, so
            // checking the set is the same as checking that list.
            if (filesWithMemoryBlockFiles.Count > 0)
            {
                Log.Error("XLEF data import cannot proceed. XLIF files with memory blocks detected:\r\n" + String.Join("\r\n", unsupportedXlifFiles));
                throw new XlefFormatImportException(filesWithMemoryBlockFiles.ToList(), unsupportedXlifFiles);
            }
            return count;
        }

        IList<Guid> ImportXlef(string xlefPath, ILayerGroup targetGroup, IProgressTracker progressTracker, CancellationToken cancelToken)
        {
            List<Guid> resultGuids = new List<Guid>();

            CultureInfo cultureBackup = Thread.CurrentThread.CurrentCulture;
            // The invariant culture is set for the parse and restored in finally, also when the
            // import fails.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(xlefPath);
                foreach (XmlNode referenceNode in xmlDoc.DocumentElement.SelectNodes(xmlReferencePath))
                {
                    string filePath = referenceNode.Attributes["File"].Value;
                    string ext = Path.GetExtension(filePath);
                    string absolutePath = Path.Combine(Path.GetDirectoryName(xlefPath), Uri.UnescapeDataString(filePath));

                    // References are imported in document order directly into targetGroup, unlike
                    // the XLCF importer, which builds a group per Element; other extensions are
                    // skipped.
                    switch (ext)
                    {
                        case ".xlcf":
                            resultGuids.AddRange(ImportXlcf(absolutePath, targetGroup, progressTracker, cancelToken));
                            break;
                        case ".xlif":
                            resultGuids.AddRange(ImportXlif(absolutePath, targetGroup, progressTracker, cancelToken));
                            break;
                    }
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = cultureBackup;
            }
            return resultGuids;
        }

        IList<Guid> ImportXlcf(string xlcfPath, ILayerGroup targetGroup, IProgressTracker progressTracker, CancellationToken cancelToken)
        {
            var xlcfImporter = new XlcfImporter();
            // Calls ImportXlcf rather than Import, so the tree is not counted again and the shared
            // step tracker passed in is kept.
            return xlcfImporter.ImportXlcf(xlcfPath, targetGroup, progressTracker, cancelToken);
        }

        IList<Guid> ImportXlif(string xlifPath, ILayerGroup targetGroup, IProgressTracker progressTracker, CancellationToken cancelToken)
        {
            var xlifImporter = new XlifImporter();
            return xlifImporter.Import(new List<String> { xlifPath }, targetGroup, progressTracker, cancelToken);
        }

    }
}
