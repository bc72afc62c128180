// Stand-in for the plug-in SDK's data import contracts (Maps.Plugins.Interfaces.Services.DataImportService):
// the import service, an importer of some file kinds, and the tracker an import reports its progress to.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static Maps.Common.EventAggregatorTypes;

namespace Maps.Plugins.Interfaces.Services.DataImportService
{
    public interface IProgressTracker
    {
        void UpdateMessage(string message);
        void UpdateProgress(double progress);
    }

    public interface IDataImporter
    {
        ImporterType ImporterType { get; }
        /// <summary>File dialog filters, each "Description (patterns) |patterns".</summary>
        List<string> SupportedFileFilters { get; }
        bool CanImport(List<string> files);
        IList<Guid> Import(List<string> files, ILayerGroup targetGroup, IProgressTracker progressTracker, CancellationToken cancelToken);
    }

    public interface IDataImportService
    {
        bool ImportInProgress { get; }
        event EventHandler<bool> ImportInProgressChanged;
        Task<IList<Guid>> ImportData(List<string> files, ILayerGroup targetGroup, IProgressTracker progressTracker, CancellationToken cancellationToken, ImporterType priorityImporter = ImporterType.Zenveto);
        void RegisterImporter(IDataImporter importer);
        string GetImportFilters(ImporterType priorityImporter = ImporterType.BasicImage);
    }
}
