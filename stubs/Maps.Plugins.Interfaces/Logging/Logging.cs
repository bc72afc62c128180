// Stand-in for the plug-in SDK's logging data structures.
namespace Maps.Plugins.Interfaces.DataStructures.Logging
{
    public enum Severity { Info, Warning, Error }

    public enum Category { Application, Performance }
}

namespace Maps.Plugins.Interfaces.Logging
{
    using Maps.Plugins.Interfaces.DataStructures.Logging;

    public interface ILogWriter
    {
        string FileName { get; set; }
        void Write(string message, string originator, Severity severity, Category category);
    }
}

namespace Maps.Plugins.Data.Logging
{
    using System;

    /// <summary>One performance row; Parameters are written after the mapped columns.</summary>
    public class Record
    {
        public TimeSpan Time { get; set; }
        public string Originator { get; set; }
        public string Tag { get; set; }
        [CsvHelper.Configuration.Attributes.Ignore]
        public string[] Parameters { get; set; }
    }
}
