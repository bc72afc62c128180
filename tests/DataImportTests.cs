/*
 * Tests counting for Leica XLEF files (.xlcf collections and .xlif images) and the basic image
 * importer. The Collection and Image helpers write small XML files into a fresh folder and return
 * their full paths. The tests then call the static CountItems methods, which total the tiles and
 * list unsupported files, and the importers' Import. Collections refer to files by paths relative
 * to their own folder, including nested collections in subfolders, so counting has to follow those
 * references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Services.DataImportService.Importers;
using Maps.Plugins.Services.DataImportService.Importers.XLEF;
using Rendario.Applications.Perseus;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Maps.Plugins.Services.Tests
{
    public class DataImportTests
    {
        /// <summary>A Leica collection (.xlcf): one element per entry, each referring to its files.</summary>
        private static string Collection(string folder, string name, params string[][] elements)
        {
            // Each entry becomes an Element named E0, E1 and so on, whose Children hold one
            // Reference per file name.
            var xml = "<LMSDataContainerHeader>";
            for (int i = 0; i < elements.Length; i++)
            {
                xml += $"<Element Name=\"E{i}\"><Children>";
                foreach (var file in elements[i])
                    xml += $"<Reference File=\"{file}\"/>";
                xml += "</Children></Element>";
            }
            return Write(folder, name, xml + "</LMSDataContainerHeader>");
        }

        /// <summary>A Leica image (.xlif) with the given tiles in its tile scan, or no image description for tiles -1.</summary>
        private static string Image(string folder, string name, int tiles, bool memoryBlocks = false)
        {
            // One empty Tile element per tile; for example, tiles = 3 gives three of them.
            // Math.Max keeps a negative count from reaching the array size, where it would throw.
            var tileScan = "<Attachment Name=\"TileScanInfo\" Application=\"LAS AF\">" + string.Concat(new string[System.Math.Max(tiles, 0)].Select(t => "<Tile/>")) + "</Attachment>";
            // tiles < 0 writes no Image element at all. tiles = 0 writes an ImageDescription
            // without TileScanInfo, and tiles > 0 adds the tile scan attachment.
            var image = tiles < 0 ? "" : "<Image><ImageDescription/>" + (tiles > 0 ? tileScan : "") + "</Image>";
            // With memoryBlocks the element also gets a Memory block that names b.lof. That file
            // is never written.
            return Write(folder, name, $"<LMSDataContainerHeader><Element Name=\"{name}\"><Data>{image}</Data>"
                + (memoryBlocks ? "<Memory><Block File=\"b.lof\"/></Memory>" : "") + "</Element></LMSDataContainerHeader>");
        }

        private static string Write(string folder, string name, string xml)
        {
            var path = Path.Combine(folder, name);
            // Creates the parent folders, so names such as "sub/x.xlif" can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, xml);
            return path;
        }

        [Fact]
        public void CountLeicaProject_CountsTilesThroughNestedCollections()
        {
            Host.Start();
            var folder = Host.NewFolder();
            Image(folder, "tiles.xlif", 3);
            Image(folder, "sub/My Scan.xlif", 0);
            Image(folder, "sub/empty.xlif", -1);
            // The nested collection sits in sub, so its references are relative to sub. notes.txt
            // is never written.
            Collection(folder, "sub/nested.xlcf", new[] { "My%20Scan.xlif", "empty.xlif", "notes.txt" });
            var top = Collection(folder, "top.xlcf", new[] { "tiles.xlif" }, new[] { "sub/nested.xlcf" });

            // The last argument is the flag whose effect on memory-block images the next test
            // shows.
            XlcfImporter.CountItems(new List<string> { top }, out int count, out var unsupported, true);

            // Three tiles from tiles.xlif plus one more from the nested collection, reached
            // through sub/nested.xlcf.
            Assert.Equal(3 + 1, count);
            // Neither the image without a description nor the text reference is reported as
            // unsupported.
            Assert.Empty(unsupported);
            // Counting the image directly, without a collection, gives its 3 tiles.
            XlifImporter.CountItems(new List<string> { Path.Combine(folder, "tiles.xlif") }, out count, out unsupported);
            Assert.Equal(3, count);
        }

        [Fact]
        public void CountLeicaProject_MemoryBlockImagesAreReportedAndStopTheImportBeforeAnyLayer()
        {
            Host.Start();
            var folder = Host.NewFolder();
            // Two tiles plus a memory block: this is the unsupported kind of image, placed inside
            // a nested collection.
            var blocks = Image(folder, "sub/blocks.xlif", 2, memoryBlocks: true);
            Image(folder, "plain.xlif", 0);
            Collection(folder, "sub/nested.xlcf", new[] { "blocks.xlif" });
            var top = Collection(folder, "top.xlcf", new[] { "plain.xlif", "sub/nested.xlcf" });

            // Without the flag the count is made and the image is named; with it the top collection is named too.
            XlcfImporter.CountItems(new List<string> { top }, out int count, out var unsupported);
            // Without the flag the count still includes the unsupported image, and the image is
            // reported through the out list by the full path that Image returned.
            Assert.Equal(1 + 2, count);
            Assert.Equal(new[] { blocks }, unsupported);
            // With the flag, counting throws instead. The error names the collection that was
            // imported and, separately, the .xlif that caused it.
            var error = Assert.Throws<XlefFormatImportException>(() => XlcfImporter.CountItems(new List<string> { top }, out count, out unsupported, true));
            Assert.Equal(new[] { top }, error.UnsupportedImportedFiles);
            Assert.Equal(new[] { blocks }, error.UnsupportedXlifFiles);
            // When the .xlif itself is imported, it is the imported file that gets named.
            error = Assert.Throws<XlefFormatImportException>(() => XlifImporter.CountItems(new List<string> { blocks }, out count, out unsupported, true));
            Assert.Equal(new[] { blocks }, error.UnsupportedImportedFiles);

            // The import counts first, so it stops before it reads a layer group or makes a layer.
            Assert.Throws<XlefFormatImportException>(() => new XlcfImporter().Import(new List<string> { top }, null, null, CancellationToken.None));
        }

        /// <summary>
        /// A tracker that ignores updates, so the first import runs with a tracker and the second
        /// can show that null is accepted.
        /// </summary>
        private class Tracker : IProgressTracker
        {
            public void UpdateMessage(string message) { }
            public void UpdateProgress(double progress) { }
        }

        [Fact]
        public void BasicImport_ARawFileOfRawPixelBytesEndsWithTheErrorAndAnImageImportsWithoutAProgressTracker()
        {
            // The test keeps its own application so it can open a project and add a group for the
            // importer to fill.
            var application = new PerseusApplication(Host.NewFolder());
            Host.Start(application);
            var group = new LayerGroup();
            application.ProjectService.OpenProject(Host.NewFolder()).LayerGroups.Add(group);
            var raw = Path.Combine(Host.NewFolder(), "pixels.raw");
            // 4096 zero bytes with no header.
            File.WriteAllBytes(raw, new byte[64 * 64]);

            // The pyramid is made, then its bit depth cannot be read from the file.
            var import = Task.Run(() => new BasicImageImporter().Import(new List<string> { raw }, Adapters.CreateAdapter(group), new Tracker(), CancellationToken.None));
            // Wait wraps the task's exception in an AggregateException. If the import does not
            // finish in time, Wait returns false and throws nothing, so the assertion fails.
            var error = Assert.Throws<AggregateException>(() => { import.Wait(TimeSpan.FromSeconds(10)); }).InnerException;
            Assert.Equal(raw, Assert.IsType<ImageImportException>(error).FileName);
            // The failed import must leave no layer behind in the group.
            Assert.Empty(group.Layers);

            // PNG data under a .raw name. The test expects this file to import even though it has
            // the same extension as the one that failed.
            var image = Path.Combine(Host.NewFolder(), "image.raw");
            using (var bitmap = new System.Drawing.Bitmap(64, 64))
                bitmap.Save(image, System.Drawing.Imaging.ImageFormat.Png);
            import = Task.Run(() => new BasicImageImporter().Import(new List<string> { image }, Adapters.CreateAdapter(group), null, CancellationToken.None));
            Assert.True(import.Wait(TimeSpan.FromSeconds(10)));
            // The import's result, the Guids of the layers it made, must equal the group's layers
            // in order.
            Assert.Equal(import.Result, group.Layers.Select(l => l.Guid));
        }
    }
}
