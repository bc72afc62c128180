/*
 * Exercises the viewer-facing plugin services against a real host: the constructor starts the
 * host, registers one 100 by 100 pixel viewer with the viewer and suspend services, and routes
 * field-of-view changes back into that viewer. Each test builds a project with image layers
 * through the helpers, then drives navigation, queries, overlay painting, cursor graphics or
 * asynchronous user interactions through the services. The tests check the results on the viewer
 * or on the returned values. Stage Y grows upward while viewer Y grows downward, so a stage
 * position of 2 mm shows up as a field-of-view Y of -2 mm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Views;
using Rendario.Applications.Perseus.Views.Interfaces;
using Xunit;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;
using IVisibleLayer = Maps.Plugins.Interfaces.IVisibleLayer;
using Quantities = Rendario.Common.Quantities;
using Sal = Rendario.Applications.SAL;

namespace Maps.Plugins.Services.Tests
{
    /// <summary>The host hands its viewer and its field-of-view handler to the services, as it does at start.</summary>
    public class ViewerTests
    {
        /// <summary>
        /// Scale factors that turn millimetre and micrometre figures into the metre values the
        /// helpers and assertions use.
        /// </summary>
        private const double Mm = 1e-3, Um = 1e-6;
        /// <summary>
        /// Each test instance gets its own application in a fresh folder, so no project or service
        /// state is shared between tests.
        /// </summary>
        private readonly PerseusApplication app = new PerseusApplication(Host.NewFolder());
        private readonly ServiceLocator.ServiceLocator locator;
        private readonly Viewer viewer;

        public ViewerTests()
        {
            // The service locator returned by starting the host is the only way the tests reach
            // the services.
            locator = Host.Start(app);
            // A 100 by 100 viewport keeps the pixel arithmetic simple: a 1 mm field of view gives
            // 10 µm per pixel, with the centre at pixel 50, 50.
            viewer = new Viewer(app.ProjectService) { ViewportWidth = 100, ViewportHeight = 100 };
            Get<IViewerService>().SetViewer(viewer);
            Get<IViewerSuspendService>().SetViewer(viewer);
            // Field-of-view requests from the service land on this viewer without animation, so
            // later assertions can read the new field of view at once.
            Get<IViewerService>().CurrentFovChanged = (s, e) => viewer.CenterAndZoomOn(e.Value, false);
        }

        private T Get<T>() => locator.GetService<T>();

        /// <summary>
        /// Opens a new project in a fresh folder and adds one group to it; calling it again
        /// replaces the open project, which one test uses to leave the first project.
        /// </summary>
        private LayerGroup OpenWithGroup()
        {
            var group = new LayerGroup { DisplayName = "G" };
            app.ProjectService.OpenProject(Host.NewFolder()).LayerGroups.Add(group);
            return group;
        }

        /// <summary>An image centred at x, y on the stage (meters), w x h large.</summary>
        private static ImagePyramidLayer Image(Rendario.Applications.Perseus.Project.ILayerGroup parent, double x, double y, double w, double h)
        {
            var image = new ImagePyramidLayer("I", false)
            {
                StagePosition = new Sal.Position { X = new Quantities.Length(x), Y = new Quantities.Length(y) },
                HorizontalFieldWidth = new Quantities.Length(w),
                VerticalFieldWidth = new Quantities.Length(h)
            };
            parent.Layers.Add(image);
            return image;
        }

        /// <summary>
        /// Wraps a host layer in its plugin adapter so it can be passed to the services'
        /// plugin-facing methods.
        /// </summary>
        private static IVisibleLayer Plugin(VisibleLayer layer) => (IVisibleLayer)Adapters.CreateAdapter(layer);

        private static FovRectangle Fov(double x, double y, double w, double h) => new FovRectangle
        {
            X = new DataTypes.Length(x), Y = new DataTypes.Length(y), Width = new DataTypes.Length(w), Height = new DataTypes.Length(h)
        };

        /// <summary>
        /// Compares all four sides in metres to nine decimal places, which is nanometre precision.
        /// </summary>
        private static void AssertFov(FovRectangle fov, double x, double y, double w, double h)
        {
            Assert.Equal(x, fov.X.Meters, 9);
            Assert.Equal(y, fov.Y.Meters, 9);
            Assert.Equal(w, fov.Width.Meters, 9);
            Assert.Equal(h, fov.Height.Meters, 9);
        }

        /// <summary>
        /// Builds a base-type position from two values given in micrometres.
        /// </summary>
        private static BaseTypes.Position Um2(double x, double y) => new BaseTypes.Position(
            new BaseTypes.Length(x, BaseTypes.Length.LengthUnit.Micrometers), new BaseTypes.Length(y, BaseTypes.Length.LengthUnit.Micrometers));

        [Fact]
        public void Navigation_CentresZoomsAndRotatesTheHostsViewer()
        {
            // The image spans 4 by 2 mm around 1 mm, 2 mm; centring on it gives 1.2 times its size
            // (4.8 by 2.4 mm), and the Y sign is flipped.
            var service = Get<IViewerService>();
            var group = OpenWithGroup();
            var image = Image(group, 1 * Mm, 2 * Mm, 4 * Mm, 2 * Mm);

            service.CenterOn(Plugin(image));
            AssertFov(viewer.ActualFieldOfView, 1 * Mm, -2 * Mm, 4.8 * Mm, 2.4 * Mm);
            AssertFov(service.GetRelativeFov(Plugin(image).GetVisibleBounds(), Plugin(image)), 1 * Mm, -2 * Mm, 4.8 * Mm, 2.4 * Mm);

            // Zooming somewhere else first proves that centring on all data moves back to the only
            // visible image.
            service.CenterAndZoomOn(Fov(0, 0, 1 * Mm, 1 * Mm));
            service.CenterOnAllData();
            AssertFov(viewer.ActualFieldOfView, 1 * Mm, -2 * Mm, 4.8 * Mm, 2.4 * Mm);
            service.CenterOn(Fov(0, 0, 1 * Mm, 1 * Mm), true);
            Assert.True(viewer.LastCenteringAnimated);

            // A layer without R counts as zero.
            image.LayerRotation = Quantities.Angle.FromDegrees(30);
            viewer.CurrentStagePosition = new ViewerStagePosition(new Quantities.Length(0), new Quantities.Length(0), Quantities.Angle.FromDegrees(15));
            service.RotateTo(Plugin(image));
            Assert.Equal(15, viewer.ViewerRotation.Degrees, 4);
            image.StagePosition = new Sal.Position { X = image.StagePosition.X, Y = image.StagePosition.Y, R = Quantities.Angle.FromDegrees(10) };
            service.RotateTo(Plugin(image));
            Assert.Equal(25, viewer.ViewerRotation.Degrees, 4);
        }

        [Fact]
        public void CenterOnAllData_TakesVisibleLayersOfNestedGroupsButNotThoseHiddenInTheTree()
        {
            // The union of the two visible images runs from -1 to 12 mm in X and 1 to 3 mm in Y: a
            // 13 by 2 mm box centred at 5.5, 2 mm, which becomes 15.6 by 2.4 mm after the 1.2
            // margin. The hidden image at 100 mm would otherwise stretch it far.
            var group = OpenWithGroup();
            Image(group, 1 * Mm, 2 * Mm, 4 * Mm, 2 * Mm);
            var inner = new LayerGroup { DisplayName = "Inner" };
            group.Layers.Add(inner);
            Image(inner, 11 * Mm, 2 * Mm, 2 * Mm, 2 * Mm);
            Image(group, 100 * Mm, 100 * Mm, 1 * Mm, 1 * Mm).HiddenInTreeview = true;

            Get<IViewerService>().CenterOnAllData();

            AssertFov(viewer.ActualFieldOfView, 5.5 * Mm, -2 * Mm, 15.6 * Mm, 2.4 * Mm);
        }

        /// <summary>
        /// A microscope manager that also reports stage limits, so the encapsulating field of view
        /// can be derived from the stage travel.
        /// </summary>
        private class LimitedMicroscope : MicroscopeManager, IStageLimitsGeometry
        {
            public Sal.Limits<BaseTypes.Position>? StageLimits { get; set; }
        }

        [Fact]
        public void EncapsulatingFov_GivesAnAreaWithoutSizeTheOtherSideOrAHundredthOfTheStageTravel()
        {
            var service = Get<IViewerService>();
            var group = OpenWithGroup();
            // Sets the current field of view to 3 by 2 mm; a layer with no size at all takes this
            // size.
            viewer.CenterAndZoomOn(Fov(0, 0, 3 * Mm, 2 * Mm), false);

            // A layer with zero width and 2 mm height becomes a 2 by 2 mm square, which the 1.2
            // margin makes 2.4 mm on each side.
            AssertFov(service.GetEncapsulatingFov(Plugin(Image(group, 0, 0, 0, 2 * Mm))), 0, 0, 2.4 * Mm, 2.4 * Mm);
            var point = Plugin(Image(group, 1 * Mm, 0, 0, 0));
            AssertFov(service.GetEncapsulatingFov(point), 1 * Mm, 0, 3 * Mm, 2 * Mm);

            // Once a connected microscope reports limits of -50 to 50 mm in X and 0 to 50 mm in Y,
            // the sizeless point gets a hundredth of that travel, 1 by 0.5 mm, in place of the
            // viewer's field of view.
            app.ActiveMicroscopeManager = new LimitedMicroscope
            {
                IsConnected = true,
                StageLimits = new Sal.Limits<BaseTypes.Position>(
                    new BaseTypes.Position(BaseTypes.Length.FromMeters(-50 * Mm), BaseTypes.Length.FromMeters(0)),
                    new BaseTypes.Position(BaseTypes.Length.FromMeters(50 * Mm), BaseTypes.Length.FromMeters(50 * Mm)))
            };
            AssertFov(service.GetEncapsulatingFov(point), 1 * Mm, 0, 1 * Mm, 0.5 * Mm);
        }

        [Fact]
        public void Rotation_IsPreviewedAndCarriedToTheNextViewer()
        {
            var service = Get<IViewerService>();
            var rotations = new List<double>();
            service.ViewerRotationChanged += (s, e) => rotations.Add(e.Value.Degrees);
            // The preview handler adds one degree, and turns a request for 90° into null; the 90°
            // request then leaves the viewer at the previous 11°.
            service.PreviewRotationAngle += (s, e) => e.Angle = e.Angle == 90 ? null : e.Angle + 1;

            service.RotateViewer(10, withPreview: true);
            service.RotateViewer(90, withPreview: true);
            Assert.Equal(11, viewer.ViewerRotation.Degrees);

            // Rotating the old viewer directly to 45° raises the rotation event too. Switching
            // viewers then carries the 45° over, raises it once more, and reports the new viewer
            // as initialised exactly once.
            viewer.RotateViewerAt(45, new System.Windows.Point(0, 0));
            var next = new Viewer();
            var initialized = new List<bool>();
            service.ViewerIsInitializedChanged += (s, e) => initialized.Add(e.Value);
            service.SetViewer(next);

            Assert.Equal(45, next.ViewerRotation.Degrees);
            Assert.Equal(new double[] { 11, 45, 45 }, rotations);
            Assert.Equal(new[] { true }, initialized);
        }

        [Fact]
        public void Queries_AreAnsweredByTheHostsViewer()
        {
            var service = Get<IViewerService>();
            var image = Image(OpenWithGroup(), 0, 0, 1 * Mm, 1 * Mm);
            // With 1 mm over 100 pixels, each pixel is 10 µm; stage point 100, 200 µm maps to 50 +
            // 10 = 60 and 50 - 20 = 30.
            service.CenterAndZoomOn(Fov(0, 0, 1 * Mm, 1 * Mm));

            AssertFov(service.ActualFieldOfView, 0, 0, 1 * Mm, 1 * Mm);
            Assert.True(service.ContainsFully(Fov(0, 0, 0.5 * Mm, 0.5 * Mm)));
            // A 1 mm field centred at 0.9 mm runs from 0.4 to 1.4 mm, so it overlaps the view's
            // 0.5 mm edge but does not fit inside it.
            Assert.False(service.ContainsFully(Fov(0.9 * Mm, 0, 1 * Mm, 1 * Mm)));
            Assert.True(service.ContainsPartly(Fov(0.9 * Mm, 0, 1 * Mm, 1 * Mm)));
            var onStage = service.GetViewerPos(Um2(100, 200));
            Assert.Equal(new[] { 60.0, 30.0 }, new[] { Math.Round(onStage.X, 6), Math.Round(onStage.Y, 6) });
            var centre = service.GetViewerPos(Plugin(image));
            Assert.Equal(new[] { 50.0, 50.0 }, new[] { Math.Round(centre.X, 6), Math.Round(centre.Y, 6) });
            // The image is centred on the stage origin, so layer coordinates map to the same
            // pixels as stage coordinates, and the reverse conversion returns 100, 200 µm.
            var inLayer = service.GetViewerPos(Plugin(image), new BaseTypes.Length(100, BaseTypes.Length.LengthUnit.Micrometers), new BaseTypes.Length(200, BaseTypes.Length.LengthUnit.Micrometers));
            Assert.Equal(new[] { 60.0, 30.0 }, new[] { Math.Round(inLayer.X, 6), Math.Round(inLayer.Y, 6) });
            var back = service.GetLayerPosFromViewer(Plugin(image), new ViewerPosition(60, 30));
            Assert.Equal(new[] { 100.0, 200.0 }, new[] { Math.Round(back.X.Value.Meters / Um, 6), Math.Round(back.Y.Value.Meters / Um, 6) });
            var pick = service.Pick(new ViewerPosition(60, 30));
            Assert.Equal(new[] { Plugin(image) }, pick.Layers);
            // A point outside the 100 by 100 viewport hits no layer.
            Assert.Empty(service.Pick(new ViewerPosition(-10, -10)).Layers);

            service.SetFovState(FovState.Live);
            Assert.Equal(FovState.Live, service.GetFovState());
            service.SetFovLabel("Live", Color.Red, null);
            Assert.Equal("Live", viewer.FovLabel);
            service.ClearFovLabel();
            Assert.Null(viewer.FovLabel);
            // A 1 by 0.5 mm field at 10 µm per pixel yields a 100 by 50 pixel bitmap.
            Assert.Equal(new Size(100, 50), service.GetImageFromFov(Fov(0, 0, 1 * Mm, 0.5 * Mm), BaseTypes.Length.FromMeters(10 * Um)).Size);
            service.SetLayerSelectionState(false);
            Assert.False(viewer.LayerSelectionEnabled);
            var graphic = new StagePointGraphic();
            viewer.CurrentStagePosition = new ViewerStagePosition(new Quantities.Length(3 * Mm), new Quantities.Length(4 * Mm));
            // The graphic's location is taken from the viewer's current stage position, 3 by 4 mm.
            service.UpdatePolygonPointsOnCurrentLocation(graphic);
            Assert.Equal(new BaseTypes.Position(BaseTypes.Length.FromMeters(3 * Mm), BaseTypes.Length.FromMeters(4 * Mm)), graphic.Location);
        }

        /// <summary>The smallest rectangle holding every pixel painted on the bitmap.</summary>
        private static Rectangle Painted(Action<Graphics> paint)
        {
            // Starts from a fresh 100 by 100 bitmap; any pixel with non-zero alpha counts as
            // painted.
            using (var bitmap = new Bitmap(100, 100))
            {
                using (var gfx = Graphics.FromImage(bitmap))
                    paint(gfx);
                var points = (from x in Enumerable.Range(0, 100) from y in Enumerable.Range(0, 100)
                              where bitmap.GetPixel(x, y).A > 0 select new Point(x, y)).ToList();
                if (points.Count == 0)
                    return Rectangle.Empty;
                // Right and bottom are one past the last painted pixel, so the result has
                // exclusive bounds; when nothing is painted, Rectangle.Empty is returned.
                return Rectangle.FromLTRB(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X) + 1, points.Max(p => p.Y) + 1);
            }
        }

        [Fact]
        public void OverlayObjects_ArePaintedOnTheirLayerOrFreeOnTheStage()
        {
            var objects = Get<IViewerObjectsService>();
            var image = Image(OpenWithGroup(), 0, 0, 1 * Mm, 1 * Mm);
            viewer.CenterAndZoomOn(Fov(0, 0, 1 * Mm, 1 * Mm), false);
            var changes = 0;
            // Creating the two objects and setting their properties raise four change
            // notifications in total, and destroying both adds two more, six in all.
            objects.SomethingChanged += (s, e) => changes++;

            var ellipse = objects.CreateEllipseOnTop(Plugin(image));
            ellipse.Position = Um2(100, 200);
            ellipse.ScreenWidth = 10;
            ellipse.ScreenHeight = 10;
            ellipse.Visible = true;
            // A null layer makes the label free on the stage rather than attached to a layer.
            var label = objects.CreateLabelOnTop(null);
            label.Text = "Label";
            label.Position = Um2(-300, 0);
            label.Visible = true;
            Assert.Equal(4, changes);

            // The ellipse is centred at pixel 60, 30, so its 10 by 10 pixel box paints from 55, 25
            // to the exclusive edge 66, 36.
            Assert.Equal(Rectangle.FromLTRB(55, 25, 66, 36), Painted(g => objects.PaintForLayer(g, viewer, image.Guid)));
            var free = Painted(g => objects.PaintFree(g, viewer, Guid.Empty));
            // The label sits at -300 µm, i.e. pixel 50 - 30 = 20. Only loose bounds are checked
            // around that centre, since text drawing sets the exact pixels.
            Assert.InRange(free.Left + free.Width / 2.0, 18, 22);
            Assert.InRange(free.Top, 50, 56);
            // Painting everything must cover the same pixels as painting the layer objects and the
            // free objects one after the other.
            Assert.Equal(Painted(g => { objects.PaintForLayer(g, viewer, image.Guid); objects.PaintFree(g, viewer, Guid.Empty); }),
                Painted(g => objects.PaintAll(g, viewer)));

            objects.DestroyEllipse(ellipse);
            objects.DestroyLabel(label);
            Assert.Equal(Rectangle.Empty, Painted(g => objects.PaintAll(g, viewer)));
            Assert.Equal(6, changes);
            // Keeps both objects reachable until here, so the garbage collector cannot reclaim
            // them while the assertions run.
            GC.KeepAlive(ellipse);
            GC.KeepAlive(label);
        }

        [Fact]
        public void OverlayObjects_AreNoLongerPaintedOnceTheirLayersProjectIsLeft()
        {
            var objects = Get<IViewerObjectsService>();
            var image = Image(OpenWithGroup(), 0, 0, 1 * Mm, 1 * Mm);
            viewer.CenterAndZoomOn(Fov(0, 0, 1 * Mm, 1 * Mm), false);
            var ellipse = objects.CreateEllipseOnTop(Plugin(image));
            // At 100, 0 µm the ellipse centres on pixel 60, 50 and paints 55, 45 to 66, 56.
            ellipse.Position = Um2(100, 0);
            ellipse.ScreenWidth = 10;
            ellipse.ScreenHeight = 10;
            ellipse.Visible = true;
            Func<Rectangle> paint = () => Painted(g => objects.PaintForLayer(g, viewer, image.Guid));
            Assert.Equal(Rectangle.FromLTRB(55, 45, 66, 56), paint());

            // Opening another project leaves the image's project, after which nothing is painted
            // for that layer any more.
            OpenWithGroup();
            Assert.Equal(Rectangle.Empty, paint());
            GC.KeepAlive(ellipse);
        }

        /// <summary>
        /// An empty implementation suffices because the service only stores and hands back the
        /// instance.
        /// </summary>
        private class Crosshair : ICurscorGraphics
        {
        }

        [Fact]
        public void CursorGraphics_AreHandedToTheViewerAndTakenBack()
        {
            var objects = Get<IViewerObjectsService>();
            var changes = 0;
            objects.CursorGraphicsChanged += (s, e) => changes++;
            var crosshair = new Crosshair();

            // Setting and resetting each raise the change event once, giving two.
            objects.SetCursorGraphics(crosshair);
            Assert.Same(crosshair, objects.CursorGraphics);
            objects.ResetCursorGraphics();
            Assert.Null(objects.CursorGraphics);
            Assert.Equal(2, changes);
        }

        [Fact]
        public async Task Interactions_AreAwaitedUntilTheViewerAnswersOrCancels()
        {
            var interactions = Get<IViewerInteractionService>();
            var asked = new List<string>();
            var graphic = new StagePointGraphic();
            interactions.AreaSelectionRequested += (s, e) => asked.Add("area");
            interactions.FreeHandLineRequested += (s, e) => asked.Add("free hand");
            interactions.LineSelectRequested += (s, e) => asked.Add("line");
            interactions.StagePointRequested += (s, g) => asked.Add("point " + (g == graphic));
            interactions.ResetToDefaultControlRequested += (s, e) => asked.Add("reset");
            interactions.WaitingForUserInteractionStarted += (s, e) => asked.Add("waiting");

            // Each request raises its own request event first and then the waiting event; the task
            // stays open until the matching notification arrives.
            var area = new AreaSelectionDetails(new ViewerDragData(0, 0, new Quantities.Length(Mm), new Quantities.Length(Mm), default(DataTypes.Angle)), new Size(10, 10));
            var region = interactions.RequestRegionFromViewer();
            Assert.False(region.IsCompleted);
            interactions.NotifyAreaSelectionComplete(area);
            Assert.Same(area, await region);

            var freeHand = new FreeHandStageCoordinates(new[] { Um2(1, 1), Um2(2, 2) });
            var line = new LineSelectEventArgs(Um2(0, 0), Um2(5, 5));
            var point = new ViewerStagePositionEventArgs(Um2(3, 3));
            // Each request is answered before the next one starts, and each task resolves to the
            // very object passed to its notification.
            var freeHandTask = interactions.RequestFreeHandCoordinateLine();
            interactions.NotifyFreeHandLineComplete(freeHand);
            var lineTask = interactions.RequestLineSelect();
            interactions.NotifyLineSelectComplete(line);
            // The stage-point request hands its graphic to the event handler; the later request
            // without one logs False.
            var pointTask = interactions.RequestStagePoint(graphic);
            interactions.NotifyStagePointSelectionComplete(point);
            Assert.Same(freeHand, await freeHandTask);
            Assert.Same(line, await lineTask);
            Assert.Same(point, await pointTask);

            var cancelled = interactions.RequestStagePoint();
            // Cancelling completes the pending request with a cancelled result rather than
            // faulting it.
            interactions.NotifyCurrentViewerInteractionCancelled();
            Assert.True((await cancelled).Canceled);
            // Resetting to default control raises only its own event, with no waiting event after
            // it.
            interactions.RequestResetToDefaultControl();

            Assert.Equal(new[] { "area", "waiting", "free hand", "waiting", "line", "waiting", "point True", "waiting", "point False", "waiting", "reset" }, asked);
        }

        [Fact]
        public async Task Interactions_ARegionEndsAPendingFreeHandLineALineDoesNotAndLateAnswersAreDropped()
        {
            var interactions = Get<IViewerInteractionService>();
            var area = new AreaSelectionDetails(new ViewerDragData(0, 0, new Quantities.Length(Mm), new Quantities.Length(Mm), default(DataTypes.Angle)), new Size(10, 10));

            // Requesting a region while a free-hand line is pending ends the line as cancelled.
            var freeHand = interactions.RequestFreeHandCoordinateLine();
            var region = interactions.RequestRegionFromViewer();
            Assert.True((await freeHand).Canceled);
            // A line request made while the region is pending does not end the region, which is
            // still completed by the later area notification.
            var line = interactions.RequestLineSelect();
            Assert.False(region.IsCompleted);
            interactions.NotifyAreaSelectionComplete(area);
            Assert.Same(area, await region);

            // This answer arrives with no region pending and is dropped, so the next region
            // request is not completed by it; the line request still pending from before ends
            // cancelled.
            interactions.NotifyAreaSelectionComplete(AreaSelectionDetails.CanceledResults);
            var next = interactions.RequestRegionFromViewer();
            Assert.False(next.IsCompleted);
            Assert.True((await line).Canceled);
        }

        [Fact]
        public async Task ImageFromArea_IsMadeByTheViewerWhileAWaitingDialogShows()
        {
            var interactions = Get<IViewerInteractionService>();
            // The drag has its top left at 1, 2 mm, a size of 4 by 2 mm and a 30° rotation; the
            // user selects 4000 by 2000 pixels.
            var drag = new ViewerDragData(1 * Mm, 2 * Mm, new Quantities.Length(4 * Mm), new Quantities.Length(2 * Mm), new DataTypes.Angle(30));
            ViewerImageCreationEventArgs asked = null;
            interactions.AreaSelectionRequested += (s, e) => interactions.NotifyAreaSelectionComplete(new AreaSelectionDetails(drag, new Size(4000, 2000)));
            interactions.CreateImageFromViewerRegionRequested += (s, e) =>
            {
                asked = e;
                // The waiting dialog is open while the image is being made.
                Assert.True(app.DialogService.WaitingDialogs.Single().IsOpen);
                // The pixel size is the width over the requested pixel count, 4 mm / 1000 = 4 µm,
                // so the 4 by 2 mm field renders to 1000 by 500 pixels.
                interactions.NotifyImageCreationComplete(viewer.GetImageFromFov(Fov(0, 0, e.Size.Width.Meters, e.Size.Height.Meters), BaseTypes.Length.FromMeters(e.Size.Width.Meters / e.ImageSize.Width)));
            };

            // A maximum of 1000 scales the 4000 by 2000 selection down to 1000 by 500, keeping its
            // 2:1 aspect.
            var result = await interactions.RequestImageFromAreaSelection(1000);

            Assert.Same(drag, result.DragData);
            Assert.Equal(new Size(1000, 500), result.Image.Size);
            Assert.Equal(new Size(1000, 500), asked.ImageSize);
            Assert.Equal(new BaseTypes.Position(BaseTypes.Length.FromMeters(1 * Mm), BaseTypes.Length.FromMeters(2 * Mm)), asked.TopLeft);
            Assert.Equal(30, asked.ViewerRotation.Degrees);
            // The waiting dialog is closed again once the image has arrived.
            Assert.False(app.DialogService.WaitingDialogs.Single().IsOpen);
        }

        [Fact]
        public async Task ImageFromArea_KeepsASmallSizeAndAsksNothingWhenTheRegionIsCancelled()
        {
            var interactions = Get<IViewerInteractionService>();
            var drag = new ViewerDragData(0, 0, new Quantities.Length(Mm), new Quantities.Length(Mm), default(DataTypes.Angle));
            var sizes = new List<Size>();
            interactions.CreateImageFromViewerRegionRequested += (s, e) =>
            {
                sizes.Add(e.ImageSize);
                interactions.NotifyImageCreationComplete(new Bitmap(e.ImageSize.Width, e.ImageSize.Height));
            };

            // Cancelling the area selection ends the request before any waiting dialog is created
            // or any image is asked for.
            var cancelled = interactions.RequestImageFromAreaSelection(1000);
            interactions.NotifyCurrentViewerInteractionCancelled();
            Assert.True((await cancelled).Canceled);
            Assert.Empty(app.DialogService.WaitingDialogs);

            // A 300 by 200 selection is already under the 1000 maximum and is passed on unscaled.
            var small = interactions.RequestImageFromAreaSelection(1000);
            interactions.NotifyAreaSelectionComplete(new AreaSelectionDetails(drag, new Size(300, 200)));
            Assert.Equal(new Size(300, 200), (await small).Image.Size);
            Assert.Equal(new[] { new Size(300, 200) }, sizes);
        }

        [Fact]
        public async Task ImageFromArea_EndsCancelledWhenNoViewerMakesItOrTheWaitIsCancelled()
        {
            var interactions = Get<IViewerInteractionService>();
            var drag = new ViewerDragData(0, 0, new Quantities.Length(Mm), new Quantities.Length(Mm), default(DataTypes.Angle));
            interactions.AreaSelectionRequested += (s, e) => interactions.NotifyAreaSelectionComplete(new AreaSelectionDetails(drag, new Size(10, 10)));
            // Races each request against a ten-second delay, so a request that never ends fails
            // the test instead of hanging it.
            Func<Task<ImageFromViewerRegionDetails>, Task<bool>> endsCancelled = async request =>
                await Task.WhenAny(request, Task.Delay(10000)) == request && request.Result.Canceled;

            // No handler makes the image here, yet the request still ends cancelled.
            Assert.True(await endsCancelled(interactions.RequestImageFromAreaSelection(1000)));
            // From here on, a viewer cancels as soon as it is asked to make the image.
            interactions.CreateImageFromViewerRegionRequested += (s, e) => interactions.NotifyCurrentViewerInteractionCancelled();
            Assert.True(await endsCancelled(interactions.RequestImageFromAreaSelection(1000)));
            // Whichever way each request ended, every waiting dialog it opened is closed.
            Assert.All(app.DialogService.WaitingDialogs, d => Assert.False(d.IsOpen));
        }
    }
}
