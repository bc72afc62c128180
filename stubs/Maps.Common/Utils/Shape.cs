// Stand-in for the Maps common library's shapes (Maps.Common.Utils): a line, ellipse, rectangle or circle
// on the stage, given as the centre, size and angle of the area it covers.
using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Common.Utils
{
    public class Shape
    {
        private Shape(Position position, Length width, Length height, Angle angle, bool isEllipse)
        {
            Position = position;
            Width = width;
            Height = height;
            Angle = angle;
            IsEllipse = isEllipse;
        }

        public Position Position { get; }
        public Length Width { get; }
        public Length Height { get; }
        public Angle Angle { get; }
        public bool IsEllipse { get; }

        /// <summary>Centred between the ends, as long as the line, as high as it is thick, turned along it.</summary>
        public static Shape FromLine(Position left, Position right, Length thickness)
        {
            double dx = right.X.Value.Meters - left.X.Value.Meters;
            double dy = right.Y.Value.Meters - left.Y.Value.Meters;
            var centre = new Position(Length.FromMeters(left.X.Value.Meters + dx / 2), Length.FromMeters(left.Y.Value.Meters + dy / 2), left.Z);
            return new Shape(centre, Length.FromMeters(Math.Sqrt(dx * dx + dy * dy)), thickness, Angle.FromDegrees(Math.Atan2(dy, dx) * 180 / Math.PI), false);
        }

        public static Shape FromEllipse(Position centre, Length width, Length height, Angle angle) =>
            new Shape(centre, width, height, angle, true);

        public static Shape FromRectangle(Position centre, Length width, Length height, Angle angle) =>
            new Shape(centre, width, height, angle, false);

        public static Shape FromCircle(Position centre, Length radius) =>
            new Shape(centre, radius * 2, radius * 2, Angle.Empty, true);
    }
}
