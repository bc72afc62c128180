/*
 * Reads an annotation shape from whichever of the Line, Ellipse, Rectangle or Circle children
 * appears first in that checking order, ignoring the rest. Positions come through the
 * ZenvetoPosition reader, sizes are micrometers and angles degrees. When none of the four children
 * exists it returns false, and AnnotationReader then falls back to its flat Position and size
 * fields.
 */
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Utils;
using Maps.Common.Utils.ZenvetoImageMatrix;
using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;
using System.Xml;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class ShapeReader : ZenvetoDataValueReaderBase<Shape>
    {
        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            ResetValue();

            XmlNode xmlLine = xmlNode.SelectSingleNode("Line");
            if (xmlLine != null)
            {
                // Left and Right end points are read with no default, while a missing Thickness
                // counts as 0 µm.
                var leftPosition = Read<ZenvetoPosition>("Left", xmlLine, context);
                var rightPosition = Read<ZenvetoPosition>("Right", xmlLine, context);
                var thickness = Read<double>("Thickness", xmlLine, context, 0.0d);
                SetValue(Shape.FromLine(leftPosition.StagePosition, rightPosition.StagePosition,
                    Length.FromMicrometers(thickness)));
                return true;
            }

            // Reached only when no Line child exists. Once a shape child is found, the method
            // commits to it and never tries a later kind.
            XmlNode xmlEllipse = xmlNode.SelectSingleNode("Ellipse");
            if (xmlEllipse != null)
            {
                // Centre has no default, while Width, Height and Angle default to 0, so a bare
                // Centre gives a zero-size shape.
                var centrePosition = Read<ZenvetoPosition>("Centre", xmlEllipse, context);
                var width = Read<double>("Width", xmlEllipse, context, 0.0d);
                var height = Read<double>("Height", xmlEllipse, context, 0.0d);
                var angle = Read<double>("Angle", xmlEllipse, context, 0.0d);
                SetValue(Shape.FromEllipse(centrePosition.StagePosition, Length.FromMicrometers(width),
                    Length.FromMicrometers(height), Angle.FromDegrees(angle)));
                return true;
            }

            XmlNode xmlRectangle = xmlNode.SelectSingleNode("Rectangle");
            if (xmlRectangle != null)
            {
                var centrePosition = Read<ZenvetoPosition>("Centre", xmlRectangle, context);
                var width = Read<double>("Width", xmlRectangle, context, 0.0d);
                var height = Read<double>("Height", xmlRectangle, context, 0.0d);
                var angle = Read<double>("Angle", xmlRectangle, context, 0.0d);
                SetValue(Shape.FromRectangle(centrePosition.StagePosition, Length.FromMicrometers(width),
                    Length.FromMicrometers(height), Angle.FromDegrees(angle)));
                return true;
            }

            XmlNode xmlCircle = xmlNode.SelectSingleNode("Circle");
            if (xmlCircle != null)
            {
                var centrePosition = Read<ZenvetoPosition>("Centre", xmlCircle, context);
                // A missing Radius gives a zero-radius circle at the centre.
                var radius = Read<double>("Radius", xmlCircle, context, 0.0d);
                SetValue(Shape.FromCircle(centrePosition.StagePosition, Length.FromMicrometers(radius)));
                return true;
            }

            // No recognised shape child; the caller then sees no Shape value.
            return false;
        }
    }
}
