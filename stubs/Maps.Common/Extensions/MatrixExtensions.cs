// Stand-in for the Maps common library's matrix extensions (Maps.Common.Extensions).
using System;
using System.Windows.Media;
using Rendario.Common.Quantities;

namespace Maps.Common.Extensions
{
    public static class MatrixExtensions
    {
        /// <summary>The angle the matrix turns the x axis by.</summary>
        public static Angle GetAngle(this Matrix matrix) => new Angle(Math.Atan2(matrix.M12, matrix.M11));
    }
}
