/*
 * Appends Record rows to a CSV file under a lock, and flushes after each row so it reaches the
 * file before Write returns. The header is written only when the constructor creates the file. The
 * constructor and Dispose bracket the writer's lifetime.
 */
using CsvHelper;
using Maps.Plugins.Interfaces.DataStructures.Logging;
using System;
using System.Globalization;
using System.IO;
using Record = Maps.Plugins.Data.Logging.Record;

namespace Maps.Plugins.Services.Logging
{
    public class CsvLogWriter : IDisposable
    {
        StreamWriter writer;
        CsvWriter csv;
        object locker = new object();

        public CsvLogWriter(string path)
        {
            var fileExists = File.Exists(path);
            writer = new StreamWriter(path, true);
            csv = new CsvWriter(writer, CultureInfo.InvariantCulture);
            // The existence check runs before the StreamWriter opens the path in append mode,
            // which creates the file. An existing file already has its header, so appending must
            // not write a second one.
            if (!fileExists)
            {
                csv.WriteHeader<Record>();
                csv.NextRecord();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                csv.Dispose();
                writer.Dispose();
            }
        }

        public void Write(Record record, string originator, Severity severity, Category category)
        {
            lock (locker)
            {
                csv.WriteRecord<Record>(record);
                // Each parameter becomes an extra field on the same row, after the record's own
                // columns.
                foreach (var p in record.Parameters)
                {
                    csv.WriteField(p);
                }
                csv.NextRecord();
                csv.Flush();
                writer.Flush();
            }
        }
    }
}
