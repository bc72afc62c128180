// Stand-in for the Maps common library's directory copier: copies a folder tree for real.
using System.IO;
using System.Threading;

namespace Maps.Common.Utils
{
    public class DirectoryCopier
    {
        private readonly string source;
        private readonly string destination;
        private readonly CancellationToken token;

        public DirectoryCopier(string source, string destination, CancellationToken token)
        {
            this.source = source;
            this.destination = destination;
            this.token = token;
        }

        public void Start() => Copy(new DirectoryInfo(source), destination);

        private void Copy(DirectoryInfo from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in from.GetFiles())
            {
                token.ThrowIfCancellationRequested();
                file.CopyTo(Path.Combine(to, file.Name), true);
            }
            foreach (var dir in from.GetDirectories())
            {
                Copy(dir, Path.Combine(to, dir.Name));
            }
        }
    }
}
