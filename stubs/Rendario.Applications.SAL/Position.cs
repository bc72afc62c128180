// Stand-in for the host's stage abstraction layer position (Rendario.Applications.SAL.Position).
using Rendario.Common.Quantities;

namespace Rendario.Applications.SAL
{
    public struct Position
    {
        public Position(Length x, Length y, Length? z, Angle? r, Angle? at)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            AT = at;
        }

        public Length X { get; set; }
        public Length Y { get; set; }
        public Length? Z { get; set; }
        public Angle? R { get; set; }
        /// <summary>The stage's alpha tilt.</summary>
        public Angle? AT { get; set; }
    }
}
