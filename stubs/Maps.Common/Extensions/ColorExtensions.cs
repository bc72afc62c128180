// Stand-in for the Maps common library's colour conversions (Maps.Common.Extensions).
namespace Maps.Common.Extensions
{
    public static class ColorExtensions
    {
        public static System.Windows.Media.Color ToMediaColor(this System.Drawing.Color color) =>
            System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
    }
}
