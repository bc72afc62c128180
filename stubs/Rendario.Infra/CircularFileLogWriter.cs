// Stand-in for the host framework's circular log file writer (Rendario.Infra.LogWriter).
// The file is kept at a fixed size, zero-filled past the last entry; writing wraps to the start.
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

        private long EndOfData()
        {
            var buffer = new byte[64 * 1024];
            for (var end = this.stream.Length; end > 0;)
            {
                var count = (int)Math.Min(buffer.Length, end);
                this.stream.Position = end - count;
                this.stream.Read(buffer, 0, count);
                for (var i = count - 1; i >= 0; i--)
                {
                    if (buffer[i] != 0) return end - count + i + 1;
                }
                end -= count;
            }
            return 0;
        }

        public void Report(Severity severity, Category category, string originator, string message)
        {
            var bytes = Encoding.UTF8.GetBytes($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{severity}|{category}|{originator}|{message}\n");
            lock (this.stream)
            {
                if (this.stream.Position + bytes.Length > this.size) this.stream.Position = 0;
                this.stream.Write(bytes, 0, (int)Math.Min(bytes.Length, this.size));
                this.stream.Flush();
            }
        }

        public void Dispose() => this.stream.Dispose();
    }
}
