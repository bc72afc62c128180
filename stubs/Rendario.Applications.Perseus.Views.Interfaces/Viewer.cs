// Stand-in for the host's viewer (Rendario.Applications.Perseus.Views): a renderer, so only the state
// the services change is kept: whether drawing is suspended, the field of view (centre and size in the
// viewer's plane, in meters, whose Y axis points opposite to the stage's), the rotation, the stage
// position, the FOV frame's state and label, and whether layers can be selected. It maps the stage and
// the layers onto its viewport of ViewportWidth x ViewportHeight pixels, the field of view filling it.
using System;
using System.Drawing;
using System.Linq;
using Maps.Common.Extensions;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Quantities;
using Rendario.Types;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;
using IVisibleLayer = Rendario.Applications.Perseus.Project.IVisibleLayer;

namespace Rendario.Applications.Perseus.Views.Interfaces
{
    public interface IViewer
    {
        void SuspendDrawing();
        void ResumeDrawing();
        event EventHandler<AreaSelectionMadeEventArgs> AreaSelectionMade;
        event EventHandler ViewerRotationChanged;
        FovRectangle ActualFieldOfView { get; }
        void CenterAndZoomOn(FovRectangle fov, bool animate);
        void CenterOn(FovRectangle fov, bool animate);
        ViewerStagePosition CurrentStagePosition { get; }
        bool ContainsFully(FovRectangle fov);
        bool ContainsPartly(FovRectangle fov);
        BaseTypes.Angle ViewerRotation { get; }
        void RotateViewer(float angle);
        void RotateViewerAt(double angle, System.Windows.Point location);
        FovState GetFovState();
        void SetFovState(FovState state);
        void SetFovLabel(string label, Color? labelColor, Color? backgroundColor);
        void ClearFovLabel();
        Bitmap GetImageFromFov(FovRectangle fov, BaseTypes.Length pixelSize);
        ViewerPosition GetViewerPos(BaseTypes.Position stagePosition);
        ViewerPosition GetViewerPos(IVisibleLayer layer);
        ViewerPosition GetViewerPos(IVisibleLayer layer, BaseTypes.Length x, BaseTypes.Length y);
        BaseTypes.Position GetLayerPosFromViewer(IVisibleLayer layer, ViewerPosition viewerPos);
        ViewerPickResults Pick(ViewerPosition pickPos);
        void SetLayerSelectionState(bool state);
        void UpdatePolygonPointsOnCurrentLocation(StagePointGraphic graphic);
    }

    /// <summary>Maps the stage and the layers onto the viewer's pixels.</summary>
    public interface IViewportTransform
    {
        Angle StageR { get; }
        PointD StageToView(PointLength stagePoint);
        System.Windows.Point LayerToView(IVisibleLayer layer, PointLength layerPoint);
    }

    /// <summary>The stage's position as the viewer knows it; R only when the stage has a rotation axis.</summary>
    public struct ViewerStagePosition
    {
        public ViewerStagePosition(Length x, Length y, Angle? r = null)
        {
            X = x;
            Y = y;
            HasR = r.HasValue;
            R = r.GetValueOrDefault();
        }

        public Length X { get; }
        public Length Y { get; }
        public bool HasR { get; }
        public Angle R { get; }
    }
}

namespace Rendario.Applications.Perseus.Views
{
    using Rendario.Applications.Perseus.Views.Interfaces;

    public class Viewer : IViewer, IViewportTransform
    {
        private readonly IProjectService projectService;
        private double centerX, centerY, width = 1e-3, height = 1e-3;
        private double rotation;
        private FovState fovState;

        /// <summary>projectService gives the project the viewer shows, for picks.</summary>
        public Viewer(IProjectService projectService = null)
        {
            this.projectService = projectService;
        }

        /// <summary>True from a SuspendDrawing until the next ResumeDrawing.</summary>
        public bool IsDrawingSuspended { get; private set; }

        public void SuspendDrawing() => IsDrawingSuspended = true;

        public void ResumeDrawing() => IsDrawingSuspended = false;

