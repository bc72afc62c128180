// Stand-in for the Maps common library's file name checks (Maps.Common.Utils.IO.FileNameHelper).
using System.IO;

namespace Maps.Common.Utils.IO
{
    public static class FileNameHelper
    {
        /// <summary>True, with a message naming the field, when name is empty or holds a character no file name may hold.</summary>
        public static bool IsInvalid(string name, string fieldName, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (string.IsNullOrWhiteSpace(name))
                errorMessage = fieldName + " must not be empty.";
            else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                errorMessage = fieldName + " must not contain any of \\ / : * ? \" < > |.";
            return errorMessage.Length > 0;
        }
    }
}
