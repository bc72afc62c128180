// Stand-in for the Maps common library's screenshot helper. Capturing the screens is device work
// with no display here, so this plain stand-in saves no picture and names none.
using System.Collections.Generic;

namespace Maps.Common.Utils
{
    public static class ScreenShotHelper
    {
        /// <summary>Saves a picture of each screen into the folder and returns their paths.</summary>
        public static IEnumerable<string> SaveAndTakeAllScreensScreenShot(string folder) => new string[0];
    }
}
