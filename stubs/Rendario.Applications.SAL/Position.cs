// Stand-in for the host's stage abstraction layer position (Rendario.Applications.SAL.Position).
using Rendario.Common.Quantities;

namespace Rendario.Applications.SAL
{
    public struct Position
    {
        public Length X { get; set; }
        public Length Y { get; set; }
        public Length? Z { get; set; }
        public Angle? R { get; set; }

        public Position Copy() => this;
    }
}
