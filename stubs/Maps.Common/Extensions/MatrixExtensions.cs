// Stand-in for the Maps common library's matrix extensions (Maps.Common.Extensions): the rotation a
// transform applies.
using System;
using System.Windows.Media;
using Rendario.Common.Quantities;

namespace Maps.Common.Extensions
{
    public static class MatrixExtensions
    {
        /// <summary>The angle by which the matrix turns the X axis.</summary>
        public static Angle GetAngle(this Matrix matrix) => new Angle(Math.Atan2(matrix.M12, matrix.M11));
    }
}