        public int ViewportWidth { get; set; } = 1000;
        public int ViewportHeight { get; set; } = 1000;

        /// <summary>Set by the host as the stage moves.</summary>
        public ViewerStagePosition CurrentStagePosition { get; set; }

        public string FovLabel { get; private set; }
        public Color? FovLabelColor { get; private set; }
        public Color? FovLabelBackground { get; private set; }
        public bool LayerSelectionEnabled { get; private set; } = true;

        public event EventHandler<AreaSelectionMadeEventArgs> AreaSelectionMade;
        public event EventHandler ViewerRotationChanged;

        /// <summary>The user drags out an area.</summary>
        public void SelectArea(FovRectangle area) => AreaSelectionMade?.Invoke(this, new AreaSelectionMadeEventArgs(area));

        public FovRectangle ActualFieldOfView => new FovRectangle
        {
            X = new Maps.Plugins.DataTypes.Length(centerX),
            Y = new Maps.Plugins.DataTypes.Length(centerY),
            Width = new Maps.Plugins.DataTypes.Length(width),
            Height = new Maps.Plugins.DataTypes.Length(height),
            Angle = StageR.ToPluginType()
        };

        public void CenterAndZoomOn(FovRectangle fov, bool animate)
        {
            CenterOn(fov, animate);
            width = fov.Width.Meters;
            height = fov.Height.Meters;
        }

        /// <summary>Whether the last centring was asked to animate (this viewer moves at once).</summary>
        public bool LastCenteringAnimated { get; private set; }

        public void CenterOn(FovRectangle fov, bool animate)
        {
            centerX = fov.X.Meters;
            centerY = fov.Y.Meters;
            LastCenteringAnimated = animate;
        }

        public bool ContainsFully(FovRectangle fov) =>
            fov.Left.Meters >= centerX - width / 2 && fov.Right.Meters <= centerX + width / 2 &&
            fov.Top.Meters >= centerY - height / 2 && fov.Bottom.Meters <= centerY + height / 2;

        public bool ContainsPartly(FovRectangle fov) =>
            fov.Left.Meters < centerX + width / 2 && fov.Right.Meters > centerX - width / 2 &&
            fov.Top.Meters < centerY + height / 2 && fov.Bottom.Meters > centerY - height / 2;

        public BaseTypes.Angle ViewerRotation => new BaseTypes.Angle(rotation);

        public void RotateViewer(float angle) => rotation = angle;

        /// <summary>Turns the view to angle about location (the viewer's plane, meters), as the user does.</summary>
        public void RotateViewerAt(double angle, System.Windows.Point location)
        {
            var matrix = System.Windows.Media.Matrix.Identity;
            matrix.RotateAt(angle - rotation, location.X, location.Y);
            var center = matrix.Transform(new System.Windows.Point(centerX, centerY));
            centerX = center.X;
            centerY = center.Y;
            rotation = angle;
            ViewerRotationChanged?.Invoke(this, EventArgs.Empty);
        }

        public FovState GetFovState() => fovState;

        public void SetFovState(FovState state) => fovState = state;

        public void SetFovLabel(string label, Color? labelColor, Color? backgroundColor)
        {
            FovLabel = label;
            FovLabelColor = labelColor;
            FovLabelBackground = backgroundColor;
        }

        public void ClearFovLabel() => SetFovLabel(null, null, null);

        /// <summary>An image of the area with pixels of pixelSize.</summary>
        public Bitmap GetImageFromFov(FovRectangle fov, BaseTypes.Length pixelSize) =>
            new Bitmap(Math.Max(1, (int)Math.Round(fov.Width.Meters / pixelSize.Meters)), Math.Max(1, (int)Math.Round(fov.Height.Meters / pixelSize.Meters)));

        public ViewerPosition GetViewerPos(BaseTypes.Position stagePosition) =>
            ToViewerPosition(StageToView(new PointLength(stagePosition.X.GetValueOrDefault().ToRendarioType(), stagePosition.Y.GetValueOrDefault().ToRendarioType())));

