// Stand-in for the Maps common library's point mapping (Maps.Common.Utils): a source point and the
// point it maps to.
using System.Collections.Generic;
using System.Windows;

namespace Maps.Common.Utils
{
    public class PointMapping
    {
        public PointMapping(Point source, Point target)
        {
            Source = source;
            Target = target;
        }

        public Point Source { get; }
        public Point Target { get; }

        public KeyValuePair<Point, Point> ToKeyValuePair() => new KeyValuePair<Point, Point>(Source, Target);
    }
}
