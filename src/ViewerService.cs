using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Views.Interfaces;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Maps.Common.Extensions;
using Point = System.Windows.Point;

namespace Maps.Plugins.Services
{
    /// <summary>
    /// Service establishing a connection to the Perseus Viewer module. All interactions with Perseus Viewer should go through this service.
    /// </summary>
    public class ViewerService : IViewerService
    {
        /// <summary>
        /// Cached rotation in degrees; it is kept while no viewer is attached so SetViewer can
        /// reapply it to a newly set viewer.
        /// </summary>
        private IViewer viewer;
        private float RotationAngle { get; set; }

        private IViewer Viewer
        {
            get => viewer;
            set
            {
                // Raises ViewerIsInitializedChanged only on a real change, so setting the same
                // viewer twice does not notify twice.
                if (this.viewer != value)
                {
                    this.viewer = value;
                    OnViewerIsInitializedChanged(this.viewer != null);
                }
            }
        }

        private IMicroscopeManager currentMicroscopeManager =>
            MapsServices.GetServices<IMicroscopeManager>().FirstOrDefault(m => m.IsConnected);

        private Rendario.Applications.SAL.Limits<Rendario.Applications.SAL.Position>? StageLimits
        {
            get
            {
                if (currentMicroscopeManager is IStageLimitsGeometry limitsGeom)
                {
                    if (limitsGeom.StageLimits.HasValue)
                    {
                        return new Rendario.Applications.SAL.Limits<Rendario.Applications.SAL.Position>(
                            limitsGeom.StageLimits.Value.Min.ToSal(),
                            limitsGeom.StageLimits.Value.Max.ToSal()
                        );
                    }                    
                }
                return null;
            }
        }


        /// <summary>
        /// Initializes the Perseus Viewer service.
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>
        /// Sets the viewer to manage according to the Perseus Viewer service.
        /// </summary>
        public void SetViewer(IViewer viewer)
        {
            // The handlers leave the previous viewer, so a replaced viewer forwards nothing and
            // calling SetViewer twice with the same viewer forwards every event once.
            if (Viewer != null)
            {
                Viewer.AreaSelectionMade -= Viewer_AreaSelectionMade;
                Viewer.ViewerRotationChanged -= ViewerRotation_Changed;
            }

            // Assigning through the property raises ViewerIsInitializedChanged before the handlers
            // below are attached. A null argument only detaches the viewer.
            Viewer = viewer;
            if (Viewer == null) return;

            Viewer.AreaSelectionMade += Viewer_AreaSelectionMade;

            Viewer.ViewerRotationChanged += ViewerRotation_Changed;
            // Reapplies the rotation cached before the viewer existed, or from the previous
            // viewer, so the new viewer starts at the same angle.
            RotateViewer(RotationAngle);
        }

        private void Viewer_AreaSelectionMade(object sender, AreaSelectionMadeEventArgs args) => AreaSelectionMade?.Invoke(this, args);

        private void ViewerRotation_Changed(object sender, System.EventArgs e)
        {
            // Keeps the cached angle in step with rotations made inside the viewer, so a later
            // SetViewer restores them.
            RotationAngle = (float)ViewerRotation.Degrees;
            ViewerRotationChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<Angle>(Angle.FromDegrees(RotationAngle)));
        }


        /// <summary>
        /// Gets the field of view of the <see cref="FovRectangle"/> for the viewer.
        /// It may be different from the full viewer's FOV in the case of an Aspect Ratio Lock.
        /// </summary>
        public FovRectangle ActualFieldOfView => Viewer.ActualFieldOfView;

        /// <summary>
        /// Focuses the viewer on the provided <see cref="FovRectangle"/>.
        /// </summary>
        /// <param name="fovRect">FOV image coordinates of the ROI</param>
        public void CenterAndZoomOn(FovRectangle fovRect, bool animate = false)
        {
            Viewer.CenterAndZoomOn(fovRect, animate);
        }

