// Stand-in for the Maps common library's import error (namespace Maps): the one exception type every
// importer throws, with the file it failed on when known.
using System;

namespace Maps
{
    public class ImageImportException : Exception
    {
        public ImageImportException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ImageImportException(string message, string fileName, Exception innerException) : base(message, innerException)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }
}
