// Stand-in for the Maps common library's system facts: the operating system's name and the sizes
// of memory and paging space, read from the system (/proc/meminfo where there is one).
using System;
using System.IO;
using System.Linq;

namespace Maps.Common.Utils
{
    public static class SystemInfo
    {
        public static string GetOSFriendlyName() => Environment.OSVersion.VersionString;

        public static string GetPhysicalMemoryFormatted() => FormatMemInfo("MemTotal");

        public static string GetPagingFileSizeFormatted() => FormatMemInfo("SwapTotal");

        private static string FormatMemInfo(string key)
        {
            const string memInfo = "/proc/meminfo";
            var line = File.Exists(memInfo) ? File.ReadAllLines(memInfo).FirstOrDefault(l => l.StartsWith(key + ":")) : null;
            if (line == null)
            {
                return "Unknown";
            }
            var kiloBytes = long.Parse(line.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            return $"{kiloBytes / (1024.0 * 1024.0):F1} GB";
        }
    }
}
