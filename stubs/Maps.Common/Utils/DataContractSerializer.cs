// Stand-in for the Maps common library's serializer (Maps.Common.Utils.DataContractSerializer): data
// contract XML, read back with a fallback to the binary formatter for data written that way.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;

namespace Maps.Common.Utils
{
    public static class DataContractSerializer
    {
        public static void Serialize(Stream stream, object data, bool humanReadable = false)
        {
            var serializer = new System.Runtime.Serialization.DataContractSerializer(data.GetType());
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = humanReadable, CloseOutput = false }))
            {
                serializer.WriteObject(writer, data);
            }
        }

        /// <summary>An empty stream gives default(T).</summary>
        public static T DeserializeWithBinaryFallback<T>(Stream stream, DataContractResolver resolver = null,
            IEnumerable<Type> knownTypes = null, IDataContractSurrogate surrogate = null)
        {
            if (stream.Length == 0)
                return default(T);

            var start = stream.Position;
            try
            {
                var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(T), knownTypes,
                    int.MaxValue, false, false, surrogate, resolver);
                return (T)serializer.ReadObject(stream);
            }
            catch (System.Exception e) when (e is SerializationException || e is XmlException)
            {
                stream.Position = start;
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
