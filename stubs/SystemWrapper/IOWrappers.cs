// Stand-in for SystemInterface.IO / SystemWrapper.IO (served by no registry): replaceable file, folder
// and path operations, each wrapper handing on to System.IO.
using System.IO;

namespace SystemInterface.IO
{
    public interface IFile
    {
        bool Exists(string path);
        void Delete(string path);
    }

    public interface IDirectory
    {
        bool Exists(string path);
        string[] GetDirectories(string path);
    }

    public interface IPath
    {
        char DirectorySeparatorChar { get; }
        string Combine(string path1, string path2);
        string GetFileName(string path);
        string GetFileNameWithoutExtension(string path);
        string GetExtension(string path);
        string GetTempPath();
    }
}

namespace SystemWrapper.IO
{
    using SystemInterface.IO;

    public class FileWrap : IFile
    {
        public bool Exists(string path) => File.Exists(path);
        public void Delete(string path) => File.Delete(path);
    }

    public class DirectoryWrap : IDirectory
    {
        public bool Exists(string path) => Directory.Exists(path);
        public string[] GetDirectories(string path) => Directory.GetDirectories(path);
    }

    public class PathWrap : IPath
    {
        public char DirectorySeparatorChar => Path.DirectorySeparatorChar;
        public string Combine(string path1, string path2) => Path.Combine(path1, path2);
        public string GetFileName(string path) => Path.GetFileName(path);
        public string GetFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path);
        public string GetExtension(string path) => Path.GetExtension(path);
        public string GetTempPath() => Path.GetTempPath();
    }
}
