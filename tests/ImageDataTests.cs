/*
 * Tests the image-data services on a project opened for each test. The project holds group "G"
 * with a 2 × 2 tile layer that has two time frames. The constructor starts the host with the
 * test's own application, opens the project, adds the layer, and takes the simulator's warning off
 * the dialog queue, so tests can assert that no dialog was shown. The helpers write PNGs into
 * fresh folders and read single pixels back, and each test checks the files, layers and values a
 * service leaves behind. The pattern-search test reaches a private nested type and a private
 * method by reflection, so it depends on their exact names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using Maps.Common.ImageAnalysis;
using Maps.Common.Pyramid;
using Maps.Plugins.Data;
using Maps.Plugins.Data.Layers.Adapters;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Project;
using Xunit;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;
using IHistogramService = Maps.Common.Utils.IHistogramService;
using ILayer = Maps.Plugins.Interfaces.ILayer;
using IVisibleLayer = Maps.Plugins.Interfaces.IVisibleLayer;
using Length = Rendario.Common.Quantities.Length;
using Sal = Rendario.Applications.SAL;

namespace Maps.Plugins.Services.Tests
{
    public class ImageDataTests
    {
        /// <summary>
        /// A new application, in its own folder, for each test instance; xUnit makes one instance
        /// per test.
        /// </summary>
        private readonly PerseusApplication app = new PerseusApplication(Host.NewFolder());
        private readonly ServiceLocator.ServiceLocator locator;
        private readonly PerseusProject project;
        private readonly LayerGroup group = new LayerGroup { DisplayName = "G" };
        /// <summary>
        /// Two columns, two rows, two time frames and display plane 1, with each tile 1 mm square
        /// and the origin at 0, 0.
        /// </summary>
        private readonly TileLayer tiles = new TileLayer("Tiles")
        {
            Columns = 2, Rows = 2, TimeFrames = 2, DisplayPlane = 1,
            TileHfw = new Length(1e-3), TileVfw = new Length(1e-3), Origin = new Sal.Position { X = new Length(0), Y = new Length(0) }
        };

        public ImageDataTests()
        {
            locator = Host.Start(app);
            project = app.ProjectService.OpenProject(Host.NewFolder());
            // The layer goes into the group before the group goes into the project.
            group.Layers.Add(tiles);
            project.LayerGroups.Add(group);
            app.DialogService.Shown.TryDequeue(out _); // the simulator's warning (tests/App.config)
        }

        private T Get<T>() => locator.GetService<T>();

        private IImageDataService Data => Get<IImageDataService>();

        /// <summary>
        /// Builds micrometre lengths of the Base types. These differ from the
        /// Rendario.Common.Quantities.Length that the layers use.
        /// </summary>
        private static BaseTypes.Length Um(double micrometers) => new BaseTypes.Length(micrometers, BaseTypes.Length.LengthUnit.Micrometers);

        /// <summary>A PNG of the given size, filled, then drawn on.</summary>
        private static string Png(int width, int height, Color fill, Action<Graphics> draw = null)
        {
            // A new folder for each call, so the fixed name image.png never collides with another
            // image.
            var path = Path.Combine(Host.NewFolder(), "image.png");
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(fill);
                    draw?.Invoke(graphics);
                }
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        private static Color Pixel(string path, int x, int y)
        {
            // Disposing the bitmap releases the file, which GDI+ keeps locked while the bitmap is
            // open.
            using (var bitmap = new Bitmap(path))
                return bitmap.GetPixel(x, y);
        }

        [Fact]
        public void TileFilenames_SplitBackIntoTheirParts()
        {
            // Worked example: 1, 2 and 3 become "001", "002" and "000003", then 1 and 0 become
            // "_1-000". The info part "Group.info.DAPI" still splits back whole even though it
            // contains dots.
            var name = Data.GetTileFilename(1, 2, 3, 1, 0, "Group.info.DAPI", ".tif");
            Data.SplitTileFilename(name, out var raw, out var info, out var extension);
            Assert.Equal(("Tile_001-002-000003_1-000", "Group.info.DAPI", ".tif"), (raw, info, extension));
            // A name from the name generator carries no info part, so info comes back null.
            Data.SplitTileFilename(Get<IImageNameGenerator>().GetTileFilename(1, 2, 3, 1, 0, ".tif"), out raw, out info, out extension);
            Assert.Equal(("Tile_001-002-000003_1-000", null, ".tif"), (raw, info, extension));
        }

        [Fact]
        public void TileProgressAndRawImages_AreRecordedOnTheTile()
        {
            var finished = new List<string>();
            Data.TileAcquisitionFinished += (s, e) => finished.Add(e.Row + "," + e.Column);
            // TileStarted(guid, 1, 0) marks Tiles[0, 1], and the event reports Row 1 and Column 0.
            // So the arguments come in the reverse of the array's index order.
            Data.TileStarted(tiles.Guid, 1, 0);
            Assert.True(tiles.Tiles[0, 1].InProgress);
            Data.TileFinished(tiles.Guid, 1, 0);
            Assert.False(tiles.Tiles[0, 1].InProgress);
            Assert.Equal(new[] { "1,0" }, finished);

            var source = Png(4, 4, Color.Red);
            // Worked example for the stored name: the arguments 1, 0, 2, 0, 1 give
            // "Tile_001-000-000002_0-001", and the extension comes from the source file.
            Data.AddRawImage(source, tiles.Guid, 1, 0, 2, 0, 1, true);
            Data.AddRawImage(source, tiles.Guid, 1, 0, 2, 0, 1, false);
            var stored = Path.Combine(tiles.GetRawDataLocation(project.FileSystemLocation), "Tile_001-000-000002_0-001.png");
            Assert.True(File.Exists(stored));
            // After the two calls, the source file is gone and the image sits in the layer's raw
            // data folder.
            Assert.False(File.Exists(source));

            // The group's Guid names a layer that is not a tile layer, so the tile layer is not
            // found.
            Assert.Throws<LayerNotFoundException>(() => Data.TileStarted(group.Guid, 0, 0));
            // Index 2 is outside the 2 × 2 grid, and -1 is rejected the same way.
            Assert.Throws<TileNotFoundException>(() => Data.TileFinished(tiles.Guid, 0, 2));
            Assert.Throws<TileNotFoundException>(() => Data.AddRawImage(stored, tiles.Guid, -1, 0, 0, 0, 0, true));
            // An empty slot in the array counts as a missing tile.
            tiles.Tiles[1, 1] = null;
            Assert.Throws<TileNotFoundException>(() => Data.TileStarted(tiles.Guid, 1, 1));
        }

        [Fact]
        public void TileImages_AreFoundOnlyWhenRecordedAndOnDisk()
        {
            var tile = tiles.Tiles[1, 0];
            Assert.False(Data.HasTileImage(tiles.Guid, 0, 1, 1, 0, 1));
            Assert.Null(Data.GetTileImageStream(tiles.Guid, 0, 1, 1, 0, 1));
            // Records only the file name, with no file on disk. HasTileImage becomes true, but the
            // stream stays null until the file exists.
            tile.SetImageFilename(0, 1, 1, "t.png");
            Assert.True(Data.HasTileImage(Adapters.CreateAdapter(tile), 1, 0, 1));
            Assert.Null(Data.GetTileImageStream(tiles.Guid, 0, 1, 1, 0, 1));

            var path = Data.GetTileFilePath(tiles.Guid, 0, 1, 0);
            // The path is the one the layer itself builds from the project folder and the recorded
            // name.
            Assert.Equal(tiles.GetFullTileName(project.FileSystemLocation, "t.png"), path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "pixels");
            using (var stream = Data.GetTileImageStream(tiles.Guid, 0, 1, 1, 0, 1))
                Assert.Equal("pixels", new StreamReader(stream).ReadToEnd());
            // Row 2 is outside the grid, while layer lookups fail with their own exception.
            Assert.Throws<TileNotFoundException>(() => Data.HasTileImage(tiles.Guid, 2, 0, 1, 0, 1));
            Assert.Throws<LayerNotFoundException>(() => Data.GetTileFilePath(group.Guid, 0, 0, 0));
        }

        [Fact]
        public void Snapshots_AreMovedIntoTheProjectWithTheirPyramidAndHistogram()
        {
            // 40 × 30 pixels, all with value 200, so the histogram check below has a known answer.
            var source = Png(40, 30, Color.FromArgb(200, 200, 200));
            // Placed at 10, 20 µm and 100 µm wide.
            var bounds = Data.AddSnapshotToProject(source, new ImageGroupDescriptor("Cam"), new BaseTypes.Position(Um(10), Um(20)), Um(100));
            var second = Data.AddSnapshotToProject(Png(40, 30, Color.Black), "Cam", new BaseTypes.Position(Um(0), Um(0)), Um(100), null, true);

            var layers = group.Layers.OfType<ImagePyramidLayer>().ToList();
            // The expected order: the second snapshot first, then Tiles, then the first snapshot.
            // A repeated name gets " (2)".
            Assert.Equal(new[] { "Cam Snapshot (2)", "Tiles", "Cam Snapshot" }, group.Layers.Select(l => l.DisplayName));
            Assert.Empty(app.DialogService.Shown);
            Assert.False(File.Exists(source));
            // Height comes from the aspect ratio: 100 µm × 30 / 40 = 75 µm. Y is the stage's 20 µm
            // with the sign turned, -20 µm.
            Assert.Equal(75e-6, bounds.Height.Meters, 12);
            Assert.Equal(-20e-6, bounds.Y.Meters, 12);
            var snapshot = layers.Single(l => l.DisplayName == "Cam Snapshot");
            Assert.True(File.Exists(Data.GetImagePath(snapshot.Guid)));
            // The tile layer has no single image, so it gives null.
            Assert.Null(Data.GetImagePath(tiles.Guid));
            var histogram = (Histogram)app.HistogramManager.GetOrCreateHistogram(snapshot.ChannelDefinitions[0].Guid);
            // All 40 × 30 = 1200 pixels hold 200, so bin 200 holds 1200.
            Assert.Equal(1200, histogram.Bins[200]);

            Assert.Throws<FileNotFoundException>(() => Data.AddSnapshotToProject("missing.png", "Cam", new BaseTypes.Position(Um(0), Um(0)), Um(10)));
        }

        [Fact]
        public void NavigationImages_TakeTheSavedAlignment()
        {
            var aligned = new ImagePyramidLayer("Nav", false);
            group.Layers.Add(aligned);
            // An offset of 5, checked later on the navigation layer.
            aligned.TransformHistory.Add(new TransformData { OffsetX = 5 });
            Assert.False(Data.NavigationImageAlignmentExists());
            Data.SaveNavigationImageAlignment(Adapters.CreateAdapter(aligned));
            // Clearing the layer's own history shows that the navigation layer gets the saved
            // alignment, not this layer's list.
            aligned.TransformHistory.Clear();
            Assert.True(Data.NavigationImageAlignmentExists());

            // A 20 × 10 image at 1, 2 µm with a size of 200 × 100 µm.
            Data.AddNavigationImageToProject(Png(20, 10, Color.Blue), "Overview", new BaseTypes.Position(Um(1), Um(2)), Um(200), Um(100));
            var navigation = group.Layers.OfType<LargeImageLayer>().Single();
            Assert.Equal(("Overview", LargeImageLayer.ImageSource.CameraSnapshot, true), (navigation.DisplayName, navigation.Source, navigation.IsAligned));
            var bounds = ((IVisibleLayer)Adapters.CreateAdapter(navigation)).GetVisibleBounds();
            // In micrometres, rounded: X 1, Y -2 (the sign turned as for snapshots), width 200,
            // height 100.
            Assert.Equal(new[] { 1, -2, 200, 100.0 }, new[] { bounds.X, bounds.Y, bounds.Width, bounds.Height }.Select(l => Math.Round(l.Meters * 1e6, 6)));
            Assert.Equal(5, navigation.TransformHistory.Single().OffsetX);
            // Pixel 19, 9 is the bottom-right corner at full resolution.
            Assert.Equal(Color.Blue.ToArgb(), Data.GetPyramidForLayer(navigation.Guid).ReadImage(new Rectangle(0, 0, 20, 10)).GetPixel(19, 9).ToArgb());

            Data.ClearNavigationImageAlignment();
            Assert.False(Data.NavigationImageAlignmentExists());
            // Without a saved alignment or a position, the layer is not aligned and its history is
            // empty.
            Data.AddNavigationImageToProject(Png(20, 10, Color.Blue), "Overview");
            var unaligned = group.Layers.OfType<LargeImageLayer>().Last();
            Assert.Equal(("Overview (2)", false), (unaligned.DisplayName, unaligned.IsAligned));
            Assert.Empty(unaligned.TransformHistory);
            // A missing file must add no layer, so the count stays at 2.
            Assert.Throws<FileNotFoundException>(() => Data.AddNavigationImageToProject(Path.Combine(Host.NewFolder(), "missing.png"), "Overview"));
            Assert.Equal(2, group.Layers.OfType<LargeImageLayer>().Count());
        }

        // L12 on the image layers the services make: each has its image's pixel size.
        [Fact]
        public void Snapshots_MergeOnlyWithLayersOfTheirPixelSize()
        {
            var position = new BaseTypes.Position(Um(0), Um(0));
            // All three snapshots are 100 µm wide and 6 pixels high. Widths of 8, 8 and 16 give
            // pixel sizes of 12.5, 12.5 and 6.25 µm, so only A and B match.
            foreach (var (width, name) in new[] { (8, "A"), (8, "B"), (16, "C") })
                Data.AddSnapshotToProject(Png(width, 6, Color.Gray), name, position, Um(100), null, true);
            // Finds a layer by the name its snapshot got, for example "A Snapshot".
            Func<string, ILayer> layer = name => Adapters.CreateAdapter(group.Layers.Single(l => l.DisplayName == name + " Snapshot"));
            var merging = Get<ILayerMergingService>();

            // A and C differ in pixel size, and the reason names the layer that does not match.
            Assert.False(merging.CanMergeLayers(new List<ILayer> { layer("A"), layer("C") }, out var reason));
            Assert.StartsWith("Selected layer 'C Snapshot' must match", reason);
            merging.MergeLayers(new List<ILayer> { layer("A"), layer("B") });
            // Whatever layer ends up last in the group after the merge is expected to be mergeable
            // with A.
            Assert.True(merging.CanMergeLayers(new List<ILayer> { Adapters.CreateAdapter(group.Layers.Last()), layer("A") }, out _));
        }

        [Fact]
        public void Pyramids_AreSplitByChannel()
        {
            var image = new ImagePyramidLayer("Multi", false);
            group.Layers.Add(image);
            // The pyramid folder of a layer that has no data yet. The channel folders and images
            // are written into it by hand.
            var pyramid = app.ImagePyramidManager.GetPyramidLocation(image);
            // The folder names give time, plane and channel. The two folders differ in all three,
            // and each holds one level, 0.png, in a single colour.
            foreach (var (folder, color) in new[] { ("T000-Z000-CH0", Color.Red), ("T002-Z001-CH1", Color.Lime) })
            {
                Directory.CreateDirectory(Path.Combine(pyramid, folder, "data"));
                File.Move(Png(6, 4, color), Path.Combine(pyramid, folder, "data", "0.png"));
            }

            // The arguments 1, 1 and 2 match only T002-Z001-CH1, so the pyramid holds the lime
            // image.
            var channel = Data.CreateSingleChannelPyramid(Adapters.CreateAdapter(image), 1, 1, 2, new PerseusBitmapCache());
            Assert.Equal(new Size(6, 4), channel.ImageSize);
            // Reading a sub-rectangle that starts at 2, 1: pixel 2, 1 of that read is still lime.
            Assert.Equal(Color.Lime.ToArgb(), channel.ReadImage(new Rectangle(2, 1, 3, 2)).GetPixel(2, 1).ToArgb());
            // The layer's own pyramid reads from the CH0 folder, which is red.
            Assert.Equal(Color.Red.ToArgb(), Data.GetPyramidForLayer(image.Guid).ReadImage(new Rectangle(0, 0, 6, 4)).GetPixel(5, 3).ToArgb());

            Data.AddSnapshotToProject(Png(4, 4, Color.Red), "S", new BaseTypes.Position(Um(0), Um(0)), Um(10));
            var single = Adapters.CreateAdapter(group.Layers.OfType<ImagePyramidLayer>().Last());
            // A plain snapshot layer, with the arguments 0, 0, 0 and no cache, is rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => Data.CreateSingleChannelPyramid(single, 0, 0, 0, null));
        }

        /// <summary>Two views of one textured scene, the second 30 pixels right and 20 down of the first.</summary>
        private static (string, string) ShiftedViews()
        {
            // Seed 1, so the scene is the same on every run.
            var random = new Random(1);
            var scene = Png(300, 300, Color.Black, g =>
            {
                for (int i = 0; i < 150; i++)
                    g.FillEllipse(new SolidBrush(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256))), random.Next(290), random.Next(290), 4 + random.Next(25), 4 + random.Next(25));
            });
            using (var bitmap = new Bitmap(scene))
            {
                var first = Path.Combine(Host.NewFolder(), "first.png");
                var second = Path.Combine(Host.NewFolder(), "second.png");
                // Two 220 × 220 crops, one taken at 0, 0 and the other at 30, 20.
                bitmap.Clone(new Rectangle(0, 0, 220, 220), bitmap.PixelFormat).Save(first, ImageFormat.Png);
                bitmap.Clone(new Rectangle(30, 20, 220, 220), bitmap.PixelFormat).Save(second, ImageFormat.Png);
                return (first, second);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task FeatureMatching_FindsTheShiftAndTheMatchedArea()
        {
            var processing = Get<IImageProcessingService>();
            var (first, second) = ShiftedViews();
            var offset = await processing.MatchImageOffsetAsync(first, second);
            Assert.True(offset.Item2);
            // The offset is rounded to whole pixels and must come out as 30, 20 and no rotation.
            Assert.Equal((30, 20, 0), ((int)Math.Round(offset.Item1.XOffset), (int)Math.Round(offset.Item1.YOffset), (int)Math.Round(offset.Item1.ROffset)));

            // A 2 µm pixel size with a 220 × 220 pattern.
            var result = await processing.MatchImageAsync(new MatchImageParameters
            {
                FirstImageFile = first, SecondImageFile = second, PixelSize = Um(2), PatternWidth = 220, PatternHeight = 220,
                SecondImageStagePosition = new BaseTypes.Position(Um(1000), Um(0)), SecondImageRotation = new BaseTypes.Angle(0)
            });
            Assert.True(result.Passed);
            // 220 pixels × 2 µm = 440 µm.
            Assert.Equal(440, result.FoundLocation.Width.Micrometers, 6);

            var blank = Png(50, 50, Color.Gray);
            // Uniform grey has no features, so the result is null together with false rather than
            // an exception.
            var failed = await processing.MatchImageOffsetAsync(blank, Png(50, 50, Color.Gray));
            Assert.Equal((null, false), (failed.Item1, failed.Item2));
            // With only the two files given, the match reports failure instead of throwing.
            Assert.False((await processing.MatchImageAsync(new MatchImageParameters { FirstImageFile = blank, SecondImageFile = blank })).Passed);
        }

        [Fact]
        public async System.Threading.Tasks.Task PatternSearch_FindsASectionOfThePatternsSizeWhenThePixelSizesMatch()
        {
            var image = new ImagePyramidLayer("Overview", false) { StagePosition = new Sal.Position { X = new Length(0), Y = new Length(0) } };
            group.Layers.Add(image);
            var (search, _) = ShiftedViews();
            var pattern = Path.Combine(Host.NewFolder(), "pattern.png");
            using (var bitmap = new Bitmap(search))
                bitmap.Clone(new Rectangle(100, 60, 40, 30), bitmap.PixelFormat).Save(pattern, ImageFormat.Png);

            // The search step as the steps before it leave it when the pixel sizes match: the pattern is not resized.
            var processing = Get<IImageProcessingService>();
            // SearchImageData is private and nested, so it is built and filled by reflection.
            // Renaming it or its properties breaks the test at run time, not at compile time.
            var dataType = processing.GetType().GetNestedType("SearchImageData", BindingFlags.NonPublic);
            var data = Activator.CreateInstance(dataType, Adapters.CreateAdapter(image));
            // The values as the earlier steps would leave them: search image 220 × 220, pattern 40
            // × 30, a resize factor of 1.0 and pixels of 2 µm.
            foreach (var (name, value) in new (string, object)[] { ("SearchImageWidth", 220), ("SearchImageHeight", 220), ("PatternImageWidth", 40), ("PatternImageHeight", 30),
                ("SearchImageResizeFactor", 1.0), ("PixelSize", new Rendario.Types.SizeLength(new Length(2e-6), new Length(2e-6))), ("TempSearchImageFileLocation", search), ("TempResizedPatternImageFileLocation", pattern) })
                dataType.GetProperty(name).SetValue(data, value);
            // A List of the private type, made through MakeGenericType because the type cannot be
            // named here.
            var searchImages = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(dataType));
            searchImages.Add(data);
            var find = processing.GetType().GetMethod("FindSectionsAsync", BindingFlags.NonPublic | BindingFlags.Instance);
            // Default finder parameters, the one search image, a 2 µm pixel size, a progress
            // callback that does nothing and no cancellation. The private method returns a Task of
            // found locations.
            var found = await (System.Threading.Tasks.Task<List<FoundLocation>>)find.Invoke(processing, new object[]
                { new Maps.Common.OpenCV.PatternImageFinderParameters(), searchImages, Um(2), (ProgressUpdateDelegate)((p, m) => { }), System.Threading.CancellationToken.None });

            var section = found.First();
            // 40 × 2 µm = 80 µm and 30 × 2 µm = 60 µm, with rotation 0.
            Assert.Equal((80.0, 60.0, 0.0), (Math.Round(section.Width.Micrometers, 6), Math.Round(section.Height.Micrometers, 6), section.Rotation.Degrees));
        }

        [Fact]
        public void ImageFiles_AreRotatedAndFocusStacksMerged()
        {
            var processing = Get<IImageProcessingService>();
            // 40 × 20 pixels with the left half, x 0 to 19, white.
            var turned = Png(40, 20, Color.Black, g => g.FillRectangle(Brushes.White, 0, 0, 20, 20));
            processing.RotateImage(turned, new BaseTypes.Angle(180));
            // After 180°, the white half is on the right: x 5 is black and x 35 is white.
            Assert.Equal((Color.Black.ToArgb(), Color.White.ToArgb()), (Pixel(turned, 5, 10).ToArgb(), Pixel(turned, 35, 10).ToArgb()));
            processing.RotateImageAndKeepData(turned, new BaseTypes.Angle(90));
            // Turning by 90° swaps the size to 20 × 40.
            using (var bitmap = new Bitmap(turned))
                Assert.Equal(new Size(20, 40), bitmap.Size);

            // White stripes 2 pixels wide every 4 pixels; x 0 and 1 are white and x 2 and 3 are
            // black.
            Action<Graphics> stripes = g => { for (int x = 0; x < 80; x += 4) g.FillRectangle(Brushes.White, x, 0, 2, 40); };
            // Each image has stripes on one half and flat grey over the other half.
            var sharpLeft = Png(80, 40, Color.Black, g => { stripes(g); g.FillRectangle(Brushes.Gray, 40, 0, 40, 40); });
            var sharpRight = Png(80, 40, Color.Black, g => { stripes(g); g.FillRectangle(Brushes.Gray, 0, 0, 40, 40); });
            var merged = Path.Combine(Host.NewFolder(), "merged.png");
            processing.MergeFocusStack(new List<string> { sharpLeft, sharpRight }, merged);
            // x 8 and 48 fall on white stripes (8 mod 4 = 0) and x 10 and 50 on black gaps (mod 4
            // = 2). So the merge keeps the stripes from each image's striped half.
            Assert.Equal(new[] { 255, 255, 0, 0 }, new[] { 8, 48, 10, 50 }.Select(x => (int)Pixel(merged, x, 20).R));
        }

        [Fact]
        public void Histograms_AreSizedByBitDepthAndKeepTheirMaximum()
        {
            var histograms = Get<IHistogramService>();
            // 256 bins for 8 bits and 65536 for 16 bits.
            Assert.Equal(256, ((Histogram)histograms.CreateEmpty8BitHistogram()).Bins.Length);
            Assert.Equal(65536, ((Histogram)histograms.CreateEmpty16BitHistogram()).Bins.Length);
            var channel = Guid.NewGuid();
            histograms.SetMaxPixelIntensity(channel, 4095);
            // The maximum set through the service is read back from the manager's histogram for
            // the same channel Guid.
            Assert.Equal(4095, app.HistogramManager.GetOrCreateHistogram(channel).MaxPixelIntensity);
        }

        [Fact]
        public void GridSquares_AreKeptBesideTheirTileLayer()
        {
            var grids = Get<IGridDetectionService>();
            var changes = 0;
            grids.GridTileLayersChanged += (s, e) => changes++;
            var plugin = Guid.NewGuid();
            Assert.False(grids.IsActive(plugin));
            // Activation is kept for each plug-in: a different Guid stays inactive.
            grids.Activate(plugin);
            Assert.True(grids.IsActive(plugin));
            Assert.False(grids.IsActive(Guid.NewGuid()));
            Assert.False(grids.IsLayerWithDetectedSquares(tiles.Guid));
            // With no squares on the layer, the test expects the passed value 5 back.
            Assert.Equal(5, grids.ClearSquaresDetected(tiles.Guid, null, 5));

            var square = new FovRectangle { X = new DataTypes.Length(-0.5e-3), Y = new DataTypes.Length(-0.5e-3), Width = new DataTypes.Length(0.4e-3), Height = new DataTypes.Length(0.4e-3) };
            // One square, 0.4 mm wide, at -0.5, -0.5 mm.
            grids.AddSquaresDetectedOnLayer(tiles.Guid, new[] { square });
            Assert.True(grids.IsLayerWithDetectedSquares(tiles.Guid));
            // The squares go into a GridSquaresLayer under the tile layer, and the change event
            // fires once.
            Assert.Single(tiles.Layers.OfType<GridSquaresLayer>().Single().Layers);
            Assert.Equal(1, changes);
            // Clearing the squares selects the tile layer, which the plug-in selection service
            // presents to plug-ins (WPF under Mono): followed through the code.
        }

        [Fact]
        public void SimulatedTiles_AreLookedUpUnderTheirPossibleNames()
        {
            // The constructor has already taken the first warning off the queue.
            Assert.Empty(app.DialogService.Shown);
            Data.GetTileFilename(0, 0, 0, 0, 0, ".tif");
            // Opening a project again shows a warning titled "SimulatedProjectPath".
            app.ProjectService.OpenProject(Host.NewFolder());
            Assert.Equal(("SimulatedProjectPath", Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon.Warning), (app.DialogService.Shown.Single().Title, app.DialogService.Shown.Single().Icon));

            var simulator = new ImageDataSimulator();
            simulator.Initialize();
            // For a name with an s/e suffix, the candidates are the plain name, the name with
            // s0001_e00, and the name with a three-digit third field.
            Assert.Equal(new[] { "Tile_001-002-000003_1-000.tif", "Tile_001-002-000003_1-000.s0001_e00.tif", "Tile_001-002-003_1-000.tif" },
                simulator.GetPossibleTileFileNames("Tile_001-002-000003_1-000.s0002_e01.tif"));
            var tileSet = Host.NewFolder();
            // In an empty folder no candidate exists, so the result is null.
            Assert.Null(simulator.DetermineMatchingSimulationImage("Tile_001-002-000003_1-000.tif", tileSet));
            File.WriteAllText(Path.Combine(tileSet, "Tile_001-002-003_1-000.tif"), "");
            File.WriteAllText(Path.Combine(tileSet, "Tile_001-002-000003_1-000.s0001_e00.tif"), "");
            // Both files exist, and the test expects the one that comes earlier in the candidate
            // list.
            Assert.Equal(Path.Combine(tileSet, "Tile_001-002-000003_1-000.s0001_e00.tif"), simulator.DetermineMatchingSimulationImage("Tile_001-002-000003_1-000.s0003_e02.tif", tileSet));
        }
    }
}
