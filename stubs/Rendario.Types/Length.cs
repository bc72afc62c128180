// Stand-in for the host framework's length type (Rendario.Types.Length).
namespace Rendario.Types
{
    public struct Length
    {
        private Length(double meters) { Meters = meters; }

        public double Meters { get; }

        public static Length FromMeters(double meters) => new Length(meters);
    }
}
