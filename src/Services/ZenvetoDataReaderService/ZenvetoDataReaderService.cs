/*
 * Reads a ZENVETO XML stream into layers. Each child of the ZenvetoData root goes to a chain of
 * root readers, and readers reach typed child values through per-type lists of value readers. The
 * constructor fills both registries. Read builds a fresh context, switches the thread to the
 * invariant culture, walks the nodes with cancellation checks, and returns the created layer
 * GUIDs.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;
using Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers;
using System;
using Maps.Plugins.Interfaces.Services.DataImportService;
using System.Windows.Media;
using Color = System.Drawing.Color;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Utils.ZenvetoImageMatrix;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using Maps.Plugins.Interfaces;
using System.Threading;
using System.Globalization;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService
{
    public class ZenvetoDataReaderService : IZenvetoDataReaderService
    {
        /// <summary>
        /// The same namespace string that AnnotationReader compares against.
        /// </summary>
        public const string CoreNamespace = "http://www.thermofisher.com/schemas/maps";

        private List<IZenvetoDataReader> rootReaders = new List<IZenvetoDataReader>();
        /// <summary>
        /// Keyed by the exact type argument, so bool and bool? keep separate lists.
        /// </summary>
        private Dictionary<Type, List<IZenvetoDataReader>> valueReaders = new Dictionary<Type, List<IZenvetoDataReader>>();

        public ZenvetoDataReaderService()
        {
            // Root readers are tried in registration order, and ProjectStructureReader is added
            // last, so the other three see each top-level node first.
            RegisterRootReader(new ImageMatrixReader());
            RegisterRootReader(new MatrixChannelPostprocessingReader());
            RegisterRootReader(new AnnotationReader());

            RegisterValueReader(new BoolReader());
            RegisterValueReader(new ByteReader());
            RegisterValueReader(new IntReader());
            RegisterValueReader(new FloatReader());
            RegisterValueReader(new DoubleReader());
            RegisterValueReader(new BoolBoxedReader());
            RegisterValueReader(new ByteBoxedReader());
            RegisterValueReader(new IntBoxedReader());
            RegisterValueReader(new FloatBoxedReader());
            RegisterValueReader(new DoubleBoxedReader());
            RegisterValueReader(new Readers.StringReader());
            RegisterValueReader(new ColorReader());
            RegisterValueReader(new PositionReader());
            RegisterValueReader(new DateTimeReader());
            RegisterValueReader(new MatrixIndexReader());
            RegisterValueReader(new GuidReader());
            RegisterValueReader(new ShapeReader());

            RegisterRootReader(new ProjectStructureReader());
        }

        public void RegisterRootReader(IZenvetoDataReader reader)
        {
            rootReaders.Add(reader);
        }

        /// <summary>
        /// A second reader for the same T is appended, not substituted, and is tried only after the
        /// earlier ones fail.
        /// </summary>
        public void RegisterValueReader<T>(IZenvetoDataValueReader<T> reader)
        {
            var type = typeof(T);

            List<IZenvetoDataReader> readers;

            if (!valueReaders.ContainsKey(type))
            {
                readers = new List<IZenvetoDataReader>();
                valueReaders.Add(type, readers);
            }
            else
            {
                readers = valueReaders[type];
            }

            readers.Add(reader);
        }

        /// <summary>
        /// A missing child, no reader for T, or unparsable text all yield defaultValue. For
        /// example, Read("Width", node, ctx, 0d) returns 0 when Width is absent.
        /// </summary>
        public T Read<T>(string childNodeName, XmlNode node, IZenvetoDataReaderContext context, T defaultValue)
        {
            T result;

            if (TryRead(childNodeName, node, context, out result))
                return result;
            else
                return defaultValue;
        }

        /// <summary>
        /// Uses the same lookup, but every failure becomes an XmlException naming the child and the
        /// parent's local name.
        /// </summary>
        public T Read<T>(string childNodeName, XmlNode node, IZenvetoDataReaderContext context)
        {
            T result;

            if (TryRead(childNodeName, node, context, out result))
                return result;
            else
                throw new XmlException(String.Format("Could not read subnode {0} of node {1}", childNodeName, node.LocalName));
        }

        public bool TryRead<T>(string childNodeName, XmlNode node, IZenvetoDataReaderContext context, out T result)
        {
            // SelectSingleNode takes an XPath expression relative to node, so a plain name selects
            // the first matching child element. With no match, the method returns false without
            // consulting any reader.
            var xmlNode = node.SelectSingleNode(childNodeName);
            if (xmlNode == null)
            {
                result = default(T);
                return false;
            }

            var type = typeof(T);
            if(!valueReaders.ContainsKey(type))
            {
                result = default(T);
                return false;
            }

            // A reader's TryGetValue is called only after its own TryRead succeeds. If either step
            // fails, the next reader for T gets the same node, and result ends as default(T) when
            // all of them fail.
            foreach (var reader in valueReaders[type])
            {
                var valueReader = reader as IZenvetoDataValueReader<T>;
                if (valueReader == null)
                    Log.Error($"Wrong reader registered for type {type}: {reader.GetType()}");
                else if (valueReader.TryRead(xmlNode, context) && valueReader.TryGetValue(out result))
                    return true;
            }
            result = default(T);
            return false;
        }

        public IList<Guid> Read(Stream stream, ILayerGroup targetGroup, string currentDirectory,
            IProgressTracker tracker, CancellationToken cancelToken)
        {
            DateTime startTime = DateTime.Now;
            var context = new ZenvetoDataReaderContext()
            {
                TargetGroup = targetGroup,
                CurrentDirectory = currentDirectory,
                ProgressTracker = tracker,
                CancelToken = cancelToken
            };

            // double.TryParse and DateTime.TryParse follow the thread's current culture. Pinning
            // it to invariant makes "1.5" read as 1.5 whatever the user's locale, and the finally
            // block restores the previous culture even when reading throws.
            var initialCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var doc = new XmlDocument();
                doc.Load(stream);
                // Only direct children of the ZenvetoData root are dispatched; a document without that
                // root makes the indexer return null and fails inside the try block as an
                // ImageImportException.
                foreach (XmlNode node in doc["ZenvetoData"].ChildNodes)
                {
                    // Cancellation is checked here between top-level nodes, and inside a node by
                    // the image matrix and channel postprocessing readers. The
                    // OperationCanceledException is caught below and rethrown wrapped in
                    // ImageImportException.
                    CheckCancel(cancelToken);
                    ReadNode(node, context);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error reading ZENVETO data: " + ex);
                // Every failure, including cancellation and a missing root, reaches the caller as
                // ImageImportException with the original as inner exception. The timing log and
                // return are then skipped.
                throw new ImageImportException("Error reading ZENVETO data", ex);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = initialCulture;
            }

            Log.Info($"Import completed. Time to import: {(DateTime.Now - startTime).TotalSeconds} seconds");
            return context.CreatedLayersGuids;
        }

        private void ReadNode(XmlNode node, IZenvetoDataReaderContext context)
        {
            // Stops at the first reader that accepts the node. Non-element children such as
            // comments are offered too, and a node no reader accepts is skipped without error.
            foreach (var reader in rootReaders)
            {
                if (reader.TryRead(node, context))
                    break;
            }
        }

        private void CheckCancel(CancellationToken cancelToken)
        {
            if (cancelToken.IsCancellationRequested)
                throw new OperationCanceledException();
        }
    }
}