        public void CenterAndZoomOn(IVisibleLayer visibleLayer, bool animate = false)
        {
            Viewer.CenterAndZoomOn(GetEncapsulatingFov(visibleLayer), animate);
        }

        /// <summary>
        /// Focuses the viewer on the provided <see cref="FovRectangle"/>.
        /// </summary>
        /// <param name="fovRect">FOV image coordinates of the ROI</param>
        public void CenterOn(FovRectangle fovRect, bool animate = false)
        {
            Viewer.CenterOn(fovRect, animate);
        }

        public void RotateTo(IVisibleLayer visibleLayer, bool animate = false)
        {
            // Stage R is subtracted below so the resulting viewer angle is relative to the current
            // stage rotation; a stage or a layer without R counts as zero.
            Angle viewerRotatedAngle = Viewer.CurrentStagePosition.HasR ? Viewer.CurrentStagePosition.R.ToBaseType() : new Angle(0);

            var layerTransform = visibleLayer.AggregatedTransform;
            var x = visibleLayer.StagePosition.X.Value.Meters;
            // Y is negated because the viewer's Y axis points the opposite way from the stage's.
            var y = -visibleLayer.StagePosition.Y.Value.Meters;
            layerTransform.RotateAt((float)visibleLayer.LayerRotation.Degrees, x, y);

            // Layer transform angle plus layer stage R minus current stage R. For example 30 + 10
            // - 15 rotates the viewer to 25 degrees.
            var angle = layerTransform.GetAngle().ToBaseType() + visibleLayer.StagePosition.R.GetValueOrDefault().ToBaseType() - viewerRotatedAngle;         
            RotateViewer(Convert.ToSingle(angle.Degrees));
            // Centering happens after the rotation so the encapsulating FOV is computed against
            // the new orientation.
            Viewer.CenterAndZoomOn(GetEncapsulatingFov(visibleLayer), animate);
        }

        /// <summary>
        /// Checks if an ROI, rectangle for the FOV of the ROI is fully contained in the viewer.
        /// </summary>
        /// <param name="fovRect">FOV rectangle of the ROI</param>
        /// <returns>True if the ROI is fully contained, false otherwise</returns>
        public bool ContainsFully(FovRectangle fovRect) => Viewer.ContainsFully(fovRect);

        /// <summary>
        /// Checks if an ROI, rectangle for the FOV of the ROI is partly contained in the viewer.
        /// </summary>
        /// <param name="fovRect">FOV rectangle of the ROI</param>
        /// <returns>True if the ROI is at least partly contained, false otherwise</returns>
        public bool ContainsPartly(FovRectangle fovRect) => Viewer.ContainsPartly(fovRect);

        /// <inheritdoc />
        public bool ViewerIsInitialized => Viewer != null;

        /// <inheritdoc />
        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<bool>> ViewerIsInitializedChanged;