        /// <summary>Where the layer's centre shows, or null for a layer that lies nowhere.</summary>
        public ViewerPosition GetViewerPos(IVisibleLayer layer) =>
            LayerPlacement.Of(layer) is LayerPlacement placement
                ? ToViewerPosition(StageToView(new PointLength(placement.Center.X, placement.Center.Y)))
                : null;

        public ViewerPosition GetViewerPos(IVisibleLayer layer, BaseTypes.Length x, BaseTypes.Length y)
        {
            var point = LayerToView(layer, new PointLength(x.ToRendarioType(), y.ToRendarioType()));
            return new ViewerPosition(point.X, point.Y);
        }

        public BaseTypes.Position GetLayerPosFromViewer(IVisibleLayer layer, ViewerPosition viewerPos)
        {
            var stage = ViewToStage(viewerPos);
            var local = LayerPlacement.Of(layer)?.ToLayer(stage) ?? stage;
            return new BaseTypes.Position(local.X.ToBaseType(), local.Y.ToBaseType());
        }

        /// <summary>The visible layers of the current project that lie under the point, top of the tree first.</summary>
        public ViewerPickResults Pick(ViewerPosition pickPos)
        {
            var stage = ViewToStage(pickPos);
            var layers = (projectService?.CurrentProject?.AllLayers<VisibleLayer>() ?? Enumerable.Empty<VisibleLayer>())
                .Where(l => l.Visible && LayerPlacement.Of(l) is LayerPlacement placement && placement.Contains(stage))
                .Select(l => (Maps.Plugins.Interfaces.IVisibleLayer)Adapters.CreateAdapter(l))
                .ToList();
            return new ViewerPickResults(new BaseTypes.Position(stage.X.ToBaseType(), stage.Y.ToBaseType()), layers);
        }

        public void SetLayerSelectionState(bool state) => LayerSelectionEnabled = state;

        /// <summary>Places the graphic at the stage's current position.</summary>
        public void UpdatePolygonPointsOnCurrentLocation(StagePointGraphic graphic) =>
            graphic.Location = new BaseTypes.Position(CurrentStagePosition.X.ToBaseType(), CurrentStagePosition.Y.ToBaseType(), null,
                CurrentStagePosition.HasR ? CurrentStagePosition.R.ToBaseType() : (BaseTypes.Angle?)null);

        public Angle StageR => CurrentStagePosition.HasR ? CurrentStagePosition.R : new Angle(0);

        /// <summary>The stage point's pixel: the field of view's centre is the viewport's, turned by the view's rotation.</summary>
        public PointD StageToView(PointLength stagePoint)
        {
            var matrix = System.Windows.Media.Matrix.Identity;
            matrix.Translate(-centerX, -centerY);
            matrix.Rotate(-rotation);
            matrix.Scale(ViewportWidth / width, ViewportHeight / height);
            matrix.Translate(ViewportWidth / 2.0, ViewportHeight / 2.0);
            var view = matrix.Transform(new System.Windows.Point(stagePoint.X.Meters, -stagePoint.Y.Meters));
            return new PointD(view.X, view.Y);
        }

        /// <summary>A layer's point, from its centre along its turned axes; a layer that lies nowhere takes it as a stage point.</summary>
        public System.Windows.Point LayerToView(IVisibleLayer layer, PointLength layerPoint)
        {
            var view = StageToView(LayerPlacement.Of(layer)?.ToStage(layerPoint) ?? layerPoint);
            return new System.Windows.Point(view.X, view.Y);
        }

        private PointLength ViewToStage(ViewerPosition viewerPos)
        {
            var matrix = System.Windows.Media.Matrix.Identity;
            matrix.Translate(-ViewportWidth / 2.0, -ViewportHeight / 2.0);
            matrix.Scale(width / ViewportWidth, height / ViewportHeight);
            matrix.Rotate(rotation);
            matrix.Translate(centerX, centerY);
            var world = matrix.Transform(new System.Windows.Point(viewerPos.X, viewerPos.Y));
            return new PointLength(new Length(world.X), new Length(-world.Y));
        }

        private static ViewerPosition ToViewerPosition(PointD point) => new ViewerPosition(point.X, point.Y);
    }
}
