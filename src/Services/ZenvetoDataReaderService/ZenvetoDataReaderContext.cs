/*
 * Holds the state shared by every reader during one import. The service's Read creates a fresh
 * instance and fills in the target group, directory, progress tracker and cancel token.
 */
using System;
using System.Collections.Generic;

using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;
using Maps.Plugins.Interfaces.Services.DataImportService;
using System.Threading;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService
{
    public class ZenvetoDataReaderContext : IZenvetoDataReaderContext
    {
        public ZenvetoDataReaderContext()
        {
        }

        /// <summary>
        /// Maps each GUID found in the file to the GUID of the layer created for it.
        /// AnnotationReader rejects a file GUID that is already a key.
        /// </summary>
        public Dictionary<Guid, Guid> GuidTranslationTable { get; } = new Dictionary<Guid, Guid>();

        /// <summary>
        /// Returned by the service's Read as the list of layers the import created.
        /// </summary>
        public List<Guid> CreatedLayersGuids { get; } = new List<Guid>();

        public ILayerGroup TargetGroup { get; set; } = null;

        public string CurrentDirectory { get; set; } = null;

        public IProgressTracker ProgressTracker { get; set; } = null;

        public CancellationToken CancelToken { get; set; } = CancellationToken.None;
    }
}
