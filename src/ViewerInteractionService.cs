/*
 * Turns viewer interactions into awaitable requests. Each kind has a ViewerInteractionHandler
 * built with a callback that raises the matching Requested event and a function giving that kind's
 * CanceledResults. A Request method awaits the handler's CoreRequest, and the viewer answers
 * through the matching Notify...Complete method. Area, free-hand and image requests first cancel
 * every pending interaction, while line select and stage point do not. An image request chains an
 * area selection with a second round trip that blocks a worker thread until ImageCreationComplete
 * or ImageCreationCancelled fires.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;


namespace Maps.Plugins.Services
{
    public class ViewerInteractionService : IViewerInteractionService
    {
        private readonly IDialogService dialogService;
        public event EventHandler WaitingForUserInteractionStarted;
        /// <summary>
        /// One handler per interaction kind. The second type argument is the parameter type of
        /// CoreRequest, and only the stage point handler uses it.
        /// </summary>
        private readonly ViewerInteractionHandler<AreaSelectionDetails, object> areaSelectionHandler;
        private readonly ViewerInteractionHandler<FreeHandStageCoordinates, object> freeHandLineHandler;
        private readonly ViewerInteractionHandler<LineSelectEventArgs, object> lineHandler;
        private readonly ViewerInteractionHandler<ViewerStagePositionEventArgs, StagePointGraphic> stagePointHandler;

        public ViewerInteractionService(IDialogService dialogService)
        {
            this.dialogService = dialogService;
            areaSelectionHandler = new ViewerInteractionHandler<AreaSelectionDetails, object>(p => { AreaSelectionRequested?.Invoke(this, System.EventArgs.Empty); }, () => AreaSelectionDetails.CanceledResults);
            // Every handler's waiting notification is re-raised as
            // WaitingForUserInteractionStarted, with the handler itself as the sender.
            areaSelectionHandler.WaitingOnCoreRequestToComplete += (o, e) => WaitingForUserInteractionStarted?.Invoke(o, e);

            freeHandLineHandler = new ViewerInteractionHandler<FreeHandStageCoordinates, object>(p => { FreeHandLineRequested?.Invoke(this, System.EventArgs.Empty); }, () => FreeHandStageCoordinates.CanceledResults);
            freeHandLineHandler.WaitingOnCoreRequestToComplete += (o, e) => WaitingForUserInteractionStarted?.Invoke(o, e);

            lineHandler = new ViewerInteractionHandler<LineSelectEventArgs, object>(p => { LineSelectRequested?.Invoke(this, System.EventArgs.Empty); }, () => LineSelectEventArgs.CanceledResults);
            lineHandler.WaitingOnCoreRequestToComplete += (o, e) => WaitingForUserInteractionStarted?.Invoke(o, e);

            // Unlike the other three handlers, this callback passes its parameter, the optional
            // StagePointGraphic, on as the StagePointRequested event data.
            stagePointHandler = new ViewerInteractionHandler<ViewerStagePositionEventArgs, StagePointGraphic>(p => { StagePointRequested?.Invoke(this, p); }, () => ViewerStagePositionEventArgs.CanceledResults);
            stagePointHandler.WaitingOnCoreRequestToComplete += (o, e) => WaitingForUserInteractionStarted?.Invoke(o, e);
        }

        /// <summary>
        /// Cancels the pending request on all four handlers and a waiting image request, so
        /// starting one kind of interaction also ends any other kind that is waiting.
        /// </summary>
        public void NotifyCurrentViewerInteractionCancelled()
        {
            areaSelectionHandler.NotifyCoreActionCancelled();
            freeHandLineHandler.NotifyCoreActionCancelled();
            lineHandler.NotifyCoreActionCancelled();
            stagePointHandler.NotifyCoreActionCancelled();
            // Raising this releases a worker thread blocked in GetImageFromRegion, which then
            // returns CanceledResults.
            ImageCreationCancelled?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ResetToDefaultControlRequested;
        public void RequestResetToDefaultControl()
        {
            ResetToDefaultControlRequested?.Invoke(this, EventArgs.Empty);
        }

        #region Area selection
        public event EventHandler AreaSelectionRequested;

        public async Task<AreaSelectionDetails> RequestRegionFromViewer()
        {
            // Cancel any existing requests
            NotifyCurrentViewerInteractionCancelled();

            // Awaits the handler, which completes with what the viewer passes to
            // NotifyAreaSelectionComplete.
            return await areaSelectionHandler.CoreRequest(null);
        }

        public void NotifyAreaSelectionComplete(AreaSelectionDetails areaSelectionDetails)
        {
            areaSelectionHandler.SetResponseFromCore(areaSelectionDetails);
        }
        #endregion

        #region image from selected area
        /// <summary>
        /// Both events are private. GetImageFromRegion subscribes to them only for the duration of
        /// a request, and they are raised by NotifyImageCreationComplete and
        /// NotifyCurrentViewerInteractionCancelled.
        /// </summary>
        private event EventHandler<Bitmap> ImageCreationComplete;
        private event EventHandler ImageCreationCancelled;
        public event EventHandler<ViewerImageCreationEventArgs> CreateImageFromViewerRegionRequested;

        public async Task<ImageFromViewerRegionDetails> RequestImageFromAreaSelection(int maxImageSize)
        {
            // Cancel any existing requests
            NotifyCurrentViewerInteractionCancelled();

            AreaSelectionDetails regionSelection = await areaSelectionHandler.CoreRequest(null);
            // A cancelled selection ends the request here, so no image is requested and no waiting
            // dialog is shown.
            if (regionSelection.Canceled)
            {
                return ImageFromViewerRegionDetails.CanceledResults;
            }

            return await GetImageFromRegion(regionSelection, maxImageSize);
        }

        private async Task<ImageFromViewerRegionDetails> GetImageFromRegion(AreaSelectionDetails dragDetails, int maxImageSize)
        {
            ImageFromViewerRegionDetails result = null;
            // The waiting dialog stays open for the whole round trip and is disposed when the task
            // ends, including when it ends with an exception.
            using (dialogService.ShowWaitingDialog("Generating Image. Please Wait...", "Generating Image"))
            {
                // The blocking WaitOne runs on a thread-pool thread through Task.Run, so the
                // awaiting caller's thread is not blocked.
                await Task.Run(() =>
                {
                    System.Threading.ManualResetEvent waitHandle = new System.Threading.ManualResetEvent(false);
                    EventHandler<Bitmap> gotImageCallback = (o, newImage) =>
                    {
                        result = new ImageFromViewerRegionDetails(dragDetails.DragData, newImage);
                        waitHandle.Set();
                    };
                    EventHandler cancelledCallback = (o, e) =>
                    {
                        result = ImageFromViewerRegionDetails.CanceledResults;
                        waitHandle.Set();
                    };
                    try
                    {
                        // Add Handler
                        ImageCreationComplete += gotImageCallback;
                        // Both callbacks are subscribed before the request is raised, so a reply
                        // given synchronously inside the Invoke below is not missed.
                        ImageCreationCancelled += cancelledCallback;

                        // Notify external system; with no one to make the image the request ends
                        // cancelled, as it does when it is cancelled while waiting.
                        ViewerImageCreationEventArgs args = CreateImageCreationArgsFromDragDetails(maxImageSize, dragDetails);
                        if (CreateImageFromViewerRegionRequested == null) cancelledCallback(this, EventArgs.Empty);
                        CreateImageFromViewerRegionRequested?.Invoke(this, args);

                        // Wait for response
                        waitHandle.WaitOne();
                    }
                    finally
                    {
                        // Unsubscribing in finally means later completions or cancellations no
                        // longer reach this request's callbacks, even if raising the request
                        // threw.
                        ImageCreationComplete -= gotImageCallback;
                        ImageCreationCancelled -= cancelledCallback;
                        waitHandle.Dispose();
                    }
                });
            }
            return result;
        }

        private ViewerImageCreationEventArgs CreateImageCreationArgsFromDragDetails(int maxImageSize, AreaSelectionDetails dragDetails)
        {
            ViewerDragData dragData = dragDetails.DragData;
            // The requested region comes straight from the drag data: X and Y become the top-left
            // position, and Width and Height become the size.
            Rendario.Applications.Perseus.Base.Types.Position requestedTopLeft = new Rendario.Applications.Perseus.Base.Types.Position(new Rendario.Applications.Perseus.Base.Types.Length(dragData.X), new Rendario.Applications.Perseus.Base.Types.Length(dragData.Y));
            Rendario.Types.SizeLength requestedSize = new Rendario.Types.SizeLength(dragData.Width, dragData.Height);

            // When the provided image size is too big just reduce it
            Size idealImageSize = dragDetails.IdealImageSize;
            double largestSize = Math.Max(idealImageSize.Width, idealImageSize.Height);
            if (largestSize > maxImageSize)
            {
                // Shrinks both sides by one factor, keeping the aspect ratio and truncating toward
                // zero. For example, ideal 4000x3000 with max 1000 gives largestSize 4000,
                // reduceBy 4 and a result of 1000x750. A maxImageSize of 0 makes reduceBy infinite
                // and the size 0x0.
                double reduceBy = largestSize / maxImageSize;
                int newWidth = (int)(idealImageSize.Width / reduceBy);
                int newHeight = (int)(idealImageSize.Height / reduceBy);
                idealImageSize = new Size(newWidth, newHeight);
            }

            // The viewer rotation from the drag is passed through unchanged.
            return new ViewerImageCreationEventArgs(requestedTopLeft, requestedSize, idealImageSize, dragData.ViewerRotation);
        }

        public void NotifyImageCreationComplete(Bitmap bitmap)
        {
            // If no image request is waiting, nothing is subscribed and the bitmap is dropped.
            ImageCreationComplete?.Invoke(this, bitmap);
        }
        #endregion

        #region Free hand line selection
        public event EventHandler FreeHandLineRequested;

        public async Task<FreeHandStageCoordinates> RequestFreeHandCoordinateLine()
        {
            NotifyCurrentViewerInteractionCancelled();
            return await freeHandLineHandler.CoreRequest(null);
        }

        public void NotifyFreeHandLineComplete(FreeHandStageCoordinates freeHandStageCoordinateEventArgs)
        {
            freeHandLineHandler.SetResponseFromCore(freeHandStageCoordinateEventArgs);
        }
        #endregion

        #region Line select
        public event EventHandler LineSelectRequested;

        public async Task<LineSelectEventArgs> RequestLineSelect()
        {
            // Unlike the area and free-hand requests, this does not cancel other pending
            // interactions first.
            return await lineHandler.CoreRequest(null);
        }

        public void NotifyLineSelectComplete(LineSelectEventArgs lineSelectEventArgs)
        {
            lineHandler.SetResponseFromCore(lineSelectEventArgs);
        }
        #endregion

        #region Stage point
        public event EventHandler<StagePointGraphic> StagePointRequested;

        public async Task<ViewerStagePositionEventArgs> RequestStagePoint(StagePointGraphic optionalGraphic = null)
        {
            // The optional graphic is passed to CoreRequest and reaches StagePointRequested
            // through the callback set in the constructor.
            return await stagePointHandler.CoreRequest(optionalGraphic);
        }

        public void NotifyStagePointSelectionComplete(ViewerStagePositionEventArgs viewerStagePositionEventArgs)
        {
            stagePointHandler.SetResponseFromCore(viewerStagePositionEventArgs);
        }
        #endregion
    }
}
