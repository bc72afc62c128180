/*
 * Log writer with a fixed 10 MiB circular file capacity.
 */
namespace Maps.Plugins.Services.Logging
{
    public class RollingFileWriter : LogWriter
    {
        public RollingFileWriter(string fileName) : base(fileName, 10 * 1024 * 1024)
        {
           
        }
    }

}
