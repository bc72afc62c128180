// Stand-in for the Maps common library's matrix helper (Maps.Common.Utils).
using System.Windows.Media;

namespace Maps.Common.Utils
{
    public static class MatrixExtensions
    {
        /// <summary>A copy of the matrix (a value: the copy is independent of the original).</summary>
        public static Matrix Clone(this Matrix matrix) => new Matrix(matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.OffsetX, matrix.OffsetY);
    }
}
