/*
 * Finds a pattern image inside one or more layer images and turns each match into a stage
 * position, angle and size, and also wraps single OpenCV operations on image files.
 * MatchAndFindImages runs a fixed sequence of stages. It saves the pattern as a TIFF in the temp
 * directory and renders each layer's pyramid to a TIFF of at most 4096×4096 pixels. It then
 * rescales the pattern to each search image's pixel size, runs PatternImageFinder on every pair
 * and deletes the temp files. A private SearchImageData object per layer carries paths, pixel
 * sizes, pixel counts and resize factors from stage to stage, so each stage needs the fields
 * written by the one before it. MatchImageAsync feature-matches two files and converts the
 * resulting pixel offset with GetStagePositionForFoundPoint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using Maps.Common.OpenCV;
using Maps.Common.Pyramid;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using static Maps.Common.Extensions.BaseTypesConversions;
using ImagePoint = System.Windows.Point;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Decimal = Maps.Common.Types.Decimal;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Position = Rendario.Applications.Perseus.Base.Types.Position;


namespace Maps.Plugins.Services
{
    /// <summary>
    /// Its only fields are the two services passed to the constructor, and the search pipeline
    /// keeps its working data in files under the system temp path.
    /// </summary>
    public class ImageProcessingService : IImageProcessingService
    {
        #region Members

        /// <summary>
        /// Supplies each layer's pyramid, which is used for its pixel dimensions and is rendered to
        /// a file at a chosen size.
        /// </summary>
        private readonly IImageDataService imageDataService;
        /// <summary>
        /// Does the feature matching, rotation and focus-stack merging; this class passes file
        /// paths, angles in degrees and limits to it.
        /// </summary>
        private readonly IOpenCV openCv;

        #endregion // Members

        #region Creator

        public ImageProcessingService(IImageDataService imageDataService, IOpenCV openCv)
        {
            this.imageDataService = imageDataService;
            this.openCv = openCv;
        }
        #endregion // Creator

        /// <summary>
        /// Each stage reads SearchImageData fields filled by the previous stage, so their order
        /// cannot change. Cancellation is checked between stages and is also handed to the section
        /// search; a cancelled run returns an empty result. Every stage restarts progress at 0, so
        /// the callback sees per-stage percentages, with 100 sent only at the very end.
        /// </summary>
        public async Task<ImageFinderResults> MatchAndFindImages(PatternImageFinderParameters searchParams, IEnumerable<IVisibleLayer> searchLayers, BitmapSource patternImage, Length patternImagePixelSize, ProgressUpdateDelegate progressUpdateCallback, CancellationToken cancellationToken)
        {
            // All temp files of one run are placed in this same directory.
            var tempPath = System.IO.Path.GetTempPath();

            //create a list of search images that need to be matched against the pattern image. We'll use the max supported
            //image size for each search image
            List<SearchImageData> searchImages = new List<SearchImageData>();
            // One SearchImageData per layer, kept in layer order; results are later collected in
            // this same order.
            foreach (var visibleLayer in searchLayers)
            {
                searchImages.Add(new SearchImageData(visibleLayer));
            }

            //Save a temp copy of the needle image in our temp directory
            var tempPatternImageFileLocation = Path.Combine(tempPath, "tempCopyOfPatternImage.tiff");
            // The pattern goes to disk because the later stages and the finder work on file paths;
            // it is reloaded from this file once per layer.
            SaveBitmapSourceImage(patternImage, tempPatternImageFileLocation);

            if (cancellationToken.IsCancellationRequested)
                return new ImageFinderResults(new List<FoundLocation>());

            progressUpdateCallback(0, "Creating search images...");

            //now go write out an image for the max size to our temp location
            await WriteImagePyramidsAsync(searchImages, tempPath, progressUpdateCallback);

            if (cancellationToken.IsCancellationRequested)
                return new ImageFinderResults(new List<FoundLocation>());

            progressUpdateCallback(0, "Creating pattern images...");

            //now take our needle image and match it's pixel density to our search image
            await MatchPatternImagesToSearchImagesAsync(searchImages, tempPath, tempPatternImageFileLocation, patternImagePixelSize, progressUpdateCallback);

            if (cancellationToken.IsCancellationRequested)
                return new ImageFinderResults(new List<FoundLocation>());

            progressUpdateCallback(0, "Searching for sections...");

            // Collects matches from all layers into one list, layer by layer.
            List<FoundLocation> foundLocations = await FindSectionsAsync(searchParams, searchImages, patternImagePixelSize, progressUpdateCallback, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return new ImageFinderResults(new List<FoundLocation>());

            progressUpdateCallback(0, "Cleaning up...");

            // Removes the pattern copy, every resized pattern copy and every rendered search image
            // written above.
            DeleteTempImages(searchImages, tempPatternImageFileLocation, progressUpdateCallback);

            progressUpdateCallback(100, "All done");
            return new ImageFinderResults(foundLocations);
        }

        /// <summary>
        /// Runs the matcher on a worker thread. Any exception from the matcher or from the position
        /// conversion sets passed to false and leaves the location null, and it does not propagate.
        /// The two limits are passed straight to the matcher.
        /// </summary>
        public async Task<MatchImageResults> MatchImageAsync(MatchImageParameters matchParams)
        {
            FoundLocation foundLocation = null;
            var passed = true;
            await Task.Run(() =>
            {
                try
                {
                    const int maxTrackablePoints = 1000;
                    const int minGoodMatches = 35;
                    var imageOffset = openCv.MatchFeatureAndOverwrite(matchParams.FirstImageFile, matchParams.SecondImageFile, maxTrackablePoints, minGoodMatches);
                    // The X offset is negated and Y is passed as is; the conversion is relative to
                    // the second image's stage position and rotation, using the given pixel size
                    // and pattern dimensions.
                    foundLocation = GetStagePositionForFoundPoint(-imageOffset.XOffset, imageOffset.YOffset, imageOffset.ROffset, matchParams.SecondImageStagePosition, matchParams.SecondImageRotation, matchParams.PixelSize, matchParams.PatternWidth, matchParams.PatternHeight);
                }
                catch (Exception e)
                {
                    passed = false;
                }
            });

            return new MatchImageResults(foundLocation, passed);
        }

        /// <summary>
        /// Same match as MatchImageAsync, but it returns the raw offset without converting it to a
        /// stage position; on any exception the offset is null and the flag is false.
        /// </summary>
        public async Task<Tuple<ImageOffset, bool>> MatchImageOffsetAsync(string firstImageFile, string secondImageFile)
        {
            ImageOffset calculatedOffset = null;
            var passed = true;
            await Task.Run(() =>
            {
                try
                {
                    const int maxTrackablePoints = 1000;
                    const int minGoodMatches = 35;
                    calculatedOffset = openCv.MatchFeatureAndOverwrite(firstImageFile, secondImageFile, maxTrackablePoints, minGoodMatches);
                }
                catch (Exception e)
                {
                    passed = false;
                }
            });

            return new Tuple<ImageOffset, bool>(calculatedOffset, passed);
        }

        /// <summary>
        /// Hands the file path and the angle in degrees to OpenCV.
        /// </summary>
        public void RotateImage(string imageFile, Angle rotationAngle)
        {
            openCv.RotateImage(imageFile, rotationAngle.Degrees);
        }

        /// <summary>
        /// Like RotateImage, but calls OpenCV's RotateImageKeepData with the angle in degrees.
        /// </summary>
        public void RotateImageAndKeepData(string imageFile, Angle rotationAngle)
        {
            openCv.RotateImageKeepData(imageFile, rotationAngle.Degrees);
        }

        /// <summary>
        /// Passes the file list and output path straight to OpenCV.
        /// </summary>
        public void MergeFocusStack(List<string> imageFiles, string outputPath)
        {
            openCv.MergeFocusStack(imageFiles, outputPath);
        }

        #region Private Methods

        /// <summary>
        /// For each layer this records the physical pixel size of the full pyramid. It shrinks the
        /// pyramid's pixel dimensions by 0.8 per step until their product fits the 4096² budget,
        /// then renders the pyramid at that size to "&lt;DisplayName&gt;.tiff". For example,
        /// 10000×8000 shrinks four times: 8000×6400, then 6400×5120, then 5120×4096, then
        /// 4096×3276. The last one is 13,418,496 pixels, which fits 16,777,216, giving a resize
        /// factor of 0.8⁴ = 0.4096.
        /// </summary>
        private async Task WriteImagePyramidsAsync(List<SearchImageData> searchImages, string tempPath, ProgressUpdateDelegate progressUpdateCallback)
        {
            await Task.Run(() =>
            {
                if (searchImages.Count > 0)
                {
                    var numPasses = searchImages.Count; //how many passes will we do through the images?
                    // Integer share per layer, so with 3 layers each pass adds 33 and the last
                    // report is 99.
                    var progressEachPass = (int)(100.0 / numPasses);

                    var runningProgress = 0;
                    progressUpdateCallback(runningProgress, "Creating search images...");

                    foreach (var searchImageData in searchImages)
                    {
                        var visibleLayer = searchImageData.Layer;
                        // The path is stored so the pattern search and cleanup find this file
                        // later.
                        var imagePath = System.IO.Path.Combine(tempPath, $"{visibleLayer.DisplayName}.tiff");
                        searchImageData.TempSearchImageFileLocation = imagePath;
                        var pyramid = imageDataService.GetPyramidForLayer(visibleLayer.Guid);
                        // Pixel size comes from the full pyramid dimensions; later stages divide
                        // it by SearchImageResizeFactor to get the pixel size of the smaller
                        // written image.
                        var sizelength = DeterminePixelWidthAndHeight(visibleLayer, pyramid.ImageSize.Width, pyramid.ImageSize.Height);
                        searchImageData.PixelSize = sizelength;
                        var resizeFactor = 1.0;
                        const double shrinkPercent = 0.8;
                        var newWidth = pyramid.ImageSize.Width;
                        var newHeight = pyramid.ImageSize.Height;
                        // The product is taken in ulong so large pyramids cannot overflow int;
                        // each step truncates the sides to whole pixels.
                        while (((ulong)newWidth * (ulong)newHeight) > GetMaxImageSize())
                        {
                            newWidth = (int)(newWidth * shrinkPercent);
                            newHeight = (int)(newHeight * shrinkPercent);
                            resizeFactor = resizeFactor * shrinkPercent;
                        }
                        var size = new System.Drawing.Size(newWidth, newHeight);
                        // Product of all shrink steps, staying 1.0 when the pyramid already fits.
                        searchImageData.SearchImageResizeFactor = resizeFactor;

                        progressUpdateCallback(runningProgress, $"Saving search image for {visibleLayer.DisplayName}");
                        imageDataService.DrawPyramidToFile(visibleLayer.Guid, imagePath, size);

                        // The dimensions actually written are kept, because FindSectionsAsync uses
                        // them to find the image center.
                        searchImageData.SearchImageHeight = size.Height;
                        searchImageData.SearchImageWidth = size.Width;

                        runningProgress += progressEachPass;
                        progressUpdateCallback(runningProgress, $"Saved search image for {visibleLayer.DisplayName}");
                    }
                }
            });
        }

        /// <summary>
        /// Returns the physical size of one pyramid pixel in x and y. It maps the layer's top edge
        /// and right edge, in micrometers, through the layer's aggregated transform. Each edge's
        /// transformed length divided by its original length gives that axis's scale; rotation does
        /// not change the lengths. For example, a 2 mm wide layer, stretched 1.5× in x and 3000
        /// pyramid pixels wide, gives 2 mm × 1.5 / 3000 = 1 µm per pixel.
        /// </summary>
        private SizeLength DeterminePixelWidthAndHeight(IVisibleLayer visibleLayer, int pyramidWidth, int pyramidHeight)
        {
            //compute the size (in camera pixels) of our search image
            var microWidth = ToMicro(visibleLayer.Width.Meters);
            var microHeight = ToMicro(visibleLayer.Height.Meters);

            //now we need to take the transform of the image and figure out the how "stretched" it might be, so that
            //we can get the number of camera pixels that cover the width and height of our image.
            var origin = new ImagePoint(0, 0);
            // Origin to upper right measures the x edge; upper right to lower right measures the y
            // edge.
            var upperRightPoint = new ImagePoint(microWidth, origin.Y);
            var lowerRightPoint = new ImagePoint(upperRightPoint.X, microHeight);
            ImagePoint[] points = { origin, upperRightPoint, lowerRightPoint };

            var transform = visibleLayer.AggregatedTransform;
            // Matrix.Transform on an array overwrites the points in place.
            transform.Transform(points);

            //compute the distances, which will be the "scale factor" for x and y.
            var scaleFactorX = GetDistanceBetween2Points(points[0], points[1]) / microWidth;
            var scaleFactorY = GetDistanceBetween2Points(points[1], points[2]) / microHeight;

            //read out the original width and height
            var camWidth = visibleLayer.Width.ToRendarioType() * scaleFactorX / pyramidWidth;
            var camHeight = visibleLayer.Height.ToRendarioType() * scaleFactorY / pyramidHeight;

            return new SizeLength(camWidth, camHeight);
        }

        /// <summary>
        /// For each layer, the search image's pixel size is the layer pixel size divided by its
        /// resize factor, so shrinking makes pixels larger. The pattern is scaled by
        /// patternPixelSize / searchPixelSize. For example, 0.5 µm pattern pixels against 2 µm
        /// search pixels give a scale of 0.25, and a 400×300 pattern becomes 100×75. A scaled copy
        /// goes to "&lt;DisplayName&gt;_PatternCopy.tiff"; otherwise the shared pattern file is
        /// reused.
        /// </summary>
        private async Task MatchPatternImagesToSearchImagesAsync(List<SearchImageData> searchImages, string tempPath, string tempPatternImageFileLocation, Length patternImagePixelSize, ProgressUpdateDelegate progressUpdateCallback)
        {
            await Task.Run(() =>
            {
                if (searchImages.Count > 0)
                {
                    var numPasses = searchImages.Count; //how many passes will we do through the images?
                    var progressEachPass = (int)(100.0 / numPasses);

                    var runningProgress = 0;

                    foreach (var searchImageData in searchImages)
                    {
                        // Only the pixel width is used, so here and in the section search a pixel
                        // is treated as square.
                        var searchImagePixelSize = searchImageData.PixelSize.Width.ToBaseType() / searchImageData.SearchImageResizeFactor;

                        //load the image
                        var patternImage = LoadImageFromFile(tempPatternImageFileLocation);

                        // Unscaled dimensions, kept if no resizing happens;
                        // PatternImageResizeFactor then stays at its default of 1.
                        searchImageData.PatternImageWidth = patternImage.PixelWidth;
                        searchImageData.PatternImageHeight = patternImage.PixelHeight;

                        // Exact comparison of the two lengths; any difference at all leads to a
                        // rescaled copy.
                        if (patternImagePixelSize != searchImagePixelSize)
                        {

                            var scale = patternImagePixelSize.Micrometers / searchImagePixelSize.Micrometers;
                            // Target dimensions are truncated to whole pixels, and these truncated
                            // values are what FindSectionsAsync later uses.
                            var patternTargetImageWidth = (int)(patternImage.PixelWidth * scale);
                            var patternTargetImageHeight = (int)(patternImage.PixelHeight * scale);

                            searchImageData.PatternImageResizeFactor = scale;
                            searchImageData.PatternImageHeight = patternTargetImageHeight;
                            searchImageData.PatternImageWidth = patternTargetImageWidth;
                            //Find the distances between two adjacent corners
                            ImagePoint[] points =
                            {
                                            new ImagePoint(0, 0),
                                            new ImagePoint(patternTargetImageWidth, 0),
                                            new ImagePoint(patternTargetImageWidth, patternTargetImageHeight),
                                            new ImagePoint(0, patternTargetImageHeight)
                                        };

                            // The corners are not transformed, so these distances are the target
                            // width and height again, truncated to int.
                            var width = (int)GetDistanceBetween2Points(points[0], points[1]);
                            var height = (int)GetDistanceBetween2Points(points[1], points[2]);

                            var rect = new Rect(0, 0, width, height);
                            // Draws the whole pattern stretched into a rectangle of the target
                            // size.
                            var bmpFrame = CreateResizedImage(patternImage, rect);

                            var resized = Path.Combine(tempPath, $"{searchImageData.Layer.DisplayName}_PatternCopy.tiff");

                            searchImageData.TempResizedPatternImageFileLocation = resized;
                            SaveBitmapSourceImage(bmpFrame, resized);
                        }
                        else
                        {
                            // The shared file path is stored here as well, so cleanup may reach
                            // the same path twice; the existence check there skips the second
                            // delete.
                            searchImageData.TempResizedPatternImageFileLocation = tempPatternImageFileLocation; //we didn't need to resize, so just use the temp image.
                        }

                        runningProgress += progressEachPass;
                        progressUpdateCallback(runningProgress, "Creating pattern images...");
                    }
                }
            });
        }

        /// <summary>
        /// Runs a new PatternImageFinder per layer on the two files prepared earlier and converts
        /// each hit from search-image pixels to stage coordinates. The steps are: pixels to
        /// physical offsets, offsets placed around the layer's stage center, rotation by the layer
        /// rotation about that center, and then the layer transform with its scale removed. The
        /// found angle and size come from three pattern corners pushed through the same transform.
        /// </summary>
        private async Task<List<FoundLocation>> FindSectionsAsync(PatternImageFinderParameters searchParams, List<SearchImageData> searchImages, Length patternImagePixelSize, ProgressUpdateDelegate progressUpdateCallback, CancellationToken cancellationToken)
        {
            //keep a collection of found locations
            List<FoundLocation> foundLocations = new List<FoundLocation>();

            await Task.Run(() =>
            {
                //tell them how many passes there will be total
                var numPasses = searchImages.Count;
                // This share only sets the starting value of each layer's first report; the
                // finder's own events then report its raw percentage.
                var progressEachPass = (int)(100.0 / numPasses);
                int runningProgress = 0;
                foreach (var searchImageData in searchImages)
                {
                    progressUpdateCallback(runningProgress, $"Searching {searchImageData.Layer.DisplayName}...");
                    //now hopefully we can find matches
                    var patternImageFinder = new PatternImageFinder();
                    // Forwards the finder's own percentage directly; it is not offset by
                    // runningProgress.
                    patternImageFinder.ProgressPercentChanged += new EventHandler<double>((sender, currentPassProgress) => progressUpdateCallback(currentPassProgress, $"Searching {searchImageData.Layer.DisplayName}..."));
                    // Takes the file paths written by the two earlier stages, and the cancellation
                    // token is passed through.
                    var resultsList = patternImageFinder.Run(searchImageData.TempSearchImageFileLocation, searchImageData.TempResizedPatternImageFileLocation, searchParams, cancellationToken);

                    foreach (var result in resultsList)
                    {
                        //now compute the absolute location of the found image
                        var layer = searchImageData.Layer;
                        var layerRotationDegrees = layer.LayerRotation.ToBaseType().Degrees;
                        // A layer with no stage R is treated as 0°.
                        var stageR = layer.StagePosition.R == null ? Angle.FromDegrees(0) : layer.StagePosition.R.Value.ToBaseType();
                        // X and Y are read with .Value, so each layer needs both stage
                        // coordinates.
                        var layerX = layer.StagePosition.X.Value.ToBaseType();
                        var layerY = layer.StagePosition.Y.Value.ToBaseType();

                        var layerTransform = layer.AggregatedTransform;
                        // Pixel counts times the written image's pixel size give the image's
                        // physical extent; the pixel width is used for the height as well.
                        var searchImagePhysicalWidth = searchImageData.SearchImageWidth * searchImageData.PixelSize.Width.ToBaseType() / searchImageData.SearchImageResizeFactor;
                        var searchImagePhysicalHeight = searchImageData.SearchImageHeight * searchImageData.PixelSize.Width.ToBaseType() / searchImageData.SearchImageResizeFactor;
                        // Dividing by the pattern scale returns to the pattern's original extent:
                        // a 400 px pattern at 0.5 µm scaled to 100 px gives 100 × 0.5 / 0.25 = 200
                        // µm.
                        var patternPhysicalWidth = searchImageData.PatternImageWidth * patternImagePixelSize / searchImageData.PatternImageResizeFactor;
                        var patternPhysicalHeight = searchImageData.PatternImageHeight * patternImagePixelSize / searchImageData.PatternImageResizeFactor;
                        // Finder coordinates are pixels in the shrunk search image, converted here
                        // to physical distances.
                        var relativeOffsetX = result.X * searchImageData.PixelSize.Width.ToBaseType() / searchImageData.SearchImageResizeFactor;
                        var relativeOffsetY = result.Y * searchImageData.PixelSize.Width.ToBaseType() / searchImageData.SearchImageResizeFactor;
                        // The layer position is the search image's center; X runs right from the
                        // left edge and image Y runs down from the top edge, hence the flipped
                        // sign. With a 4000 µm wide image at layer X 10000 µm, a hit at 500 px
                        // with 2 µm pixels lands at 10000 − 2000 + 1000 = 9000 µm.
                        var nonRotatedRelativeOffsetX = layerX - searchImagePhysicalWidth / 2 + relativeOffsetX;
                        var nonRotatedRelativeOffsetY = layerY + searchImagePhysicalHeight / 2 - relativeOffsetY;

                        // For an odd pattern width or height, the point moves half a search pixel
                        // right in X or down in Y.
                        if (searchImageData.PatternImageWidth % 2 == 1)
                            nonRotatedRelativeOffsetX += searchImageData.PixelSize.Width.ToBaseType() / searchImageData.SearchImageResizeFactor / 2; //adjust the center for odd image sizes

                        if (searchImageData.PatternImageHeight % 2 == 1)
                            nonRotatedRelativeOffsetY -= searchImageData.PixelSize.Width.ToBaseType() / searchImageData.SearchImageResizeFactor / 2; //adjust the center for odd image sizes

                        //layer transforms happen first, we need to apply them before reading out the X and Y values
                        var layerCoordinates = new ImagePoint(nonRotatedRelativeOffsetX.Micrometers, nonRotatedRelativeOffsetY.Micrometers);

                        var layerRotation = new System.Windows.Media.Matrix();
                        layerRotation.RotateAt(layerRotationDegrees, layerX.Micrometers, layerY.Micrometers);
                        layerCoordinates = layerRotation.Transform(layerCoordinates);

                        // Back to meters, the units of the layer transform.
                        var layerImageCoordinates = new ImagePoint(layerCoordinates.X / 1000000.0, layerCoordinates.Y / 1000000.0);

                        //layer stage relative center in meters
                        var stageLocationMeters = new ImagePoint(layerX.Meters, layerY.Meters);
                        // The layer's stage center, mapped through its transform, becomes the
                        // center about which scale is removed.
                        stageLocationMeters = layerTransform.Transform(stageLocationMeters);

                        //layer stage relative center as size length objects
                        var stageX = Length.FromMeters(stageLocationMeters.X);
                        var stageY = Length.FromMeters(stageLocationMeters.Y);

                        //"blindly" remove scale from the layer transform
                        RemoveScaleFromTransform(ref layerTransform, stageX, stageY);

                        layerImageCoordinates = layerTransform.Transform(layerImageCoordinates);

                        // Built from coordinates in meters.
                        var x = new Length(layerImageCoordinates.X);
                        var y = new Length(layerImageCoordinates.Y);

                        // The position carries the layer's stage R; the found angle is returned
                        // separately as foundR.
                        var position = new Position(x, y, null, stageR, null, null);

                        //compute the found image angle
                        var imageWidth = patternPhysicalWidth.Meters / 2; //each point has to be half "back" from the center
                        var imageHeight = patternPhysicalHeight.Meters / 2;
                        ImagePoint[] points =
                        {
                                        new ImagePoint(layerImageCoordinates.X - imageWidth, layerImageCoordinates.Y + imageHeight),
                                        new ImagePoint(layerImageCoordinates.X + imageWidth, layerImageCoordinates.Y + imageHeight),
                                        new ImagePoint(layerImageCoordinates.X + imageWidth, layerImageCoordinates.Y - imageHeight)
                        };

                        // Corners are transformed in place so the size and the top-edge direction
                        // are measured after the layer transform.
                        layerTransform.Transform(points);

                        //compute the distances, which will be the "scale factor" for x and y.
                        var sizeX = GetDistanceBetween2Points(points[0], points[1]);
                        var sizeY = GetDistanceBetween2Points(points[1], points[2]);

                        Length foundWidth = new Length(sizeX);
                        Length foundHeight = new Length(sizeY);

                        // Starts from the layer rotation plus the matcher's rotation, both in
                        // degrees.
                        var foundR = Angle.FromDegrees(layerRotationDegrees + result.R);

                        // If the transformed top edge is not level, the edge's direction from +X
                        // is added, built per quadrant to fall in 0–360°. For example, an edge
                        // rising right by 0.5 of its length adds asin(0.5) = 30°, and the same
                        // edge pointing up and left adds 90° plus asin of its X drop. A level edge
                        // adds nothing.
                        if (!Decimal.DoubleEqualsWithDelta(points[0].Y, points[1].Y))
                        {
                            double opposite = sizeX;
                            if (points[0].Y < points[1].Y)
                            {
                                if (points[0].X < points[1].X)
                                {
                                    var difference = points[1].Y - points[0].Y;
                                    foundR += Angle.FromRadians(Math.Asin(difference / opposite));
                                }
                                else
                                {
                                    var difference = points[0].X - points[1].X;
                                    foundR += Angle.FromDegrees(90) + Angle.FromRadians(Math.Asin(difference / opposite));
                                }
                            }
                            else
                            {
                                if (points[0].X > points[1].X)
                                {
                                    var difference = points[0].Y - points[1].Y;
                                    foundR += Angle.FromDegrees(180) + Angle.FromRadians(Math.Asin(difference / opposite));
                                }
                                else
                                {
                                    var difference = points[1].X - points[0].X;
                                    foundR += Angle.FromDegrees(270) + Angle.FromRadians(Math.Asin(difference / opposite));
                                }
                            }
                        }


                        var foundLocation = new FoundLocation(position, foundR, foundWidth, foundHeight);
                        foundLocations.Add(foundLocation);
                    }

                    // Only moves the starting value for the next layer's first progress report.
                    runningProgress += progressEachPass;
                }
            });

            return foundLocations;
        }

        /// <summary>
        /// Progress is completed / (1 + layer count), so with 3 layers the reports are 0, 25, 50
        /// and 75 percent. The existence checks skip files that are already gone, such as a
        /// resized-pattern path that is the shared pattern copy deleted first.
        /// </summary>
        private void DeleteTempImages(List<SearchImageData> searchImages, string tempPatternImageFileLocation, ProgressUpdateDelegate progressUpdateCallback)
        {
            var numPasses = 1 + searchImages.Count;
            var completed = 0;

            progressUpdateCallback(100.0 * ((double)completed / numPasses), "Cleaning up pattern image data...");
            //clean up our needle image
            if (File.Exists(tempPatternImageFileLocation))
                File.Delete(tempPatternImageFileLocation);

            completed++;

            foreach (var searchImageData in searchImages)
            {
                progressUpdateCallback(100.0 * ((double)completed / numPasses), $"Cleaning up data for {searchImageData.Layer.DisplayName}...");
                //clean up our temp images
                if (File.Exists(searchImageData.TempResizedPatternImageFileLocation))
                    File.Delete(searchImageData.TempResizedPatternImageFileLocation);

                if (File.Exists(searchImageData.TempSearchImageFileLocation))
                    File.Delete(searchImageData.TempSearchImageFileLocation);

                completed++;
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file of that name; the image is written as a
        /// single-frame TIFF.
        /// </summary>
        private void SaveBitmapSourceImage(BitmapSource image, string fileName)
        {
            using (var fileStream = new FileStream(fileName, FileMode.Create))
            {
                BitmapEncoder encoder = new TiffBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                encoder.Save(fileStream);
            }
        }
        /// <summary>
        /// 4096 × 4096 = 16,777,216 pixels; computed in ulong to match the overflow-free comparison
        /// in WriteImagePyramidsAsync.
        /// </summary>
        private ulong GetMaxImageSize()
        {
            return (ulong)GetMaxImageSideSize() * (ulong)GetMaxImageSideSize();
        }

        /// <summary>
        /// The side limit from which the pixel budget is derived.
        /// </summary>
        private double GetMaxImageSideSize()
        {
            return 4096;  //for now a constant but in the future we could partition an image bigger than this
        }

        /// <summary>
        /// Stretches the source into rect using high-quality scaling and renders it to a bitmap
        /// exactly rect's size; rect starts at 0,0, so the image fills the whole target.
        /// </summary>
        private BitmapFrame CreateResizedImage(ImageSource source, Rect rect)
        {
            DrawingGroup group = new DrawingGroup();
            RenderOptions.SetBitmapScalingMode(group, BitmapScalingMode.HighQuality);

            ImageDrawing drawingImage = new ImageDrawing(source, rect);
            group.Children.Add(drawingImage);
            DrawingVisual drawingVisual = new DrawingVisual();

            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                drawingContext.DrawDrawing(group);

            // At 96 DPI one device-independent unit is one pixel, so rect's size is the output
            // size in pixels.
            RenderTargetBitmap resizedImage = new RenderTargetBitmap((int)rect.Width, (int)rect.Height, 96, 96, PixelFormats.Default);
            resizedImage.Render(drawingVisual);

            return BitmapFrame.Create(resizedImage);
        }

        /// <summary>
        /// BitmapCacheOption.OnLoad decodes the whole image during EndInit, which is why the stream
        /// can be closed right after and the file is not held open.
        /// </summary>
        private BitmapSource LoadImageFromFile(string path)
        {
            BitmapImage image = new BitmapImage();
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, System.IO.FileShare.Read))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }

            return image;
        }

        /// <summary>
        /// Plain Euclidean distance, in whatever units the points share.
        /// </summary>
        private double GetDistanceBetween2Points(ImagePoint p1, ImagePoint p2)
        {
            var x = p2.X - p1.X;
            var y = p2.Y - p1.Y;
            return Math.Sqrt((x * x) + (y * y));
        }

        /// <summary>
        /// Converts a feature-match pixel offset into a stage position. The offset times the pixel
        /// size is added to the search image's stage position, and that point is rotated by the
        /// search image's rotation about the stage position. It is then rotated by offsetR about
        /// the equally rotated top-left corner of a pattern-sized area. For example, with 1 µm
        /// pixels, a stage position of (1000, 2000) µm, an offset of (−50, 20) px and no rotations,
        /// the result is (950, 2020) µm, or (0.00095, 0.00202) m.
        /// </summary>
        private FoundLocation GetStagePositionForFoundPoint(double offsetXPixels, double offsetYPixels, double offsetR, Position searchImagePosition, Angle searchImageRotation, Length pixelSize, int patternImageWidth, int patternImageHeight)
        {
            //The Found image coordinates are relative to the pattern image, and these are adjusted pixels.
            //We need to take this pixel offset, rotate it, and then convert to an absolute stage position.
            var searchImageRotationAngle = searchImageRotation.Degrees;
            // Missing R on the search position falls back to 0° for the returned position.
            var searchImageRotationAngleR = searchImagePosition.R ?? Angle.FromDegrees(0);
            var searchImageStageX = searchImagePosition.X.Value;
            var searchImageStageY = searchImagePosition.Y.Value;

            //rotation of the search image around its stage position
            Matrix transform = new System.Windows.Media.Matrix();

            // Rotation in degrees about the stage position, expressed in micrometers like the
            // points it transforms.
            transform.RotateAt(searchImageRotationAngle, searchImageStageX.Micrometers, searchImageStageY.Micrometers);

            var absoluteImageWidth = patternImageWidth * pixelSize;
            var absoluteImageHeight = patternImageHeight * pixelSize;
            var halfImageWidth = absoluteImageWidth / 2;
            var halfImageHeight = absoluteImageHeight / 2;
            var pointXRelativeToSearchMicro = offsetXPixels * pixelSize;
            var pointYRelativeToSearchMicro = offsetYPixels * pixelSize;

            //add the relative pixel offset to the search image position
            //to get the X and Y location that needs to be rotated
            var rotatedCoordinateX = searchImageStageX + pointXRelativeToSearchMicro;
            var rotatedCoordinateY = searchImageStageY + pointYRelativeToSearchMicro;

            var rotatedCoordinates = new ImagePoint(rotatedCoordinateX.Micrometers, rotatedCoordinateY.Micrometers);
            rotatedCoordinates = transform.Transform(rotatedCoordinates);

            //the corner of the image, rotated the same way, is the center of the found offset rotation
            var originOffsetX = searchImageStageX - halfImageWidth;
            var originOffsetY = searchImageStageY + halfImageHeight;

            var cornerCoordinates = new ImagePoint(originOffsetX.Micrometers, originOffsetY.Micrometers);
            var cornerRotated = transform.Transform(cornerCoordinates);

            Matrix cornerTransform = new System.Windows.Media.Matrix();
            // The matcher's rotation is applied about that corner rather than about the stage
            // position.
            cornerTransform.RotateAt(offsetR, cornerRotated.X, cornerRotated.Y);

            rotatedCoordinates = cornerTransform.Transform(rotatedCoordinates);

            //get the center of the rotated image in meters.
            var centerRotatedImageXMeters = rotatedCoordinates.X / 1000000.0;
            var centerRotatedImageYMeters = rotatedCoordinates.Y / 1000000.0;

            var centerX = new Length(centerRotatedImageXMeters);
            var centerY = new Length(centerRotatedImageYMeters);

            Position position = new Position(centerX, centerY, null, searchImageRotationAngleR, null, null);

            var halfWidth = halfImageWidth.Meters;
            var halfHeight = halfImageHeight.Meters;

            ImagePoint[] points =
            {
                            new ImagePoint(centerRotatedImageXMeters - halfWidth, centerRotatedImageYMeters + halfHeight),
                            new ImagePoint(centerRotatedImageXMeters + halfWidth, centerRotatedImageYMeters + halfHeight),
                            new ImagePoint(centerRotatedImageXMeters + halfWidth, centerRotatedImageYMeters - halfHeight)
            };

            //compute the distances, which will be the "scale factor" for x and y.
            var sizeX = GetDistanceBetween2Points(points[0], points[1]);
            var sizeY = GetDistanceBetween2Points(points[1], points[2]);

            Length foundWidth = new Length(sizeX);
            Length foundHeight = new Length(sizeY);

            // Starts as the search image rotation plus the matcher's rotation.
            var foundR = Angle.FromDegrees(searchImageRotationAngle + offsetR);

            if (!Decimal.DoubleEqualsWithDelta(points[0].Y, points[1].Y))
            {
                double opposite = sizeX;
                if (points[0].Y > points[1].Y)
                {
                    if (points[0].X > points[1].X)
                    {
                        var difference = points[1].Y - points[0].Y;
                        foundR -= (Angle.FromDegrees(180.0) + Angle.FromRadians(difference / opposite));
                    }
                    else
                    {
                        var difference = points[0].Y - points[1].Y;
                        foundR -= Angle.FromRadians(difference / opposite);
                    }
                }
                else
                {
                    if (points[0].X > points[1].X)
                    {
                        var difference = points[1].Y - points[0].Y;
                        foundR -= Angle.FromRadians(difference / opposite);
                    }
                    else
                    {
                        var difference = points[1].Y - points[0].Y;
                        foundR -= (Angle.FromDegrees(180.0) - Angle.FromRadians(difference / opposite));
                    }
                }
            }

            return new FoundLocation(position, foundR, foundWidth, foundHeight);
        }

        /// <summary>
        /// Maps the unit vectors through the transform; the lengths of the images of (1,0) and
        /// (0,1) are the x and y scales, and the matrix is scaled by their reciprocals. For
        /// example, a transform that scales x by 2 and y by 0.5 is scaled by 0.5 and 2.
        /// Matrix.ScaleAt appends the scale, so it acts after the existing transform, about the
        /// given point in meters.
        /// </summary>
        private void RemoveScaleFromTransform(ref Matrix transform, Length searchLayerStageX, Length searchLayerStageY)
        {
            //unrotate
            ImagePoint[] unrotatedPoints =
                        {
                            new ImagePoint(0, 0),
                            new ImagePoint(1, 0),
                            new ImagePoint(1, 1)
                        };

            transform.Transform(unrotatedPoints);

            //compute the distances, which will be the "scale factor" for x and y.
            var scaleFactorX = 1.0 / GetDistanceBetween2Points(unrotatedPoints[0], unrotatedPoints[1]);
            var scaleFactorY = 1.0 / GetDistanceBetween2Points(unrotatedPoints[1], unrotatedPoints[2]);

            transform.ScaleAt(scaleFactorX, scaleFactorY, searchLayerStageX.Meters, searchLayerStageY.Meters);
        }

        /// <summary>
        /// Meters to micrometers.
        /// </summary>
        private double ToMicro(double original)
        {
            return original * 1e6;
        }

        /// <summary>
        /// Per-layer state handed between the stages. The constructor sets Layer.
        /// WriteImagePyramidsAsync sets the pixel size, search dimensions, resize factor and search
        /// file. MatchPatternImagesToSearchImagesAsync sets the pattern fields. FindSectionsAsync
        /// and DeleteTempImages read them.
        /// </summary>
        private class SearchImageData
        {
            public IVisibleLayer Layer { get; private set; }
            public int SearchImageWidth { get; set; }
            public int SearchImageHeight { get; set; }
            public int PatternImageWidth { get; set; }
            public int PatternImageHeight { get; set; }
            /// <summary>
            /// Defaults to 1 so the division in FindSectionsAsync leaves the pattern size unchanged
            /// when no rescale happened.
            /// </summary>
            public double PatternImageResizeFactor { get; set; } = 1;
            /// <summary>
            /// Product of the 0.8 shrink steps, or 1.0; it is set before any stage divides by it.
            /// </summary>
            public double SearchImageResizeFactor { get; set; }
            /// <summary>
            /// Physical size of one full-resolution pyramid pixel, not of a pixel in the shrunk
            /// search image.
            /// </summary>
            public SizeLength PixelSize { get; set; }
            public string TempSearchImageFileLocation { get; set; }
            public string TempResizedPatternImageFileLocation { get; set; }

            public SearchImageData(IVisibleLayer visibleLayer)
            {
                Layer = visibleLayer;
            }
        }

        #endregion // Private Methods
    }
}
