/*
 * Writes log messages to a circular log file whose capacity grows in 1 MiB steps as it fills.
 * Initialize runs from the base constructor. It inflates an existing file, or opens a new one at
 * the default size. Every 2500 writes, Write calls InflateIfNeeded under the shared WriterLock.
 * That method closes the writer and counts the zero bytes at the end of the file as free space. It
 * reopens the file one step larger when that space is 1 MiB or less.
 */
using Maps.Plugins.Interfaces.DataStructures.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;


namespace Maps.Plugins.Services.Logging
{
    public class InflatableFileWriter : LogWriter
    {
        public const uint DEFAULT_INFLATION_SIZE = 1024 * 1024;
        public const uint CHECK_AND_INFLATE_MESSAGES_LIMIT = 2500;
        private uint messageCounter;

        public InflatableFileWriter(string fileName)
            : base(fileName, DEFAULT_INFLATION_SIZE) { }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void Write(string message, string originator, Severity severity, Category category)
        {
            lock (WriterLock)
            {
                if (Writer != null)
                {
                    // The counter is reset inside InflateIfNeeded, so the check runs once per 2500
                    // messages. A message split into chunks still counts once.
                    if (messageCounter >= CHECK_AND_INFLATE_MESSAGES_LIMIT)
                    {
                        InflateIfNeeded(DEFAULT_INFLATION_SIZE, DEFAULT_INFLATION_SIZE);
                    }
                    // The base splits an overlong message, after a warning, as for the other logs.
                    base.Write(message, originator, severity, category);
                    messageCounter++;
                }
            }
        }

        protected override void Initialize()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("InflatableFileWriter");
            }

            // An existing file keeps at least its current size, because InflateIfNeeded reopens it
            // at its length or one step larger.
            if (File.Exists(FileName))
            {
                InflateIfNeeded(DEFAULT_INFLATION_SIZE, DEFAULT_INFLATION_SIZE);
                return;
            }

            Writer = new Rendario.Infra.LogWriter.CircularFileLogWriter(FileName, Size);
        }

        private void InflateIfNeeded(uint freeSpaceLimit, uint inflateBySize)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            messageCounter = 0;
            // The writer is closed before the file is read back. DisposeWriter takes WriterLock
            // again, which the same thread may already hold from Write.
            DisposeWriter();

            FileInfo logFile = new FileInfo(FileName);

            const int bufferSize = 1024 * 64;
            var buffer = new byte[bufferSize];
            long zeroBytesCount = 0;

            var fileSize = logFile.Length;
            using (var fileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long processedBytes = 0;
                // Start checking from the back
                fileStream.Seek(0, SeekOrigin.End);
                // Reads 64 KiB chunks from the end toward the start. For example, a 100 KiB file
                // is read as bytes 36K–100K, then 0–36K. Each chunk's second Seek leaves the
                // position at the chunk's start, ready for the next backward step.
                while (processedBytes < fileSize)
                {
                    var bytesToRead = fileSize > processedBytes + bufferSize ? bufferSize : (int)(fileSize - processedBytes);
                    fileStream.Seek(-bytesToRead, SeekOrigin.Current);

                    var bytesActuallyRead = fileStream.Read(buffer, 0, bytesToRead);
                    if (bytesActuallyRead == 0)
                    {
                        break;
                    }

                    fileStream.Seek(-bytesActuallyRead, SeekOrigin.Current);
                    processedBytes += bytesActuallyRead;

                    bool breakOnNext = false;
                    // Counts zeros backward from the chunk's end and stops at the first non-zero
                    // byte, which also ends the whole scan.
                    for (var i = bytesActuallyRead - 1; i >= 0; i--)
                    {
                        if (buffer[i] != 0)
                        {
                            breakOnNext = true;
                            break;
                        }
                        zeroBytesCount++;
                    }

                    if (breakOnNext)
                    {
                        break;
                    }
                }
            }

            var freeSpaceFreq = 1.0f - (zeroBytesCount / (fileSize * 1.0f));

            // Example: a 10 MiB file with 300 KiB of trailing zeros is reopened at 11 MiB, while
            // one with 2 MiB of zeros stays at 10 MiB. An empty file has no zeros and reopens at 1
            // MiB.
            if (zeroBytesCount <= freeSpaceLimit)
            {
                uint newSize = (uint)fileSize + inflateBySize;
                Writer = new Rendario.Infra.LogWriter.CircularFileLogWriter(FileName, newSize);
                return;
            }

            Writer = new Rendario.Infra.LogWriter.CircularFileLogWriter(FileName, (uint)fileSize);
        }
    }
}
