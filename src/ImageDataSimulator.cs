/*
 * Swaps a captured tile image for a stored grayscale TIFF from a simulated project folder when one
 * matches. Initialize picks the file-system wrappers and the project path, then subscribes to
 * project changes, and each change rebuilds a map from tile-set folder name to folder.
 * SimulateIfNeeded looks up the tile layer's display name in that map and asks
 * DetermineMatchingSimulationImage for the first existing candidate from GetPossibleTileFileNames.
 * On a match it writes a recoded, rescaled copy to the temp folder and returns that path. Until a
 * project change fires, the map is null and every path passes through unchanged.
 */
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using static Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Windows.Media;
using SystemInterface.IO;
using SystemWrapper.IO;
using System.Drawing;

namespace Maps.Plugins.Services
{
    public class ImageDataSimulator
    {
        private string simulatedProjectPath;
        private Dictionary<string, string> simulatedTileSets;
        /// <summary>
        /// Shared by all instances and created on first access through Ripl.
        /// </summary>
        private static RIPL ripl;
        private SystemInterface.IO.IFile file;
        private  SystemInterface.IO.IPath path;
        private IDirectory directory;

        private static RIPL Ripl
        {
            get { return ripl ?? (ripl = new RIPL()); }
        }

        /// <summary>
        /// Any null wrapper falls back to the real one, and a null path falls back to the
        /// SimulatedProjectPath app setting. The map is not built here, so simulation stays off
        /// until the first CurrentProjectChanged event. Each call adds another subscription.
        /// </summary>
        public void Initialize(string simulatedProjectPath = null, SystemInterface.IO.IFile fileIO = null,
                               SystemInterface.IO.IDirectory dirIO = null, SystemInterface.IO.IPath pathIO = null)
        {
            file = fileIO ?? new FileWrap();
            directory = dirIO ?? new DirectoryWrap();
            path = pathIO ?? new PathWrap();
            this.simulatedProjectPath = simulatedProjectPath ?? ConfigurationManager.AppSettings["SimulatedProjectPath"];
            if (!string.IsNullOrEmpty(this.simulatedProjectPath))
            {
                var service = MapsServices.GetService<IProjectManagerService>();
                service.CurrentProjectChanged +=ProjectManagerService_CurrentProjectChanged;
            }
        }

        private void ProjectManagerService_CurrentProjectChanged(object sender, ProjectEventArgs e)
        {
            RefreshSimulatedProjectPath();
        }

        private void RefreshSimulatedProjectPath()
        {
            if (!string.IsNullOrEmpty(simulatedProjectPath))
            {
                var layersPath = path.Combine(simulatedProjectPath, "LayersData");
                // On a missing LayersData folder this warns and returns before the map is
                // replaced, so a map from an earlier project stays in use.
                if(!directory.Exists(layersPath))
                {
                    MapsServices.GetService<IDialogService>().ShowMessage("SimulatedProjectPath",
                                        "SimulatedProjectPath is set in config file but the path indicated cannot be found.  Either remove the entry, or fill in a valid project path.",
                                        ButtonPreset.Ok, DialogIcon.Warning);
                    return;
                }
                // The map is keyed by tile-set folder name, taken from
                // LayersData/<folder>/<tileset>. If two parent folders hold a tile set of the same
                // name, the later one is kept.
                simulatedTileSets = new Dictionary<string, string>();
                foreach (var folder in directory.GetDirectories(layersPath))
                {
                    foreach (var subfolder in directory.GetDirectories(folder))
                    {
                        // TrimEnd removes a trailing separator so that GetFileName yields the
                        // folder name rather than an empty string.
                        simulatedTileSets[path.GetFileName(subfolder.TrimEnd(path.DirectorySeparatorChar))] = subfolder;
                    }
                }
            }
        }

        public string SimulateIfNeeded(string fullImagePath, bool keepSource, TileLayer tileLayer, string tileFilename)
        {
            if(simulatedTileSets != null && simulatedTileSets.ContainsKey(tileLayer.DisplayName))
            {
                string simFile = DetermineMatchingSimulationImage(tileFilename, simulatedTileSets[tileLayer.DisplayName]);
                if (simFile != null)
                {
                    if (!keepSource)
                    {
                        // The source is deleted only once a match is found, before the replacement
                        // is written.
                        file.Delete(fullImagePath);
                    }
                    // For example, C:\scan\tile_A1.tif becomes <temp>\tile_A1_sim.tif.
                    fullImagePath = path.Combine(path.GetTempPath(),path.GetFileNameWithoutExtension(fullImagePath) + "_sim") + path.GetExtension(fullImagePath);
                    using(var reader = new TiffFileReader(simFile))
                    {
                        using (var img = reader.Read())
                        {
                            // Only Gray16 layers get 16 bits. Every other pixel format is recoded
                            // to 8-bit grayscale.
                            var bitDepth = (tileLayer.PixelFormat == PixelFormats.Gray16) ? 16 : 8;
                            using (var recoded = Ripl.Conversions.Recode(img, bitDepth, RawImage.Encoding.Grayscale))
                            {
                                // Scaling to the layer's scan resolution makes the stored image
                                // the same size as a real capture.
                                var size = new Size(tileLayer.ScanResolution.Width, tileLayer.ScanResolution.Height);
                                using (var scaled = Ripl.Geometric.Scale(recoded, size))
                                {
                                    using (var writer = new TiffFileWriter(fullImagePath))
                                    {
                                        writer.Write(scaled);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            // Without a map entry or a matching file, the caller's path comes back unchanged.
            return fullImagePath;
        }

        public string DetermineMatchingSimulationImage(string tileFilename, string tileSetPath)
        {
            // Candidates are tried in list order and the first existing file wins.
            var possibleFilenames = GetPossibleTileFileNames(tileFilename);
            foreach (var name in possibleFilenames)
            {
                var fullPath = path.Combine(tileSetPath, name);
                if(file.Exists(fullPath))
                {
                    return fullPath;
                }
            }
            return null;
        }

        public List<string> GetPossibleTileFileNames(string tileFilename)
        {
            var extension = path.GetExtension(tileFilename);
            var filenameOnly = path.GetFileNameWithoutExtension(tileFilename);
            // The test is > 0 rather than >= 0 so that a name starting with ".s" is not cut to
            // nothing. For example, tile.s0003_e01.tif gives tile.s0003_e01 here and is cut to
            // tile.
            if(filenameOnly.IndexOf(".s") > 0)
            {
                filenameOnly = filenameOnly.Substring(0, filenameOnly.IndexOf(".s"));
            }
            // Keeps only the last three digits of a six-digit group after a hyphen. For example,
            // R-012034_x becomes R-034_x.
            var sliceStripped = Regex.Replace(filenameOnly, @"-\d{3}(\d{3})_", "-$1_");
            // Order: the stripped name itself, the stripped name with the first slice suffix, then
            // the digit-shortened name, each with the original extension.
            return new List<string>(){filenameOnly + extension, filenameOnly + ".s0001_e00" + extension,
                sliceStripped + extension};
        }
    }
}
