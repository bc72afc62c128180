/*
 * Groups four importers behind one importer. The constructor builds one combined file filter from
 * the children's filters. CanImport accepts a list when any child accepts it, and Import hands the
 * whole list to the first child, in list order, that accepts it.
 */
using Maps.Common;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Services.DataImportService.Importers.XLEF;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Maps.Plugins.Services.DataImportService.Importers
{
    public class LeicaDataImporter : BaseImporter, IDataImporter
    {
        readonly List<IDataImporter> leicaImporters;

        public LeicaDataImporter() : base() {
            leicaImporters = new List<IDataImporter>
            {
                new XlefImporter(),
                new XlcfImporter(),
                new XlifImporter(),
                new ClemImporter()
            };
            // Captures the pattern list inside the parentheses of each filter label. For "XLEF
            // Files (*.xlef) |*.xlef", group 1 is "*.xlef", so the XLEF and XLCF filters add
            // "*.xlef;*.xlcf" to the combined list.
            Regex regex = new Regex(@"\(([^)]*\.[^.]+(?:;[^)]*\.[^.]+)*)\)", RegexOptions.IgnoreCase);
            MatchCollection matches = regex.Matches(string.Join("|", leicaImporters.SelectMany(x => x.SupportedFileFilters).ToList()));
            StringBuilder allExtensions = new StringBuilder();
            foreach (Match match in matches)
            {
                if (allExtensions.Length != 0)
                {
                    allExtensions.Append(";");
                }
                allExtensions.Append(match.Groups[1].Value);
            }
            SupportedFileFilters = new List<string> { $"Leica Files ({allExtensions}) |{allExtensions}" };

        }

        public List<string> SupportedFileFilters { get; }

        public EventAggregatorTypes.ImporterType ImporterType => EventAggregatorTypes.ImporterType.Leica;

        public bool CanImport(List<string> files)
        {
            return leicaImporters.Any(x => x.CanImport(files));
        }

        public IList<System.Guid> Import(List<string> files, ILayerGroup targetGroup, IProgressTracker progressTracker, CancellationToken cancelToken)
        {
            foreach (var importer in leicaImporters)
            {
                // Children are tried in the order they were built, so reordering the list changes
                // which importer wins when more than one accepts the same files.
                if (importer.CanImport(files))
                {
                    return importer.Import(files, targetGroup, progressTracker, cancelToken);
                }
            }
            return new List<System.Guid>();
        }

    }
}
