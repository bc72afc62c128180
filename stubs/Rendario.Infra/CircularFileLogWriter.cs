// Stand-in for the host framework's circular log file writer (Rendario.Infra.LogWriter).
// The file is kept at a fixed size and zero-filled; a zero byte follows the newest entry; writing wraps to the start.
using System;
using System.IO;
using System.Text;
using Maps.Plugins.Interfaces.DataStructures.Logging;

namespace Rendario.Infra.LogWriter
{
    public class CircularFileLogWriter : IDisposable
    {
        private readonly FileStream stream;
        private readonly long size;

        public CircularFileLogWriter(string fileName, uint size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            this.stream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            this.size = Math.Max(size, this.stream.Length);
            this.stream.SetLength(this.size);
            this.stream.Position = EndOfData();
        }

        /// <summary>Where the newest entry ends: the first zero byte (each entry is followed by one).</summary>
        private long EndOfData()
        {
            var buffer = new byte[64 * 1024];
            this.stream.Position = 0;
            for (long offset = 0; offset < this.stream.Length;)
            {
                var count = this.stream.Read(buffer, 0, buffer.Length);
                if (count <= 0) break;
                var zero = Array.IndexOf(buffer, (byte)0, 0, count);
                if (zero >= 0) return offset + zero;
                offset += count;
            }
            return this.stream.Length;
        }

        public void Report(Severity severity, Category category, string originator, string message)
        {
            var bytes = Encoding.UTF8.GetBytes($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{severity}|{category}|{originator}|{message}\n");
            lock (this.stream)
            {
                if (this.stream.Position + bytes.Length > this.size) this.stream.Position = 0;
                this.stream.Write(bytes, 0, (int)Math.Min(bytes.Length, this.size));
                if (this.stream.Position < this.size)
                {
                    // Marks the end of the newest entry, so that a reopened log goes on from here.
                    this.stream.WriteByte(0);
                    this.stream.Position--;
                }
                this.stream.Flush();
            }
        }

        public void Dispose() => this.stream.Dispose();
    }
}
