// Stand-in for the plug-in SDK's ZENVETO reader contracts (Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService):
// the reader service, root and value readers, the context of one read, and the bases readers derive
// from. The bases read child values through the registered reader service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DataImportService;

namespace Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService
{
    /// <summary>The state shared by the readers during one read of a ZENVETO document.</summary>
    public interface IZenvetoDataReaderContext
    {
        Dictionary<Guid, Guid> GuidTranslationTable { get; }
        List<Guid> CreatedLayersGuids { get; }
        ILayerGroup TargetGroup { get; }
        string CurrentDirectory { get; }
        IProgressTracker ProgressTracker { get; }
        CancellationToken CancelToken { get; }
    }

    /// <summary>Reads a node; false when the node is not its kind or cannot be read.</summary>
    public interface IZenvetoDataReader
    {
        bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context);
    }

    /// <summary>A reader of one value type; the value of the last successful read is kept.</summary>
    public interface IZenvetoDataValueReader<T> : IZenvetoDataReader
    {
        bool TryGetValue(out T value);
    }

    public interface IZenvetoDataReaderService
    {
        void RegisterRootReader(IZenvetoDataReader reader);
        void RegisterValueReader<T>(IZenvetoDataValueReader<T> reader);
        T Read<T>(string childNodeName, XmlNode node, IZenvetoDataReaderContext context, T defaultValue);
        T Read<T>(string childNodeName, XmlNode node, IZenvetoDataReaderContext context);
        bool TryRead<T>(string childNodeName, XmlNode node, IZenvetoDataReaderContext context, out T result);
        IList<Guid> Read(Stream stream, ILayerGroup targetGroup, string currentDirectory, IProgressTracker tracker, CancellationToken cancelToken);
    }

    /// <summary>
    /// Reads child values through the registered reader service. The form that keeps the variable's
    /// value when the read fails (ref) is declared in ZenvetoDataReaderBase, as one class cannot hold
    /// two forms that differ only by ref and out.
    /// </summary>
    public abstract class ZenvetoDataChildReader
    {
        private static IZenvetoDataReaderService ReaderService => MapsServices.GetService<IZenvetoDataReaderService>();

        protected T Read<T>(string childNodeName, XmlNode node, IZenvetoDataReaderContext context, T defaultValue) =>
            ReaderService.Read(childNodeName, node, context, defaultValue);

        protected T Read<T>(string childNodeName, XmlNode node, IZenvetoDataReaderContext context) =>
            ReaderService.Read<T>(childNodeName, node, context);

        protected bool TryRead<T>(string childNodeName, XmlNode node, IZenvetoDataReaderContext context, out T result) =>
            ReaderService.TryRead(childNodeName, node, context, out result);
    }

    public abstract class ZenvetoDataReaderBase : ZenvetoDataChildReader, IZenvetoDataReader
    {
        public abstract bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context);

        /// <summary>Sets result only when the child can be read, so that it keeps its value otherwise.</summary>
        protected bool TryRead<T>(string childNodeName, XmlNode node, IZenvetoDataReaderContext context, ref T result)
        {
            if (!TryRead(childNodeName, node, context, out T value))
                return false;
            result = value;
            return true;
        }
    }

    public abstract class ZenvetoDataValueReaderBase<T> : ZenvetoDataReaderBase, IZenvetoDataValueReader<T>
    {
        private T value;
        private bool hasValue;

        public bool TryGetValue(out T result)
        {
            result = value;
            return hasValue;
        }

        protected void ResetValue()
        {
            value = default(T);
            hasValue = false;
        }

        protected void SetValue(T newValue)
        {
            value = newValue;
            hasValue = true;
        }
    }
}
