// Stand-in for the plug-in SDK's viewer data types (Maps.Plugins.Interfaces): field-of-view rectangles,
// positions in the viewer, picks, the results of the viewer's user interactions and the stage limits a
// microscope may report.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Maps.Plugins.DataTypes;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces
{
    /// <summary>
    /// A rectangle in the viewer's plane, in meters (its Y axis points opposite to the stage's), given by its
    /// centre and size. RotationAngle turns it about its centre; Angle is the stage rotation it was seen at.
    /// </summary>
    public class FovRectangle
    {
        public Length X { get; set; }
        public Length Y { get; set; }
        public Length Width { get; set; }
        public Length Height { get; set; }
        public Angle Angle { get; set; }
        public Angle RotationAngle { get; set; }

        public Length Left => new Length(X.Meters - Width.Meters / 2);
        public Length Top => new Length(Y.Meters - Height.Meters / 2);
        public Length Right => new Length(X.Meters + Width.Meters / 2);
        public Length Bottom => new Length(Y.Meters + Height.Meters / 2);

        /// <summary>The upright rectangle around the points (meters); for no points, an empty one at 0, 0.</summary>
        public static FovRectangle FromPointMeters(System.Windows.Point[] points)
        {
            if (points.Length == 0)
                return new FovRectangle();
            double left = points.Min(p => p.X), right = points.Max(p => p.X);
            double top = points.Min(p => p.Y), bottom = points.Max(p => p.Y);
            return new FovRectangle
            {
                X = new Length((left + right) / 2),
                Y = new Length((top + bottom) / 2),
                Width = new Length(right - left),
                Height = new Length(bottom - top)
            };
        }

        /// <summary>Grows the width and the height by the given lengths, keeping the centre.</summary>
        public void Inflate(Length width, Length height)
        {
            Width = new Length(Width.Meters + width.Meters);
            Height = new Length(Height.Meters + height.Meters);
        }
    }

    /// <summary>What the viewer's field-of-view frame shows.</summary>
    public enum FovState { Idle, Live }

    /// <summary>A point of the viewer, in pixels from its top left corner.</summary>
    public class ViewerPosition
    {
        public ViewerPosition(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    /// <summary>The stage position under a viewer point and the layers lying there.</summary>
    public class ViewerPickResults
    {
        public ViewerPickResults(BaseTypes.Position stagePosition, IList<IVisibleLayer> layers)
        {
            StagePosition = stagePosition;
            Layers = layers;
        }

        public BaseTypes.Position StagePosition { get; }
        public IList<IVisibleLayer> Layers { get; }
    }

    /// <summary>A graphic that marks a stage point; the viewer places it.</summary>
    public class StagePointGraphic
    {
        public BaseTypes.Position Location { get; set; }
    }

    public class AreaSelectionMadeEventArgs : EventArgs
    {
        public AreaSelectionMadeEventArgs(FovRectangle area) { Area = area; }

        public FovRectangle Area { get; }
    }

    /// <summary>A handler may replace the angle, or set it to null to cancel the rotation.</summary>
    public class PreviewViewerRotationEventArgs : EventArgs
    {
        public PreviewViewerRotationEventArgs(float angle) { Angle = angle; }

        public float? Angle { get; set; }
    }

    /// <summary>A microscope manager that knows its stage's travel.</summary>
    public interface IStageLimitsGeometry
    {
        Rendario.Applications.SAL.Limits<BaseTypes.Position>? StageLimits { get; }
    }

    /// <summary>An area dragged in the viewer: top left corner in meters, size, and the viewer's rotation.</summary>
    public class ViewerDragData
    {
        public ViewerDragData(double x, double y, Rendario.Common.Quantities.Length width, Rendario.Common.Quantities.Length height, Angle viewerRotation)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            ViewerRotation = viewerRotation;
        }

        public double X { get; }
        public double Y { get; }
        public Rendario.Common.Quantities.Length Width { get; }
        public Rendario.Common.Quantities.Length Height { get; }
        public Angle ViewerRotation { get; }
    }

    public class AreaSelectionDetails
    {
        public AreaSelectionDetails(ViewerDragData dragData, Size idealImageSize)
        {
            DragData = dragData;
            IdealImageSize = idealImageSize;
        }

        public static AreaSelectionDetails CanceledResults => new AreaSelectionDetails(null, Size.Empty) { Canceled = true };

        public ViewerDragData DragData { get; }
        /// <summary>The size in pixels of an image of the area at the viewer's full resolution.</summary>
        public Size IdealImageSize { get; }
        public bool Canceled { get; private set; }
    }

    public class ImageFromViewerRegionDetails
    {
        public ImageFromViewerRegionDetails(ViewerDragData dragData, Bitmap image)
        {
            DragData = dragData;
            Image = image;
        }

        public static ImageFromViewerRegionDetails CanceledResults => new ImageFromViewerRegionDetails(null, null) { Canceled = true };

        public ViewerDragData DragData { get; }
        public Bitmap Image { get; }
        public bool Canceled { get; private set; }
    }

    /// <summary>Asks the viewer for an image of the area at TopLeft of Size, ImageSize pixels large.</summary>
    public class ViewerImageCreationEventArgs : EventArgs
    {
        public ViewerImageCreationEventArgs(BaseTypes.Position topLeft, Rendario.Types.SizeLength size, Size imageSize, Angle viewerRotation)
        {
            TopLeft = topLeft;
            Size = size;
            ImageSize = imageSize;
            ViewerRotation = viewerRotation;
        }

        public BaseTypes.Position TopLeft { get; }
        public Rendario.Types.SizeLength Size { get; }
        public Size ImageSize { get; }
        public Angle ViewerRotation { get; }
    }

    /// <summary>The stage points of a line drawn free hand.</summary>
    public class FreeHandStageCoordinates
    {
        public FreeHandStageCoordinates(IList<BaseTypes.Position> coordinates) { Coordinates = coordinates; }

        public static FreeHandStageCoordinates CanceledResults => new FreeHandStageCoordinates(new BaseTypes.Position[0]) { Canceled = true };

        public IList<BaseTypes.Position> Coordinates { get; }
        public bool Canceled { get; private set; }
    }

    public class LineSelectEventArgs : EventArgs
    {
        public LineSelectEventArgs(BaseTypes.Position start, BaseTypes.Position end)
        {
            Start = start;
            End = end;
        }

        public static LineSelectEventArgs CanceledResults => new LineSelectEventArgs(default(BaseTypes.Position), default(BaseTypes.Position)) { Canceled = true };

        public BaseTypes.Position Start { get; }
        public BaseTypes.Position End { get; }
        public bool Canceled { get; private set; }
    }

    public class ViewerStagePositionEventArgs : EventArgs
    {
        public ViewerStagePositionEventArgs(BaseTypes.Position position) { Position = position; }

        public static ViewerStagePositionEventArgs CanceledResults => new ViewerStagePositionEventArgs(default(BaseTypes.Position)) { Canceled = true };

        public BaseTypes.Position Position { get; }
        public bool Canceled { get; private set; }
    }
}
