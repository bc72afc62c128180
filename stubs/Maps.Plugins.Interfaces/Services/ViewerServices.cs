// Stand-in for the plug-in SDK's viewer service contracts (Maps.Plugins.Interfaces.Services): viewer
// navigation and queries, overlay objects painted on the viewer and the cursor graphics, awaitable
// viewer interactions, and Z-stack plane browsing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Views.Interfaces;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IViewerService
    {
        /// <summary>The host hands in its viewer.</summary>
        void SetViewer(IViewer viewer);
        /// <summary>The host's handler of the field of view the services ask the viewer to show.</summary>
        EventHandler<BaseTypes.EventArgs<FovRectangle>> CurrentFovChanged { get; set; }
        bool ViewerIsInitialized { get; }
        event EventHandler<BaseTypes.EventArgs<bool>> ViewerIsInitializedChanged;
        FovRectangle ActualFieldOfView { get; }
        BaseTypes.Angle ViewerRotation { get; }
        event EventHandler<BaseTypes.EventArgs<BaseTypes.Angle>> ViewerRotationChanged;
        event EventHandler<PreviewViewerRotationEventArgs> PreviewRotationAngle;
        event EventHandler<AreaSelectionMadeEventArgs> AreaSelectionMade;
        void CenterAndZoomOn(FovRectangle fovRect, bool animate = false);
        void CenterAndZoomOn(IVisibleLayer visibleLayer, bool animate = false);
        void CenterOn(FovRectangle fovRect, bool animate = false);
        void CenterOn(IEnumerable<IVisibleLayer> visibleLayers, bool animate = false);
        void CenterOn(IVisibleLayer layer, bool animate = false);
        void CenterOn(FovRectangle fov, IVisibleLayer layer, bool animate = false);
        void CenterOnAllData(bool animate = false);
        void RotateTo(IVisibleLayer visibleLayer, bool animate = false);
        void RotateViewer(float angle, bool withPreview = false);
        void RotateViewerAt(double angle, System.Windows.Point location);
        FovRectangle GetRelativeFov(FovRectangle fov, IVisibleLayer visibleLayer);
        FovRectangle GetEncapsulatingFov(IVisibleLayer visibleLayer);
        FovRectangle GetEncapsulatingFov(IEnumerable<IVisibleLayer> visibleLayers);
        bool ContainsFully(FovRectangle fovRect);
        bool ContainsPartly(FovRectangle fovRect);
        FovState GetFovState();
        void SetFovState(FovState state);
        void SetFovLabel(string label, Color? labelColor, Color? backgroundColor);
        void ClearFovLabel();
        Bitmap GetImageFromFov(FovRectangle fov, BaseTypes.Length pixelSize);
        ViewerPosition GetViewerPos(BaseTypes.Position stagePosition);
        ViewerPosition GetViewerPos(IVisibleLayer visibleLayer);
        ViewerPosition GetViewerPos(IVisibleLayer visibleLayer, BaseTypes.Length x, BaseTypes.Length y);
        BaseTypes.Position GetLayerPosFromViewer(IVisibleLayer visibleLayer, ViewerPosition viewerPos);
        ViewerPickResults Pick(ViewerPosition pickPos);
        void SetLayerSelectionState(bool state);
        void UpdatePolygonPointsOnCurrentLocation(StagePointGraphic graphic);
    }

    /// <summary>An object a plug-in paints over the viewer. Position is in micrometres.</summary>
    public interface IViewerObject
    {
        BaseTypes.Position Position { get; set; }
        /// <summary>A shift in screen pixels.</summary>
        Point ScreenDisplacement { get; set; }
        bool Visible { get; set; }
        /// <summary>True: Position is within the parent layer and follows it; false: on the stage.</summary>
        bool StickWithParent { get; set; }
    }

    public interface IEllipseViewerObject : IViewerObject
    {
        Pen Pen { get; set; }
        float ScreenWidth { get; set; }
        float ScreenHeight { get; set; }
    }

    public interface ILabelViewerObject : IViewerObject
    {
        Font Font { get; set; }
        Brush Brush { get; set; }
        string Text { get; set; }
    }

    /// <summary>Graphics a plug-in has the viewer draw at the cursor.</summary>
    public interface ICurscorGraphics
    {
    }

    public interface IViewerObjectsService
    {
        IEllipseViewerObject CreateEllipseOnTop(ILayer parentLayer);
        void DestroyEllipse(IEllipseViewerObject ellipse);
        ILabelViewerObject CreateLabelOnTop(ILayer parentLayer);
        void DestroyLabel(ILabelViewerObject label);
        /// <summary>The host's viewer paints the objects.</summary>
        void PaintAll(Graphics gfx, IViewportTransform viewportTransform);
        void PaintForLayer(Graphics gfx, IViewportTransform viewportTransform, Guid layerGuid);
        void PaintFree(Graphics gfx, IViewportTransform viewportTransform, Guid layerGuid);
        event EventHandler SomethingChanged;
        ICurscorGraphics CursorGraphics { get; }
        event EventHandler CursorGraphicsChanged;
        void SetCursorGraphics(ICurscorGraphics graphics);
        void ResetCursorGraphics();
    }

    public interface IViewerInteractionService
    {
        event EventHandler WaitingForUserInteractionStarted;
        void NotifyCurrentViewerInteractionCancelled();
        event EventHandler ResetToDefaultControlRequested;
        void RequestResetToDefaultControl();
        event EventHandler AreaSelectionRequested;
        Task<AreaSelectionDetails> RequestRegionFromViewer();
        void NotifyAreaSelectionComplete(AreaSelectionDetails areaSelectionDetails);
        event EventHandler<ViewerImageCreationEventArgs> CreateImageFromViewerRegionRequested;
        Task<ImageFromViewerRegionDetails> RequestImageFromAreaSelection(int maxImageSize);
        void NotifyImageCreationComplete(Bitmap bitmap);
        event EventHandler FreeHandLineRequested;
        Task<FreeHandStageCoordinates> RequestFreeHandCoordinateLine();
        void NotifyFreeHandLineComplete(FreeHandStageCoordinates freeHandStageCoordinateEventArgs);
        event EventHandler LineSelectRequested;
        Task<LineSelectEventArgs> RequestLineSelect();
        void NotifyLineSelectComplete(LineSelectEventArgs lineSelectEventArgs);
        event EventHandler<StagePointGraphic> StagePointRequested;
        Task<ViewerStagePositionEventArgs> RequestStagePoint(StagePointGraphic optionalGraphic = null);
        void NotifyStagePointSelectionComplete(ViewerStagePositionEventArgs viewerStagePositionEventArgs);
    }

    public interface IZStackBrowserService
    {
        event EventHandler<EventArgs> OpenZStackRequested;
        event EventHandler<ZStackSettingsEventArgs> SettingsChanged;
        event EventHandler<StatusArgs> PlanesNavigationAbilityRequested;
        event EventHandler<EventArgs> PlaneUpdated;
        event EventHandler<ZStackPlaneChangedEventArgs> PlaneChanged;
        event EventHandler<ZStackValidatePlaneEventArgs> ValidatePlane;
        event EventHandler<ZStackTileLayerChangedEventArgs> TileLayerChanged;
        event EventHandler<ZStackResetPlaneChangedEventArgs> ResetPlaneChanged;
        event EventHandler<string> ClearingTooltipChanged;
        event EventHandler<BaseTypes.EventArgs<ITileLayer>> PlanesResetFinished;
        event EventHandler PlaneStatusProviderChanged;
        string ClearingQuestion { get; set; }
        void SetSettings(ZStackBrowserSettings settings);
        ZStackBrowserSettings GetSettings();
        void RequestOpenZStack();
        void ChangeLayerTo(ITileLayer tileLayer, int plane);
        void ForcePlaneUpdate();
        void ChangePlanesNavigationAbility(bool enabled);
        void ChangePlaneTo(int newPlane, SearchWay searchWay);
        bool IsTileLayerZStack(ITileLayer tileLayer);
        ITileLayer TileLayer { get; set; }
        int Plane { get; }
        string PlaneText { get; }
        bool ResetPlaneActivated { get; set; }
        bool NavigationEnabled { get; set; }
        IEnumerable<int> RelatedPlanes { get; }
        RemovalType RemovalType { get; set; }
        string DefaultClearingQuestion { get; }
        string DefaultClearingTooltip { get; }
        string ClearingTooltip { get; set; }
        IPlaneStatusProvider PlaneStatusProvider { get; set; }
        void SetRelatedPlanes(IEnumerable<int> list);
        void OnPlanesResetFinished(ITileLayer tileLayer);
    }
}
