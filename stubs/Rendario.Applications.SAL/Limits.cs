// Stand-in for the host's stage abstraction layer limits (Rendario.Applications.SAL.Limits): the lowest
// and highest values of a stage's travel.
namespace Rendario.Applications.SAL
{
    public struct Limits<T>
    {
        public Limits(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; }
        public T Max { get; }
    }
}
