/*
 * Imports XLCF composite files, which point to XLIF files and to further XLCF files through
 * Element/Children/Reference nodes. Import first walks the whole reference tree to count items and
 * to reject XLIF files that CountItems reports as unsupported. It then wraps the caller's tracker
 * in a StepProgressTracker sized by that count and imports each file. ImportXlcf turns each
 * Element into a layer group and recurses into nested XLCF files, so every XLIF import below one
 * Import call reports into that same step tracker.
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
    /// Wraps another tracker and scales each step's progress, as a percentage, to that step's share
    /// of the total. Steps must report in sequence and finish at 100 for their share to be kept.
    /// </summary>
    internal class StepProgressTracker : IProgressTracker
    {
        readonly int stepsCount;
        readonly IProgressTracker reportProgressTracker;
        double totalProgress;

        public StepProgressTracker(int stepsCount, IProgressTracker reportProgressTracker)
        {
            this.stepsCount = stepsCount;
            this.reportProgressTracker = reportProgressTracker;
            totalProgress = 0;
        }

        public void UpdateMessage(string message)
        {
            reportProgressTracker?.UpdateMessage(message);
        }

        public void UpdateProgress(double progress)
        {
            // With 4 steps, a step at 50 reports totalProgress + 12.5. When it reaches 100 it
            // reports totalProgress + 25 and that 25 is added to the total, so the next step at 50
            // reports 37.5.
            double stepProgress = progress / stepsCount;
            //When progress of current step is rapported
            reportProgressTracker?.UpdateProgress(totalProgress + stepProgress);
            if (Common.Types.Decimal.DoubleEqualsWithDelta(progress, 100))
            {                
                totalProgress += stepProgress;
            }
        }
    }

    /// <summary>
    /// Imports a composite file of Components
    /// </summary>
    public class XlcfImporter : BaseImporter, IDataImporter
    {
        const string xmlElementNodePath = "Element";
        const string xmlFileAttribute = "File";
        const string xmlReferencePath = "Children/Reference";
        public List<string> SupportedFileFilters => new List<string> { "XLCF Files (*.xlcf) |*.xlcf" };

        public EventAggregatorTypes.ImporterType ImporterType => EventAggregatorTypes.ImporterType.Leica;

        public bool CanImport(List<string> files)
        {
            // The extension must match exactly, including case, so "A.XLCF" is rejected; an empty
            // list passes because All is true when there are no elements.
            return files.All(file => Path.GetExtension(file) == ".xlcf");
        }

        public IList<Guid> Import(List<string> files, ILayerGroup targetGroup, IProgressTracker progressTracker, CancellationToken cancelToken)
        {
            List<Guid> resultGuids = new List<Guid>();
            // Counting runs before any import, so an unsupported XLIF file stops the whole call
            // before any layer group is created.
            StepProgressTracker stepTracker = new StepProgressTracker(CountItemsOrThrowIfMemoryBlockFilesUsed(files), progressTracker);
            foreach (var file in files)
            {
                resultGuids.AddRange(ImportXlcf(file, targetGroup, stepTracker, cancelToken));
            }
            return resultGuids;
        }

        /// <summary>
        /// Counts items under the given XLCF files by recursing into referenced XLCF files and
        /// asking XlifImporter to count XLIF files; references with other extensions add nothing.
        /// Nested calls never throw, so only the outer call decides, and its exception names the
        /// outer files whose tree holds an unsupported XLIF file.
        /// </summary>
        public static void CountItems(List<String> xlcfFiles, out int count,
        out List<string> unsupportedXlifFiles, bool throwIfUnsupported = false)
        {
            unsupportedXlifFiles = new List<string>();
            count = 0;
            HashSet <string>filesWithMemoryBlockFiles = new HashSet<string> ();
            foreach (string xlcfFile in xlcfFiles)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(xlcfFile);

                foreach (XmlNode elementNode in xmlDoc.DocumentElement.SelectNodes(xmlElementNodePath))
                {
                    foreach (XmlNode referenceNode in elementNode.SelectNodes(xmlReferencePath))
                    {
                        string filePath = referenceNode.Attributes[xmlFileAttribute].Value;
                        string ext = Path.GetExtension(filePath);
                        // Reference paths are URL-escaped and relative to the referencing file's
                        // folder. The extension is taken before unescaping, and the switch below
                        // matches it with case.
                        string absolutePath = Path.Combine(Path.GetDirectoryName(xlcfFile), Uri.UnescapeDataString(filePath));

                        int partialCount = 0;
                        List<string> partialUnsupportedXlifFiles = new List<string>();
                        switch (ext)
                        {
                            case ".xlcf":
                                CountItems(new List<string> { absolutePath }, out partialCount, out partialUnsupportedXlifFiles);
                                break;
                            case ".xlif":
                                XlifImporter.CountItems(new List<string>() { absolutePath }, out partialCount, out partialUnsupportedXlifFiles);
                                break;
                        }
                        count += partialCount;
                        unsupportedXlifFiles.AddRange(partialUnsupportedXlifFiles);
                        if (partialUnsupportedXlifFiles.Count > 0)
                        {
                            // Records the file at this level, not the nested XLCF file, so the
                            // exception names the caller's own input.
                            filesWithMemoryBlockFiles.Add(xlcfFile);
                        }
                    }
                }
            }
            if (throwIfUnsupported && unsupportedXlifFiles.Count > 0)
            {
                Log.Error("XLEF data import cannot proceed. XLIF files with memory blocks detected:\r\n" + String.Join("\r\n", unsupportedXlifFiles));
                throw new XlefFormatImportException(filesWithMemoryBlockFiles.ToList(), unsupportedXlifFiles);
            }
        }

        int CountItemsOrThrowIfMemoryBlockFilesUsed(List<String> xlcfFiles)
        {
            int count;
            List<string> unsupportedXlifFiles;
            CountItems(xlcfFiles, out count, out unsupportedXlifFiles, true);
            return count;
        }


        public IList<Guid> ImportXlcf(string xlcfPath, ILayerGroup targetGroup, IProgressTracker progressTracker, CancellationToken cancelToken)
        {
            List<Guid> resultGuids = new List<Guid>();

            // Parsing runs under the invariant culture, and the finally block restores the
            // caller's culture even when loading or importing throws.
            CultureInfo cultureBackup = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(xlcfPath);

                XmlNodeList elementNodes = xmlDoc.DocumentElement.SelectNodes(xmlElementNodePath);
                // Elements are handled from last to first; an Element without references creates
                // no group.
                for (int elementIndex = elementNodes.Count - 1; elementIndex >= 0; elementIndex--)
                {
                    XmlNode elementNode = elementNodes[elementIndex];
                    XmlNodeList referenceNodes = elementNode.SelectNodes(xmlReferencePath);
                    if (referenceNodes.Count > 0)
                    {
                        string elementName = elementNode.Attributes["Name"].Value;
                        // An element whose Name matches an existing child group of targetGroup
                        // reuses that group instead of creating a second one.
                        ILayerGroup elementGroup = GetOrCreateProjectLayerGroup(elementName, targetGroup);
                        // Nested XLCF references are imported first, in document order, into this
                        // element's group, before any XLIF reference of the same element.
                        foreach (XmlNode referenceNode in referenceNodes)
                        {
                            string filePath = referenceNode.Attributes[xmlFileAttribute].Value;
                            if (Path.GetExtension(filePath) == ".xlcf")
                            {
                                string absolutePath = Path.Combine(Path.GetDirectoryName(xlcfPath), Uri.UnescapeDataString(filePath));
                                resultGuids.AddRange(ImportXlcf(absolutePath, elementGroup, progressTracker, cancelToken));
                            }
                        }
                        // XLIF references are then imported from last to first, and references
                        // with any other extension are skipped.
                        for (int i = referenceNodes.Count - 1; i >= 0; i--)
                        {
                            string filePath = referenceNodes[i].Attributes[xmlFileAttribute].Value;
                            string ext = Path.GetExtension(filePath);
                            string absolutePath = Path.Combine(Path.GetDirectoryName(xlcfPath), Uri.UnescapeDataString(filePath));
                            if (ext == ".xlif")
                            {
                                resultGuids.AddRange(ImportXlif(absolutePath, elementGroup, progressTracker, cancelToken));
                            }
                        }
                    }
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = cultureBackup;
            }
            return resultGuids;
        }

        IList<Guid> ImportXlif(string xlifPath, ILayerGroup targetGroup, IProgressTracker progressTracker, CancellationToken cancelToken)
        {
            var xlifImporter = new XlifImporter();
            return xlifImporter.Import(new List<String> { xlifPath }, targetGroup, progressTracker, cancelToken);
        }

        ILayerGroup GetOrCreateProjectLayerGroup(string name, ILayerGroup targetGroup)
        {
            // Only direct children of targetGroup are searched, and the first group with an equal
            // display name is reused.
            var existingGroups = from layer in targetGroup.Layers
                                 where layer is ILayerGroup && layer.DisplayName == name
                                 select layer;
            if(existingGroups.FirstOrDefault() is ILayerGroup existingGroup)
            {
                return existingGroup;
            }
            return layersManagerService.CreateLayerGroup(name, targetGroup);
        }

    }
}
