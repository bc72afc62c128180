// Stand-in for the Maps common library's number helpers (Maps.Common.Types.Decimal).
using System;

namespace Maps.Common.Types
{
    public static class Decimal
    {
        /// <summary>True when both are null, or both have values that differ by less than delta.</summary>
        public static bool DoubleEqualsWithDelta(double? a, double? b, double delta = 1e-6)
        {
            if (!a.HasValue || !b.HasValue)
                return a.HasValue == b.HasValue;
            return Math.Abs(a.Value - b.Value) < delta;
        }

        /// <summary>True when a and b differ by less than delta.</summary>
        public static bool FloatEqualsWithDelta(float a, float b, float delta = 1e-6f) => Math.Abs(a - b) < delta;
    }
}
