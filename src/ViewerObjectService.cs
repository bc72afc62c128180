/*
 * Keeps a registry of overlay ellipses and labels that plugins place on the view, paints them onto
 * a System.Drawing surface, and reports when a repaint is needed. The service holds only weak
 * references to these objects, so an object its creator drops is no longer painted, and its entry
 * is pruned after the next pass over the list. Each object tied to a plugin layer is matched by
 * Guid to a visible layer of the current project, and painting uses that project layer's
 * transform. When the watched project changes, those matches are rebuilt. Objects raise
 * VisualChanged, which the service forwards as SomethingChanged. Until Initialize runs, no project
 * is known, so layer-bound objects get no project layer and are not drawn.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Views.Interfaces;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Rendario.Types;
using Rendario.Common.Quantities;
using Maps.Common.Extensions;
using System;

namespace Maps.Plugins.Services
{
    public class ViewerObjectsService : IViewerObjectsService
    {
        /// <summary>
        /// Weak references to every registered object; the list itself is the lock object for every
        /// read and write, including painting.
        /// </summary>
        private List<System.WeakReference> viewerObjectRefs;
        private PerseusProject currentProject;
        /// <summary>
        /// Setting a different project first clears the project layer of each layer-bound object,
        /// then matches it again against the new project. Setting null leaves those objects
        /// cleared, and they stop drawing until a project arrives.
        /// </summary>
        private PerseusProject CurrentProject
        {
            get { return currentProject; }
            set
            {
                if (currentProject != value)
                {

                    if (currentProject != null)
                    {
                        lock (viewerObjectRefs)
                        {
                            foreach (var viewerObjectRef in viewerObjectRefs)
                            {
                                var realViewerObject = viewerObjectRef.Target as ViewerObject;
                                if (realViewerObject != null)
                                {
                                    if (realViewerObject.PluginParentLayer != null)
                                    {
                                        realViewerObject.ProjectParentLayer = null;
                                    }
                                }
                            }
                        }
                    }

                    currentProject = value;
                    if (currentProject != null)
                    {
                        lock (viewerObjectRefs)
                        {
                            foreach (var viewerObjectRef in viewerObjectRefs)
                            {
                                var realViewerObject = viewerObjectRef.Target as ViewerObject;
                                if (realViewerObject != null)
                                {
                                    if (realViewerObject.PluginParentLayer != null)
                                    {
                                        // FirstOrDefault yields null when the new project has no
                                        // layer with that Guid; the object then draws nothing in
                                        // Paint until a later match succeeds.
                                        realViewerObject.ProjectParentLayer = CurrentProject.AllLayers<IVisibleLayer>(false).FirstOrDefault((layer) => layer.Guid == realViewerObject.PluginParentLayer.Guid);
                                    }
                                }
                            }
                            // Pruning happens only on the non-null branch; with a null project,
                            // dead entries stay until the next paint or removal.
                            viewerObjectRefs.RemoveAll(wr => wr.Target == null);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Changed only through SetCursorGraphics and ResetCursorGraphics, each of which raises
        /// CursorGraphicsChanged.
        /// </summary>
        public ICurscorGraphics CursorGraphics { get; private set; }
        public event System.EventHandler SomethingChanged;
        public event EventHandler CursorGraphicsChanged;

        /// <summary>
        /// Looked up from the service locator on each access rather than cached.
        /// </summary>
        private IProjectService projectService
        {
            get { return MapsServices.GetService<IProjectService>(); }
        }

        public ViewerObjectsService()
        {
            viewerObjectRefs = new List<WeakReference>();
        }

        /// <summary>
        /// The handler is subscribed before the current project is read. Calling this twice
        /// subscribes the handler twice.
        /// </summary>
        public void Initialize(IProjectWatcher projectWatcher)
        {
            projectWatcher.ProjectChanged += ProjectWatcher_ProjectChanged;
            CurrentProject = projectService.CurrentProject;
        }

        private void ProjectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
            CurrentProject = e.NewProject;
        }

        /// <summary>
        /// Paints every live object regardless of layer; each object's Paint decides whether it can
        /// draw. The lock is held while painting, so adding or removing from another thread waits
        /// until the pass ends.
        /// </summary>
        public void PaintAll(System.Drawing.Graphics gfx, IViewportTransform viewportTransform)
        {
            lock (viewerObjectRefs)
            {
                foreach (var viewerObjectRef in viewerObjectRefs)
                {
                    var viewerObject = viewerObjectRef.Target as ViewerObject;
                    if (viewerObject != null)
                    {
                        viewerObject.Paint(gfx, viewportTransform);
                    }
                }
                viewerObjectRefs.RemoveAll(wr => wr.Target == null);
            }
        }

        /// <summary>
        /// Paints only objects whose plugin layer has the given Guid; objects without a plugin
        /// layer are skipped here.
        /// </summary>
        public void PaintForLayer(Graphics gfx, IViewportTransform viewportTransform, System.Guid layerGuid)
        {
            lock (viewerObjectRefs)
            {
                foreach (var viewerObjectRef in viewerObjectRefs)
                {
                    var viewerObject = viewerObjectRef.Target as ViewerObject;
                    if (viewerObject != null && viewerObject.PluginParentLayer != null && viewerObject.PluginParentLayer.Guid == layerGuid)
                    {
                        viewerObject.Paint(gfx, viewportTransform);
                    }
                }
                viewerObjectRefs.RemoveAll(wr => wr.Target == null);
            }
        }

        /// <summary>
        /// Paints only objects created without a parent layer, which Paint places directly in stage
        /// coordinates.
        /// </summary>
        public void PaintFree(Graphics gfx, IViewportTransform viewportTransform, System.Guid layerGuid)
        {
            lock (viewerObjectRefs)
            {
                foreach (var viewerObjectRef in viewerObjectRefs)
                {
                    var viewerObject = viewerObjectRef.Target as ViewerObject;
                    if (viewerObject != null && viewerObject.PluginParentLayer == null)
                    {
                        viewerObject.Paint(gfx, viewportTransform);
                    }
                }
                viewerObjectRefs.RemoveAll(wr => wr.Target == null);
            }
        }

        private void OnSomethingChanged()
        {
            SomethingChanged?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// A null parentLayer makes a free ellipse. The returned object starts invisible, with zero
        /// size, so the caller must size it and set Visible before anything shows.
        /// </summary>
        public IEllipseViewerObject CreateEllipseOnTop(Maps.Plugins.Interfaces.ILayer parentLayer)
        {
            var ellipseViewerObject = new EllipseViewerObject(parentLayer);
            AddViewerObject(ellipseViewerObject);
            return ellipseViewerObject;
        }

        public void DestroyEllipse(IEllipseViewerObject ellipse)
        {
            RemoveViewerObject(ellipse);
        }

        public ILabelViewerObject CreateLabelOnTop(Maps.Plugins.Interfaces.ILayer parentLayer)
        {
            var labelViewerObject = new LabelViewerObject(parentLayer);
            AddViewerObject(labelViewerObject);
            return labelViewerObject;
        }

        public void DestroyLabel(ILabelViewerObject label)
        {
            RemoveViewerObject(label);
        }

        public void SetCursorGraphics(ICurscorGraphics graphics)
        {
            this.CursorGraphics = graphics;
            CursorGraphicsChanged?.Invoke(this, System.EventArgs.Empty);
        }

        public void ResetCursorGraphics()
        {
            this.CursorGraphics = null;
            CursorGraphicsChanged?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// The cast succeeds for objects from the Create methods here; any other IViewerObject
        /// would make viewerObject null and fail on the next line.
        /// </summary>
        private void AddViewerObject(IViewerObject obj)
        {
            var viewerObject = obj as ViewerObject;
            // The object is matched to the project layer right away, so an object created after
            // the project loaded can draw without waiting for a project change.
            if (viewerObject.PluginParentLayer != null && CurrentProject != null)
            {
                viewerObject.ProjectParentLayer = CurrentProject.AllLayers<IVisibleLayer>(false).FirstOrDefault((layer) => layer.Guid == viewerObject.PluginParentLayer.Guid);
            }
            
            // The subscription makes the object hold a reference to the service, not the reverse,
            // so the weak reference still lets an unreferenced object be collected.
            viewerObject.VisualChanged += viewerObject_VisualChanged;
            lock (viewerObjectRefs)
            {
                viewerObjectRefs.Add(new WeakReference(viewerObject));
            }
            this.OnSomethingChanged();
        }

        private void RemoveViewerObject(IViewerObject obj)
        {
            var viewerObject = obj as ViewerObject;
            viewerObject.VisualChanged -= viewerObject_VisualChanged;
            lock (viewerObjectRefs)
            {
                // Removes this object's entry and any dead entries in one pass; an object that was
                // never added only triggers the prune.
                viewerObjectRefs.RemoveAll(wr => wr.Target == null || (wr.Target as ViewerObject) == viewerObject);
            }
            this.OnSomethingChanged();
        }

        void viewerObject_VisualChanged(object sender, EventArgs e)
        {
            this.OnSomethingChanged();
        }
    }

    /// <summary>
    /// Common state for overlay objects. Position, ScreenDisplacement and subclass style setters
    /// raise VisualChanged only while visible, because a hidden object's look does not affect the
    /// screen. Visible and StickWithParent always raise it.
    /// </summary>
    abstract class ViewerObject : IViewerObject
    {
        private Position position;
        private Point screenDisplacement;
        private bool visible;
        /// <summary>
        /// The object starts hidden. Setting Visible to false here raises no event, because the
        /// field is already false.
        /// </summary>
        public ViewerObject(Maps.Plugins.Interfaces.ILayer parentLayer)
        {
            this.PluginParentLayer = parentLayer;
            this.Position = new Position();
            this.Visible = false;
        }

        public abstract void Paint(System.Drawing.Graphics gfx, IViewportTransform viewportTransform);

        public Maps.Plugins.Interfaces.ILayer PluginParentLayer { get; private set; }

        /// <summary>
        /// Assigned by the service when it matches PluginParentLayer's Guid against the project;
        /// null means no match or no project.
        /// </summary>
        public IVisibleLayer ProjectParentLayer { get; set; }

        public Position Position
        {
            get { return position; }
            set
            {
                if (position != value)
                {
                    position = value;
                    if (this.Visible)
                    {
                        OnVisualChanged();
                    }
                }
            }
        }
        public Point ScreenDisplacement
        {
            get { return screenDisplacement; }
            set
            {
                if (screenDisplacement != value)
                {
                    screenDisplacement = value;
                    if (this.Visible)
                    {
                        OnVisualChanged();
                    }
                }
            }
        }
        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible != value)
                {
                    visible = value;
                    OnVisualChanged();
                }
            }
        }
        private bool stickWithParent = true;
        public bool StickWithParent
        {
            get { return stickWithParent; }
            set
            {
                if (stickWithParent != value)
                {
                    stickWithParent = value;
                    OnVisualChanged();
                }
            }
        }

        public event EventHandler VisualChanged;
        protected void OnVisualChanged()
        {
            VisualChanged?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Turns Position into view pixels. A missing X or Y falls back to the default value of its
        /// type.
        /// </summary>
        protected System.Windows.Point GetDrawingPosition(IViewportTransform viewportTransform)
        {
            PointLength point = new PointLength(Position.X.GetValueOrDefault().ToRendarioType(), Position.Y.GetValueOrDefault().ToRendarioType());
            System.Windows.Point drawingPosition;
            // When sticking with the parent, the point is treated as layer coordinates and follows
            // the project layer's own transform.
            if (StickWithParent)
            {
                drawingPosition = viewportTransform.LayerToView(ProjectParentLayer, point);
            }
            else
            {
                // Otherwise the point is read as stage micrometres and rotated about the stage
                // origin by the object's own rotation minus the stage rotation. For example, a
                // stage rotation of 30° and no R give -30°, so (1000, 0) µm becomes about (866,
                // -500) µm before StageToView.
                System.Windows.Point pos = new System.Windows.Point(point.X.GetValue(LinearUnit.Micrometers), point.Y.GetValue(LinearUnit.Micrometers));
                var matrix = new System.Windows.Media.Matrix();
                // A null rotation on Position counts as 0°.
                matrix.Rotate(-viewportTransform.StageR.GetValue(AngleUnit.Degrees) + (position.R?.Degrees ?? 0));
                pos = matrix.Transform(pos);
                PointLength pointLength = new PointLength(pos.X, pos.Y, LinearUnit.Micrometers);
                var drawingPos = viewportTransform.StageToView(pointLength);
                drawingPosition = new System.Windows.Point(drawingPos.X, drawingPos.Y);
            }
            return drawingPosition;
        }
    }

    /// <summary>
    /// Draws an unfilled ellipse with a fixed pixel size, centred on its position plus the pixel
    /// displacement.
    /// </summary>
    class EllipseViewerObject : ViewerObject, IEllipseViewerObject
    {
        public EllipseViewerObject(Maps.Plugins.Interfaces.ILayer parentLayer)
            : base(parentLayer)
        {
            // These defaults raise no event, because the object is still invisible.
            this.Pen = Pens.White;
            this.ScreenWidth = 0;
            this.ScreenHeight = 0;
        }

        public override void Paint(Graphics gfx, IViewportTransform viewportTransform)
        {
            // Layer-bound objects draw only once matched to a project layer; free objects use
            // stage coordinates. A layer-bound object with no match draws nothing.
            if (Visible)
            {
                if (ProjectParentLayer != null)
                {
                    System.Windows.Point drawingPosition = GetDrawingPosition(viewportTransform);
                   
                    // The bounding box is centred on the anchor. For example, an anchor at (100,
                    // 50), a size of 20×10 and a displacement of (3, 0) give a box whose corner is
                    // at (93, 45).
                    gfx.DrawEllipse(Pen, (float)(drawingPosition.X - ScreenWidth / 2f + ScreenDisplacement.X),
                                (float)(drawingPosition.Y - ScreenHeight / 2f + ScreenDisplacement.Y),
                                this.ScreenWidth, this.ScreenHeight);
                }
                else if (PluginParentLayer == null)
                {
                    // Free objects skip GetDrawingPosition, so StickWithParent and the rotation in
                    // Position have no effect on them.
                    PointLength point = new PointLength(Position.X.GetValueOrDefault().ToRendarioType(), Position.Y.GetValueOrDefault().ToRendarioType());
                    var viewPoint = viewportTransform.StageToView(point);
                    gfx.DrawEllipse(Pen, Convert.ToSingle(viewPoint.X) - ScreenWidth / 2f + ScreenDisplacement.X,
                                Convert.ToSingle(viewPoint.Y) - ScreenHeight / 2f + ScreenDisplacement.Y,
                                this.ScreenWidth, this.ScreenHeight);
                }
            }
        }

        private Pen pen;
        public Pen Pen
        {
            get { return pen; }
            set
            {
                if (pen != value)
                {
                    pen = value;
                    if (this.Visible)
                    {
                        OnVisualChanged();
                    }
                }
            }
        }

        private float screenWidth;
        public float ScreenWidth
        {
            get { return screenWidth; }
            set
            {
                // A value that the helper judges equal to the current width is ignored, so small
                // float noise raises no VisualChanged.
                if (Common.Types.Decimal.FloatEqualsWithDelta(screenWidth, value))
                {
                    return;
                }
                screenWidth = value;
                if (this.Visible)
                {
                    OnVisualChanged();
                }
            }
        }

        private float screenHeight;
        public float ScreenHeight
        {
            get { return screenHeight; }
            set
            {
                // The same tolerance check as ScreenWidth, applied to the height.
                if (Common.Types.Decimal.FloatEqualsWithDelta(screenHeight, value))
                {
                    return;
                }

                screenHeight = value;
                if (this.Visible)
                {
                    OnVisualChanged();
                }
            }
        }
    }

    /// <summary>
    /// Draws text centred horizontally on its position, with its top edge at the anchor's y plus
    /// the displacement.
    /// </summary>
    class LabelViewerObject : ViewerObject, ILabelViewerObject
    {
        public LabelViewerObject(Maps.Plugins.Interfaces.ILayer parentLayer)
            : base(parentLayer)
        {
            // These defaults raise no event, because the object is still invisible.
            this.Font = SystemFonts.DefaultFont;
            this.Brush = Brushes.White;
            this.Text = string.Empty;
        }

        public override void Paint(Graphics gfx, IViewportTransform viewportTransform)
        {
            if (Visible)
            {
                if (ProjectParentLayer != null)
                {
                    System.Windows.Point position = GetDrawingPosition(viewportTransform);

                    // The text is measured on each paint, so changes to Text or Font take effect
                    // on the next pass. For example, text 40 pixels wide at an anchor of (100, 50)
                    // is drawn starting at (80, 50).
                    SizeF textSize = gfx.MeasureString(Text, Font);
                    gfx.DrawString(Text, Font, Brush, (float)(position.X - textSize.Width / 2f + ScreenDisplacement.X),
                                (float)(position.Y + ScreenDisplacement.Y));
                }
                else if ( PluginParentLayer == null)
                {
                    // The free-object path matches the ellipse's: stage coordinates go straight
                    // through StageToView, with no layer and no rotation.
                    PointLength point = new PointLength(Position.X.GetValueOrDefault().ToRendarioType(), Position.Y.GetValueOrDefault().ToRendarioType());
                    var viewPoint = viewportTransform.StageToView(point);
                    SizeF textSize = gfx.MeasureString(Text, Font);
                    gfx.DrawString(Text, Font, Brush, Convert.ToSingle(viewPoint.X) - textSize.Width / 2f + ScreenDisplacement.X,
                                Convert.ToSingle(viewPoint.Y) + ScreenDisplacement.Y);
                }
            }
        }

        private Font font;
        public Font Font
        {
            get { return font; }
            set
            {
                if (font != value)
                {
                    font = value;
                    if (this.Visible)
                    {
                        OnVisualChanged();
                    }
                }
            }
        }

        private Brush brush;
        public Brush Brush
        {
            get { return brush; }
            set
            {
                if (brush != value)
                {
                    brush = value;
                    if (this.Visible)
                    {
                        OnVisualChanged();
                    }
                }
            }
        }

        private string text;
        public string Text
        {
            get { return text; }
            set
            {
                // The string comparison is by value, so assigning equal text raises no event.
                if (text != value)
                {
                    text = value;
                    if (this.Visible)
                    {
                        OnVisualChanged();
                    }
                }
            }
        }
    }
}