        private void OnViewerIsInitializedChanged(bool initialized)
        {
            ViewerIsInitializedChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<bool>(initialized));
        }

        /// <inheritdoc />
        public Angle ViewerRotation => Viewer.ViewerRotation;

        /// <inheritdoc />
        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<Angle>> ViewerRotationChanged;

        /// <inheritdoc />
        public event EventHandler<PreviewViewerRotationEventArgs> PreviewRotationAngle;

        /// <summary>
        /// With withPreview, PreviewRotationAngle handlers may replace the angle or set it to null
        /// to cancel the rotation completely.
        /// </summary>
        public void RotateViewer(float angle, bool withPreview = false)
        {
            if (withPreview)
            {
                var args = new PreviewViewerRotationEventArgs(angle);
                PreviewRotationAngle?.Invoke(this, args);
                if (args.Angle.HasValue)
                {
                    angle = args.Angle.Value;
                }
                else
                {
                    return;
                }
            }

            // Cached even without a viewer so SetViewer can apply it later; the changed event
            // fires only when a viewer exists.
            RotationAngle = angle;
            if (Viewer != null)
            {
                Viewer.RotateViewer(angle);
                ViewerRotationChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<Angle>(Angle.FromDegrees(angle)));
            }
        }

        /// <inheritdoc />
        public FovState GetFovState()
        {
            return Viewer.GetFovState();
        }

        /// <inheritdoc />
        public void SetFovState(FovState state)
        {
            Viewer.SetFovState(state);
        }

        /// <inheritdoc />
        public void SetFovLabel(string label, Color? labelColor, Color? backgroundColor)
        {
            Viewer.SetFovLabel(label, labelColor, backgroundColor);
        }

        /// <inheritdoc />
        public void ClearFovLabel()
        {
            Viewer.ClearFovLabel();
        }

        public event EventHandler<AreaSelectionMadeEventArgs> AreaSelectionMade;

        /// <summary>
        /// Rotates FullFrame view considering supplied average rotation angle of selection.
        /// </summary>
        /// <param name="angle"></param>
        /// <param name="location"></param>
        public void RotateViewerAt(double angle, Point location)
        {
            // Uses the field directly, so unlike RotateViewer this throws if no viewer has been
            // set.
            viewer.RotateViewerAt(angle, location);
        }

        /// <summary>
        /// Creates new image based on the specified region of interest data.
        /// </summary>
        /// <param name="fov"></param>
        /// <param name="pixelSize"></param>
        /// <returns></returns>
        public Bitmap GetImageFromFov(FovRectangle fov, Length pixelSize)
        {
            return viewer.GetImageFromFov(fov, pixelSize);
        }

        private void ChangeFov(FovRectangle fov)
        {           
            CurrentFovChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<FovRectangle>(fov));
        }

        /// <summary>
        /// Get or sets the event handler for providing current fov changes to Perseus Viewer to ensure real time tracking of current fov changes
        /// </summary>
        public System.EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<FovRectangle>> CurrentFovChanged { get; set; }

        /// <summary>
        /// Centers and zooms on All data
        /// </summary>
        public void CenterOnAllData(bool animate = false)
        {
            var layers = MapsServices.GetService<ILayersManagerService>().GetAllLayers();
            List<IVisibleLayer> layersList = new List<IVisibleLayer>();
            // Top-level visible layers are added and groups are walked recursively. A group that
            // is itself visible is added and its children are added too.
            foreach (ILayer layer in layers)
            {
                var visLayer = layer as IVisibleLayer;
                if (visLayer != null && !layer.HiddenInTreeview)
                {
                    layersList.Add(visLayer);
                }
                if (layer is ILayerGroup)
                {
                    FillVisibleLayersList((ILayerGroup)layer, layersList);
                }
            }

            CenterOnVisibleLayers(layersList, animate);
        }

        /// <summary>
        /// Centers the viewer on one or more visible layers.
        /// </summary>
        /// <param name="visibleLayers">Layers to center on.</param>
        /// <param name="animate">True if the operation should be animated, false if it should be immediate.</param>
        public void CenterOn(IEnumerable<IVisibleLayer> visibleLayers, bool animate = false)
        {
            CenterOnVisibleLayers(visibleLayers.ToList(), animate);
        }

        /// <summary>
        /// Centers the viewer on a visible layer.
        /// </summary>
        /// <param name="layer">Layer to center on.</param>
        /// <param name="animate">True if the operation should be animated, false if it should be immediate.</param>
        public void CenterOn(IVisibleLayer layer, bool animate = false)
        {
            if (layer.GetVisibleBounds() is FovRectangle fov)
            {
                CenterOn(fov, layer, animate);
            }
        }

        /// <summary>
        /// Centers the viewer on a specific fov in a layer.
        /// </summary>
        /// <param name="fov">The fov.</param>
        /// <param name="layer">The layer.</param>
        /// <param name="animate">True if the operation should be animated, false if it should be immediate.</param>
        public void CenterOn(FovRectangle fov, IVisibleLayer layer, bool animate = false)
        {
            // Runs on the dispatcher because CurrentFovChanged subscribers touch viewer state.
            MapsServices.GetService<IDispatcherService>().Invoke(new Action(() =>
            {
                ChangeFov(GetRelativeFov(fov, layer));
            }));
        }

        public FovRectangle GetRelativeFov(FovRectangle fov, IVisibleLayer visibleLayer)
        {
            var viewerFov = GetFovFromPoints(GetTransformedFov(fov, visibleLayer));
            // Inflate grows the rectangle by 20% of the width and height to leave a margin. For
            // example a 10 mm wide FOV grows by 2 mm.
            viewerFov.Inflate((viewerFov.Width.ToBaseType() * 0.2).ToPluginType(), (viewerFov.Height.ToBaseType() * 0.2).ToPluginType());
            return MakeValidFov(viewerFov);
        }

        public FovRectangle GetEncapsulatingFov(IVisibleLayer visibleLayer)
        {
            return GetEncapsulatingFov(new IVisibleLayer[] { visibleLayer });
        }

        public FovRectangle GetEncapsulatingFov(IEnumerable<IVisibleLayer> visibleLayers)
        {
            FovRectangle result = null;
            // The work runs synchronously on the dispatcher so that result is assigned before it
            // is returned.
            MapsServices.GetService<IDispatcherService>().Invoke(new Action(() =>
            {
                var viewerFov = GetFovFromLayers(visibleLayers.ToList());
                viewerFov.Inflate((viewerFov.Width.ToBaseType() * 0.2).ToPluginType(), (viewerFov.Height.ToBaseType() * 0.2).ToPluginType());
                result = MakeValidFov(viewerFov);
            }));
            return result;
        }

        /// <inheritdoc />
        public ViewerPosition GetViewerPos(Position stagePosition)
        {
            return Viewer.GetViewerPos(stagePosition);
        }

        /// <inheritdoc />
        public ViewerPosition GetViewerPos(IVisibleLayer visibleLayer)
        {
            return Viewer.GetViewerPos(Adapters.GetLayerForAdapter(visibleLayer) as Rendario.Applications.Perseus.Project.IVisibleLayer);
        }

        /// <inheritdoc />
        public ViewerPosition GetViewerPos(IVisibleLayer visibleLayer, Length x, Length y)
        {
            return Viewer.GetViewerPos(Adapters.GetLayerForAdapter(visibleLayer) as Rendario.Applications.Perseus.Project.IVisibleLayer, x, y);
        }

        /// <inheritdoc />
        public Position GetLayerPosFromViewer(IVisibleLayer visibleLayer, ViewerPosition viewerPos)
        {
            return Viewer.GetLayerPosFromViewer(Adapters.GetLayerForAdapter(visibleLayer) as Rendario.Applications.Perseus.Project.IVisibleLayer, viewerPos);
        }

        /// <inheritdoc />
        public ViewerPickResults Pick(ViewerPosition pickPos)
        {
            return Viewer.Pick(pickPos);
        }

        private FovRectangle GetFovFromPoints(Point[] fovPoints)
        {
            var fov = FovRectangle.FromPointMeters(fovPoints);
            // The FOV takes the stage R angle, or an empty angle when the stage has no R axis.
            fov.Angle = Viewer.CurrentStagePosition.HasR ? Viewer.CurrentStagePosition.R.ToPluginType() : Angle.Empty.ToPluginType();
            return fov;
        }

        private void CenterOnVisibleLayers(List<IVisibleLayer> layersList, bool animate = false)
        {
            MapsServices.GetService<IDispatcherService>().Invoke(new Action(() =>
            {
                var viewerFov = GetEncapsulatingFov(layersList);
                // Centers and zooms, as for a single layer; the 20% margin comes from
                // GetEncapsulatingFov.
                Viewer.CenterAndZoomOn(viewerFov, animate);
            }));
        }

        private void FillVisibleLayersList(ILayerGroup parentGroup, List<IVisibleLayer> layersList)
        {
            foreach (var layer in parentGroup.Layers)
            {
                var visLayer = layer as IVisibleLayer;
                if (visLayer != null && !layer.HiddenInTreeview)
                {
                    layersList.Add(visLayer);
                }
                if (layer is ILayerGroup)
                {
                    FillVisibleLayersList((ILayerGroup)layer, layersList);
                }
            }
        }

        private FovRectangle GetFovFromLayers(List<IVisibleLayer> layers)
        {
            var fovPoints = new List<Point>();
            foreach (var layer in layers)
            {
                // Layers with no visible bounds are skipped. If every layer is skipped, the point
                // array is empty, and the size of the FOV built from it depends on
                // FromPointMeters.
                if (layer.GetVisibleBounds() is FovRectangle fov)
                {
                    foreach (var transformedPoint in GetTransformedFov(fov, layer))
                    {
                        fovPoints.Add(transformedPoint);
                    }
                }
            }

            return GetFovFromPoints(fovPoints.ToArray());
        }

        private Point[] GetTransformedFov(FovRectangle fov, IVisibleLayer layer)
        {
            var fovPoints = new[]
            {
                new Point(fov.Left.Meters, fov.Top.Meters),
                new Point(fov.Right.Meters, fov.Top.Meters),
                new Point(fov.Right.Meters, fov.Bottom.Meters),
                new Point(fov.Left.Meters, fov.Bottom.Meters)
            };
            
            // The operations below change this local transform; whether that also changes the
            // layer depends on whether AggregatedTransform returns a copy.
            var layerTransform = layer.AggregatedTransform;
            var fovCenterX = fov.X.Meters;
            var fovCenterY = fov.Y.Meters;
            // The FOV's own rotation about its center is prepended, so it applies in layer space
            // before the aggregated transform.
            layerTransform.RotateAtPrepend(fov.RotationAngle.ToBaseType().Degrees, fovCenterX, fovCenterY);
            double viewerRotatedAngle;
            var layerRotatedAngle = fov.Angle.ToBaseType().Degrees;
            if (viewer.CurrentStagePosition.HasR)
            {
                viewerRotatedAngle = viewer.CurrentStagePosition.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees) - layerRotatedAngle;
            }
            else
            {
                viewerRotatedAngle = 0.0 - layerRotatedAngle;
            }

            // Rotates by the stage R angle minus the FOV angle, with the sign inverted. For
            // example stage 20 and FOV 5 gives a rotation of -15 degrees.
            layerTransform.Rotate(-viewerRotatedAngle);
            layerTransform.Transform(fovPoints);
            return fovPoints;
        }

        private FovRectangle MakeValidFov(FovRectangle rect)
        {
            // A degenerate rectangle, such as one from a single point or a line, gets a usable
            // size so zooming never targets a zero area.
            if (rect.Width.Meters <= 0 || rect.Height.Meters <= 0)
            {
                // If only one side is zero, it is made square using the other side.
                if (rect.Width.Meters <= 0 && rect.Height.Meters > 0)
                {
                    rect.Width = rect.Height;
                }
                else if (rect.Width.Meters > 0 && rect.Height.Meters <= 0)
                {
                    rect.Height = rect.Width;
                }
                else if (StageLimits.HasValue)
                {
                    // If both sides are zero, the FOV becomes 1/100 of the stage travel. For
                    // example 100 mm of travel gives 1 mm; without stage limits the current viewer
                    // FOV size is used.
                    rect.Width = ((StageLimits.Value.Max.X - StageLimits.Value.Min.X).ToBaseType() / 100).ToPluginType();
                    rect.Height = ((StageLimits.Value.Max.Y - StageLimits.Value.Min.Y).ToBaseType() / 100).ToPluginType();
                }
                else
                {
                    rect.Width = viewer.ActualFieldOfView.Width;
                    rect.Height = viewer.ActualFieldOfView.Height;
                }
            }
            
            return rect;
        }

        /// <inheritdoc />
        public void SetLayerSelectionState(bool state)
        {
            Viewer.SetLayerSelectionState(state);
        }

        /// <inheritdoc />
        public void UpdatePolygonPointsOnCurrentLocation(StagePointGraphic graphic)
        {
            Viewer.UpdatePolygonPointsOnCurrentLocation(graphic);
        }
    }
}
