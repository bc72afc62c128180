using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common;
using static Maps.Common.EventAggregatorTypes;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.Common.Utils.LeicaImageMatrix;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Services.LoggingService;
using ILayerGroup = Maps.Plugins.Interfaces.ILayerGroup;
using Rendario.Applications.Perseus.Interfaces.Services;

namespace Maps.Plugins.Services.DataImportService.Importers.XLEF
{
	public class XlifImporter : BaseImporter, IDataImporter
	{
		private const string xmlElementNodePath = "Element";
		private const string xmlImageImageDescriptionNodePath = "Data/Image/ImageDescription";
		private const string xmlImageAttachmentNodePath = "Data/Image/Attachment";

        private CancellationToken cancellationToken;
		private IProgressTracker progressTracker;

		/// <summary>
		/// Gets the image pyramid manager service.
		/// </summary>
		private IImagePyramidManager imagePyramidManager => MapsServices.GetService<IImagePyramidManager>();

		/// <summary>
		/// Gets the LookupTable service in order to create a lookup table from a store definition.
		/// </summary>
		private ILookupTableService lookUpTableService => MapsServices.GetService<ILookupTableService>();

		/// <summary>
		/// Retrieves the supported file filters for the importer. Only Xlif file filter is supported supported.
		/// </summary>
		public List<string> SupportedFileFilters => new List<string>() { "XLIF Files (*.xlif) |*.xlif" };

        /// <summary>
        /// Gets the importer type.
        /// </summary>
        public ImporterType ImporterType => ImporterType.XLEF;

        /// <summary>
        /// Determines whether the importer is able to import an Xlif file.
        /// All files will be checked by their extension if its an Xlif file, importer will try to import it.
        /// </summary>
        /// <param name="files">File names to check.</param>
        /// <returns>Returns true if the importer is ready to import the given files. Otherwise returns false.</returns>
        public bool CanImport(List<string> files)
        {
            // The extension comparison is ordinal and case-sensitive, so ".XLIF" is not accepted.
            // An empty list returns true.
            return files.All(file => Path.GetExtension(file) == ".xlif");
        }

        /// <summary>
        /// Imports the given Xlif files and creates a visible image pyramid layer in the target group for each image.
        /// </summary>
        /// <param name="xlifFiles">Paths of the Xlif files to be imported.</param>
        /// <param name="targetGroup">The layer group object to which the a Visible Layer that represents the image must be added.</param>
        /// <param name="progressTracker">Receives progress and progress messages.</param>
        /// <param name="cancellationToken">Token used to cancel the import.</param>
        /// <returns>Returns the guids of the layers that are created as a result of the import process.</returns>
        public IList<Guid> Import(List<string> xlifFiles, ILayerGroup targetGroup, IProgressTracker progressTracker, CancellationToken cancellationToken)
        {
			this.cancellationToken = cancellationToken;
			this.progressTracker = progressTracker;

			List<Guid> retVal = new List<Guid>();
			// All files are parsed and checked for memory blocks before any import starts. A
			// single unsupported file stops the whole batch, and no layers are created.
			ThrowIfMemoryBlockFilesUsed(xlifFiles);
			foreach (string xlifFile in xlifFiles)
			{
				retVal.AddRange(ImportXlifInternal(xlifFile, targetGroup));
			}

			return retVal;
        }

        /// <summary>
        /// Count the number of image tiles supported by this version of MAPS
        /// </summary>
        /// <remarks>
        /// It requires XML parsing of each of the selected XLIF.
        /// Not efficient but required to count the number of valid imported MAPS element for the user.
        /// </remarks>
        public static void CountItems(List<string> xlifFiles, out int count, out List<string> unsupportedXlifFiles, bool throwIfUnsupported=false)
        {
            unsupportedXlifFiles = new List<string>();
            count = 0;
            foreach (string path in xlifFiles)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(path);
                XmlNode elementNode = xmlDoc.DocumentElement.SelectSingleNode(xmlElementNodePath);

                XmlNode imageDescriptionNode = elementNode.SelectSingleNode(xmlImageImageDescriptionNodePath);
                // Files without an image description add nothing to the count and are never
                // flagged as unsupported.
                if (imageDescriptionNode != null)
                {
                    int tileCount = 1;
                    foreach (XmlNode attachNode in elementNode.SelectNodes(xmlImageAttachmentNodePath))
                    {
                        // Only the first LAS AF TileScanInfo attachment counts. A scan with zero
                        // Tile nodes still counts as one image.
                        if (attachNode.Attributes["Name"]?.Value == "TileScanInfo"
                            && attachNode.Attributes["Application"]?.Value == "LAS AF")
                        {
                            int tileNodeCount = attachNode.SelectNodes("Tile").Count;
                            if (tileNodeCount > 0)
                            {
                                tileCount = tileNodeCount;
                            }

                            break;
                        }
                    }

                    // Add the TileImage count.
                    count += tileCount;

                    if (IsMemoryBlockFilesUsed(elementNode))
                    {
                        unsupportedXlifFiles.Add(path);
                    }
                }
            }

            if (throwIfUnsupported && unsupportedXlifFiles.Count > 0)
            {
				string message = "XLEF data import cannot proceed. XLIF files with memory blocks detected:\r\n" + string.Join("\r\n", unsupportedXlifFiles);
				Log.Error(message);
				// Signal an exception to stop the XLEF data import
				throw new XlefFormatImportException(unsupportedXlifFiles, unsupportedXlifFiles);
			}
        }


        private void ThrowIfMemoryBlockFilesUsed(List<string> xlifFiles)
		{
            CountItems(xlifFiles, out int count, out List<string> unsupportedXlifFiles, true);
        }


        /// <summary>
        /// Determine if the xlif has memory block files.
        /// </summary>
        /// <param name="elementNode"></param>
        /// <returns>True if multiple memory block files are defined.</returns>
        private static bool IsMemoryBlockFilesUsed(XmlNode elementNode)
        {
            // Any Memory/Block node marks the file as using memory blocks. Frames are only
            // resolved through Memory/Frame entries.
            XmlNodeList memoryBlockNodes = elementNode.SelectNodes("Memory/Block");
            return memoryBlockNodes.Count > 0;
        }


        /// <summary>
        /// Imports the specified Xlif file.
        /// </summary>
        private IList<Guid> ImportXlifInternal(string xlifPath, ILayerGroup targetGroup)
		{
			// The target group is initialised again for every file, before that file's layers are
			// created.
			InitializeTargetGroup(targetGroup);

			List<Guid> layerGuids = new List<Guid>();
		    foreach (var description in ReadXlif(xlifPath))
		    {
		        Guid guid = CreateImageLayer(description);
		        layerGuids.Add(guid);
		    }
			return layerGuids;
		}


		enum DataSourceType
		{
			Unknown,
			Confocal,
			Camera
		}

		private class ChannelDescription
		{
			public string Name;
			public int Resolution;
			public string LUTName;
			public System.Windows.Media.Color Color;
			public long Offset;
		}

		private class XlifDescription
		{
			public string XlifPath;
			public string ImageName;
			public Position StagePosition;
			public int PixelWidth;
			public int PixelHeight;
			public double PhysicalWidth;
			public double PhysicalHeight;
			public Matrix ImageTransform;

			public List<ChannelDescription> Channels;

			public int ZCount = 1;
			public double? ZLength;
			public double? ZOrigin;
			public double? ZStep;

			public double TSCount = 1;
			public double? TSLength;
			public double? TSOrigin;
			public double? TSStep;

			public string[,,] ImageFiles;
		}


		private IEnumerable<XlifDescription> ReadXlif(string xlifPath)
		{
			List<XlifDescription> descriptions = new List<XlifDescription>();

			// temporarily set the culture to InvariantCulture, because otherwise e.g. double.Parse will use users unexpected locale. 
			// i.e 2,345e-5
			var prevCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
			// Parsing below uses the thread culture, so it is switched to invariant while the file
			// is read and restored in the finally block. Under a culture with a comma decimal
			// separator, "2.345e-5" would fail or parse to a different value.
			System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

			// default values
			string imageName = null;
			int pixelWidth = 0;
			int pixelHeight = 0;
			double physicalWidth = 0.0;
			double physicalHeight = 0.0;
			Matrix imageMatrix = Matrix.Identity;
			Position stagePosition = new Position(0, 0, 0);
			List<ChannelDescription> channels = null;

			int zCount = 1;
			double? zLength = 0.0;
			double? zOrigin = 0.0;
			double? zStep = 0.0;
			long zFrameSize = 0;

			int tsCount = 1;
			double? tsLength = 0.0;
			double? tsOrigin = 0.0;
			double? tsStep = 0.0;
			long tsFrameSize = 0;

			int planesInFile = 1;
			long frameSize = 0;

			// read xlif
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(xlifPath);

				XmlNode elementNode = xmlDoc.DocumentElement.SelectSingleNode(xmlElementNodePath);

				XmlNode imageDescriptionNode = elementNode.SelectSingleNode(xmlImageImageDescriptionNodePath);
				if (imageDescriptionNode == null)
					return descriptions;

				imageName = elementNode.Attributes["Name"].Value;

				// channel description
				XmlNodeList channelDescriptionNodes = imageDescriptionNode.SelectNodes("Channels/ChannelDescription");
				channels = new List<ChannelDescription>(channelDescriptionNodes.Count);
				foreach (XmlNode channelDescriptionNode in channelDescriptionNodes)
				{					
					long bytesInc = long.Parse(channelDescriptionNode.Attributes["BytesInc"].Value);
					int resolution = int.Parse(channelDescriptionNode.Attributes["Resolution"].Value);
					string lutName = channelDescriptionNode.Attributes["LUTName"]?.Value;
					Color color = System.Windows.Media.Colors.White;
					string channelTag = channelDescriptionNode.Attributes["ChannelTag"]?.Value;
					if (channelTag != null && int.TryParse(channelTag, out int value))
					{
						switch (value)
						{
							case 0: color = System.Windows.Media.Colors.White; break;
							case 1: color = System.Windows.Media.Colors.Red; break;
							case 2: color = System.Windows.Media.Colors.Green; break;
							case 3: color = System.Windows.Media.Colors.Blue; break;
							default: break;
						}
					}

					channels.Add(new ChannelDescription { Color = color, LUTName = lutName, Offset = bytesInc, Resolution = resolution, Name = lutName });
				}

				// dimension description
				XmlNodeList dimensionDescriptionNodes = imageDescriptionNode.SelectNodes("Dimensions/DimensionDescription");
				foreach (XmlNode dimensionDescriptionNode in dimensionDescriptionNodes)
				{
					string dimId = dimensionDescriptionNode.Attributes["DimID"].Value;
					long dimensionBytesInc = long.Parse(dimensionDescriptionNode.Attributes["BytesInc"].Value);

					switch (dimId)
					{
						case "1":
							pixelWidth = int.Parse(dimensionDescriptionNode.Attributes["NumberOfElements"].Value);
							physicalWidth = double.Parse(dimensionDescriptionNode.Attributes["Length"].Value);
							break;

						case "2":
							pixelHeight = int.Parse(dimensionDescriptionNode.Attributes["NumberOfElements"].Value);
							physicalHeight = double.Parse(dimensionDescriptionNode.Attributes["Length"].Value);
							break;

						case "3":
							{
								// z dimension
								// for z we assume a fixed unit, which is 'meters' (as this is the only recognized unit in Perseus)
								// this means the ZOrigin, ZStep and Length values are extracted and converted to meters											
								double unitScale = GetUnitScale(dimensionDescriptionNode);

								zCount = int.Parse(dimensionDescriptionNode.Attributes["NumberOfElements"].Value);
								zOrigin = unitScale * double.Parse(dimensionDescriptionNode.Attributes["Origin"].Value);
								zLength = unitScale * double.Parse(dimensionDescriptionNode.Attributes["Length"].Value);
								// Step is the length divided by the number of gaps between planes.
								// Example: 10 µm over 11 planes gives a 1 µm step.
								zStep = zLength / (zCount - 1);
								zFrameSize = dimensionBytesInc;
							}
							break;

						case "4":
							{
								// t dimension
								// for t we assume a fixed unit, which is 'seconds' (as this is the only recognized unit in Perseus)
								// this means the TSOrigin, TSStep and Length values are extracted and converted to seconds											
								double unitScale = GetUnitScale(dimensionDescriptionNode);

								tsCount = int.Parse(dimensionDescriptionNode.Attributes["NumberOfElements"].Value);
								tsOrigin = unitScale * double.Parse(dimensionDescriptionNode.Attributes["Origin"].Value);
								tsLength = unitScale * double.Parse(dimensionDescriptionNode.Attributes["Length"].Value);
								// Same spacing rule as z. Example: 60 s over 4 frames gives a 20 s
								// step.
								tsStep = tsLength / (tsCount - 1);
								tsFrameSize = dimensionBytesInc;
							}
							break;

						case "10":
							planesInFile = int.Parse(dimensionDescriptionNode.Attributes["NumberOfElements"].Value);
							frameSize = dimensionBytesInc;
							break;

						default:
							break;
					}
				}

				// check attachments for stage position, confocal/camera imaging and channel LUT
				XmlNode hardwareNode = null;
				XmlNode tilescanNode = null;
				XmlNodeList tilesNode = null;
				XmlNode coordinateNode = null;
				{
					foreach (XmlNode attachNode in elementNode.SelectNodes(xmlImageAttachmentNodePath))
					{
						if (attachNode.Attributes["Name"]?.Value == "HardwareSetting"
							&& attachNode.Attributes["Application"]?.Value == "LAS AF")
						{
							hardwareNode = attachNode;
						}
						if (attachNode.Attributes["Name"]?.Value == "TileScanInfo"
							&& attachNode.Attributes["Application"]?.Value == "LAS AF")
						{
							tilescanNode = attachNode;
							tilesNode = attachNode.SelectNodes("Tile");
						}
						if (attachNode.Attributes["Name"]?.Value == "Coordinate"
							&& attachNode.Attributes["Application"]?.Value == "LAS AF")
						{
							coordinateNode = attachNode;
						}
					}
				}
				if (hardwareNode == null)
				{
					throw new Exception("No hardware attachment found in XLIF file");
				}
				// A Coordinate attachment with at most four child nodes makes the flip and swap
				// flags come from the TileScanInfo attachment instead of the hardware settings.
				bool hardwareOverride = coordinateNode != null && coordinateNode.ChildNodes.Count <= 4;

				// Any value other than "Confocal", including a missing attribute, is treated as a
				// camera source.
				DataSourceType dataSourceType = hardwareNode.Attributes["DataSourceTypeName"]?.Value == "Confocal"
					? DataSourceType.Confocal
					: DataSourceType.Camera;

				XmlNode hardwareSettingsNode = null;
				if (dataSourceType == DataSourceType.Confocal)
				{
					hardwareSettingsNode = elementNode.SelectSingleNode("Data/Image/Attachment/ATLConfocalSettingDefinition");
				}
				else
				{
					hardwareSettingsNode = elementNode.SelectSingleNode("Data/Image/Attachment/ATLCameraSettingDefinition");
					// Camera data without an ATLCameraSettingDefinition attachment keeps no settings
					// node, so the defaults below apply.
					if (hardwareSettingsNode?.SelectSingleNode("SEE_SEQUENTIAL_BLOCK") != null)
					{
						// sequential imaging currently not properly supported
						hardwareSettingsNode = hardwareNode.SelectSingleNode("LDM_Block_Widefield_Sequential/LDM_Block_Sequential_Master/ATLCameraSettingDefinition");						
					}
				}

				bool flipX = false;
				bool flipY = false;
				bool swapXY = false;
				double ofsX = 0.0;
				double ofsY = 0.0;
				double fovX = 0.0;
				double fovY = 0.0;
				// Without a settings node the offsets, field sizes and flags keep their zero and
				// false defaults. The image is then placed with its corner at the origin.
				if (hardwareSettingsNode != null)
				{
					double.TryParse(hardwareSettingsNode.Attributes["StageRangeX"]?.Value, out fovX);
					double.TryParse(hardwareSettingsNode.Attributes["StageRangeY"]?.Value, out fovY);

					double.TryParse(hardwareSettingsNode.Attributes["StagePosX"]?.Value, out ofsX);
					double.TryParse(hardwareSettingsNode.Attributes["StagePosY"]?.Value, out ofsY);
					flipX = (hardwareSettingsNode.Attributes["FlipX"]?.Value == "1");
					flipY = (hardwareSettingsNode.Attributes["FlipY"]?.Value == "1");
					swapXY = (hardwareSettingsNode.Attributes["SwapXY"]?.Value == "1");
				}

				// read memory frames to get image position in memory
				Dictionary<long, string> imageFiles = new Dictionary<long, string>();
				foreach (XmlNode memoryFrameNode in elementNode.SelectNodes("Memory/Frame"))
				{
					string filename = Uri.UnescapeDataString(memoryFrameNode.Attributes["File"].Value);
					long pos = long.Parse(memoryFrameNode.Attributes["Offset"].Value);

					// Dictionary.Add throws on a duplicate offset, so two Memory/Frame entries
					// with the same Offset make the file unreadable.
					imageFiles.Add(pos, filename);
				}

				long xlifFileBodyOffset = 0;
				// Dimension "10" gives the number of tile planes in the file. Each one becomes a
				// separate description and later a separate layer, advanced by frameSize bytes per
				// plane.
				for (int n = 0; n < planesInFile; n++)
				{
					// if xlif contains tilescan info, set position per tile
					if (tilesNode != null)
					{
						// The Tile nodes are indexed by the plane number, so the n-th tile
						// supplies the stage position of the n-th plane. This overwrites the
						// StagePosX/StagePosY values read from the hardware settings.
						XmlNode curTileNode = tilesNode[n];
						double.TryParse(curTileNode.Attributes["PosX"]?.Value, out ofsX);
						double.TryParse(curTileNode.Attributes["PosY"]?.Value, out ofsY);
					}
					if (hardwareOverride)
					{
						if (tilescanNode != null)
						{
							flipX = tilescanNode.Attributes["FlipX"]?.Value == "1";
							flipY = tilescanNode.Attributes["FlipY"]?.Value == "1";
							swapXY = tilescanNode.Attributes["SwapXY"]?.Value == "1";
						}
					}

					// Set the image transformations according to the flags
					imageMatrix = CreateTransform(flipX, flipY, swapXY);

					// Set the image offset
					double centerX = ofsX - fovX / 2;
					// Y is negated so stage Y maps onto the layer's coordinate direction. The
					// offset is shifted by half the stage range. Example: ofsY 0.002 and fovY
					// 0.001 give -(0.002 - 0.0005) = -0.0015.
					double centerY = -(ofsY - fovY / 2);
					stagePosition = new Position(
						Length.FromMeters(centerX),
						Length.FromMeters(centerY));
					// Files are indexed as [channel, z, t]. CreateImageLayer reads them back in
					// that same order.
					var imageFilesInMemory = new string[channels.Count, zCount, tsCount];
					for (int zPlane = 0; zPlane < zCount; zPlane++)
					{
						for (int tsFrame = 0; tsFrame < tsCount; tsFrame++)
						{
							for (int channelIndex = 0; channelIndex < channels.Count; channelIndex++)
							{
								// find offset in memory of image frame
								long frameOffset =
									xlifFileBodyOffset +
									zPlane * zFrameSize +
									tsFrame * tsFrameSize +
									channels[channelIndex].Offset;

								// get file path
								string filename = Path.Combine(Path.GetDirectoryName(xlifPath), imageFiles[frameOffset]);

								imageFilesInMemory[channelIndex, zPlane, tsFrame] = filename;
							}
						}
					}

					// add element
					descriptions.Add(new XlifDescription
					{
						XlifPath = xlifPath,
						PixelWidth = pixelWidth,
						PixelHeight = pixelHeight,
						PhysicalWidth = physicalWidth,
						PhysicalHeight = physicalHeight,
						ImageTransform = imageMatrix,
						ImageName = imageName,
						StagePosition = stagePosition,
						Channels = channels,
						ZCount = zCount,
						ZLength = zLength,
						ZOrigin = zOrigin,
						ZStep = zStep,
						TSCount = tsCount,
						TSLength = tsLength,
						TSOrigin = tsOrigin,
						TSStep = tsStep,
						ImageFiles = imageFilesInMemory
					});

					// jump to next xlif file offset
					xlifFileBodyOffset += frameSize;
				}
			}
			finally
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = prevCulture;
			}

			// Reading the XLIF accounts for the first 10% of the progress bar.
			OnProgressChanged(10);
			return descriptions;
		}

		private double GetUnitScale(XmlNode dimensionNode)
		{
			switch (dimensionNode.Attributes["Unit"]?.Value?.ToLower())
			{
				case "nm": return 1e-9;
				case "um": return 1e-6;
				case "mm": return 1e-3;
				case "cm": return 1e-2;
				case "dm": return 1e-1;
				case "m": return 1.0;
				case "km": return 1e+3;

				case "min": return 60.0;
				case "s": return 1.0;

				// An unknown or missing unit leaves values unscaled. The result is then only
				// correct if the file already uses metres or seconds.
				default: return 1.0;
			}
		}

		private class PyramidCreatorException : Exception
		{
			public PyramidCreatorException(Exception innerException)
				: base("Pyramid creation failed", innerException)
			{
			}
		};

        /// <summary>
        /// Creates a new image layer above the target group and returns it's guid.
        /// </summary>
        /// <param name="description">Description of the image containing the file paths and file details like channels.</param>
        /// <returns>Returns the guid of the newly created image layer.</returns>
        private Guid CreateImageLayer(XlifDescription description)
        {
			// create the image matrix
			var imageMatrix = new LeicaImageMatrix();
			imageMatrix.StagePosition = description.StagePosition;
			// Channel names and colours are added inside the time loop. With 3 channels and 2 time
			// frames the lists therefore hold 6 entries, repeating per frame.
			for (int t = 0; t < description.TSCount; t++)
			{
				// add images
				for (int c = 0; c < description.Channels.Count; c++)
				{
					imageMatrix.ChannelNames.Add(description.Channels[c].Name);
					imageMatrix.ChannelColors.Add(description.Channels[c].Color);

					for (int z = 0; z < description.ZCount; z++)
					{
						var imageFile = description.ImageFiles[c, z, t];

						// determine pixel format
						var pixelFormat = GetPixelFormat(imageFile, description.Channels[c]);

						Position imagePosition;
						// A z-stack places each plane at origin plus z times step, e.g. origin 0,
						// step 1e-6, z=3 gives 3e-6 m. A single plane keeps the stage Z instead.
						if (description.ZCount > 1 && description.ZOrigin != null)
						{
							// we have multiple z-planes, so we use actual step size
							imagePosition = new Position(
								description.StagePosition.X,
								description.StagePosition.Y,
								Length.FromMeters(description.ZOrigin.Value + z * description.ZStep.Value));
						}
						else if (description.ZOrigin != null)
						{
							// this is a single plane image with a z-position, so we use the provided z-position
							imagePosition = new Position(
								description.StagePosition.X,
								description.StagePosition.Y,
								description.StagePosition.Z);
						}
						else
						{
							// no z information, so we use x/y only
							imagePosition = new Position(
								description.StagePosition.X,
								description.StagePosition.Y);
						}

						// add image to matrix
						var image = new LeicaMatrixImage(imageFile)
						{
							PixelWidth = description.PixelWidth,
							PixelHeight = description.PixelHeight,
							CIndex = c,
							ZIndex = z,
							TIndex = t,
							StagePosition = imagePosition,
							Width = Length.FromMeters(description.PhysicalWidth),
							Height = Length.FromMeters(description.PhysicalHeight),
							PixelFormat = pixelFormat,
							ImageTransform = description.ImageTransform
						};
						// Only the first image added (t=0, c=0, z=0) goes into IndexedImages and
						// represents the layer. Images[0] is the same image and is used as the
						// pyramid base file.
						if (imageMatrix.IndexedImages.Count == 0)
						{
							// first image is representing the layer
							imageMatrix.IndexedImages.Add(image);
						}
						imageMatrix.Images.Add(image);
					}
				}
			}

			// create pyramid layer from image matrix
			ImagePyramidLayer imagePyramidLayer = null;
			string pyramidLocation = null;
			try
			{
				using (var imageHelper = new ImageFileHelper())
				{
					CheckCancel();

					imageHelper.OpenImageMatrix(imageMatrix);

					// find total size of all images and total center position
					FindLayerBounds(imageMatrix, out Length totalWidth, out Length totalHeight, out Length centerX, out Length centerY);

					// this is the base file for the pyramid
					string baseImageFileName = imageMatrix.Images[0].ImageFile;

					// set current series
					imageHelper.CurrentSeries = 0;

					// create image layer 
					imagePyramidLayer = new ImagePyramidLayer(
						description.ImageName, 
						false, // empty layer
						baseImageFileName);
					projectService.CurrentProject.AssignUniqueLayerName(targetGroup, imagePyramidLayer, enforceNumbering: true);

					// stage coordinates
					var zPosition = description.ZOrigin != null ? new Rendario.Common.Quantities.Length(description.ZOrigin.Value) : (Rendario.Common.Quantities.Length?)null;
					var stagePosition = new Rendario.Applications.SAL.Position
					{
						X = centerX.ToQuantity(),
						Y = centerY.ToQuantity(),
						Z = zPosition
					};
					imagePyramidLayer.StagePosition = stagePosition;
					imagePyramidLayer.HorizontalFieldWidth = totalWidth.ToRendarioType();
					imagePyramidLayer.VerticalFieldWidth = totalHeight.ToRendarioType();

					// set the number of planes and time frames
					imagePyramidLayer.NumPlanes = imageHelper.NumZPlanes;
					imagePyramidLayer.NumTimeFrames = imageHelper.NumTimeFrames;
					imagePyramidLayer.CurrentPlane = imageHelper.CurrentZPlane;

					CheckCancel();

					// Generating a obj for pyramid creation
					IImagePyramidCreator pyramidCreator = imagePyramidManager.CreatePyramidFromImage(imageHelper, imagePyramidLayer,
						imageHelper.Transform, multiChannelPreprocessParameters: null);

					Exception localException = null;
					ManualResetEvent finish = new ManualResetEvent(false);

					pyramidCreator.ProgressChanged += (object sender, BackgroundProcessProgressChangedEventArgs args) =>
					{
						// The imagePyramid only uses part of the maximum progress
						// the progress bar Maximum value is 100
						// The rest of the progress bar is given to the importer
						// Image Data is about 85% of the maximum value.
						if (args.ProgressPercentage > 1)
						{
							OnProgressChanged(10 + 0.85 * args.ProgressPercentage);
						}

						// Cancellation is only checked when progress is reported, so cancel takes
						// effect at the pyramid creator's next progress callback.
						if (cancellationToken.IsCancellationRequested)
						{
							pyramidCreator.Cancel();
						}
					};

					// Register a event handler for creation completion
					pyramidCreator.Finished += (object sender, BackgroundProcessFinishedEventArgs e) =>
					{
						pyramidLocation = pyramidCreator.PyramidLocation;
						localException = e.Exception;

						// Collect any temporary images not needed after generating pyramid.
						GC.Collect();

						finish.Set();
					};

					// The progress is implemented in the pyramidCreator.ProgressChanged notification
					// OnProgressMessageChanged is only the fisrt progress.
					OnProgressMessageChanged("Building image pyramid for " + description.ImageName + "...");
					pyramidCreator.Run();

					// wait until the pyramid creation has finished
					finish.WaitOne();

					// The error is checked before Cancelled, so a failed run is reported as an
					// import error even when a cancel was also requested.
					if (localException != null)
					{
						throw new PyramidCreatorException(localException);
					}
					if (pyramidCreator.Cancelled)
					{
						throw new OperationCanceledException();
					}
				}

				// multi-plane layers have origin and step information
				if (description.ZCount > 1)
				{
					imagePyramidLayer.FirstPlaneDistance = Length.FromMeters(description.ZOrigin.Value).ToRendarioType();
					imagePyramidLayer.PlaneSpacing = Length.FromMeters(description.ZStep.Value).ToRendarioType();

					// Find z-position of each plane in the layer
					for (int z = 0; z < description.ZCount; z++)
					{
						double planeDistance = description.ZOrigin.Value + z * description.ZStep.Value;
						imagePyramidLayer.SetPlaneInfo(z, null, description.StagePosition, Length.FromMeters(planeDistance));
					}
				}

				// add it into the document tree
				OnProgressChanged(97);
				targetGroup.Layers.Add(imagePyramidLayer);
				OnProgressChanged(98);

				// Channel definitions are matched to description channels by position. The layer
				// is expected to have no more channels than the XLIF lists.
				for (int i = 0; i < imagePyramidLayer.ChannelDefinitions.Count; i++)
				{
					// set channel LUTs
					IChannelDefinition channelDefinition = imagePyramidLayer.ChannelDefinitions[i];
					channelDefinition.LookupTableName = lookUpTableService.CreateLeicaLUTName(description.Channels[i].LUTName, description.Channels[i].Resolution);

					// make new LUT layer visible
					channelDefinition.IsAdditive = true;
					channelDefinition.IsVisible = true;

					// send a channel change event to the core imaging service
					channelDefinition.ApplyChanges();
				}
				OnProgressChanged(100);
			}
			catch (Exception ex)
			{
				// if import fails, we remove any pyramid information from disk
				if (pyramidLocation != null)
				{
					if (Directory.Exists(pyramidLocation))
						Directory.Delete(pyramidLocation, true);
				}

				// throw an exception of the expected type, so we can display an error message
				if (ex is OperationCanceledException)
				{
					Log.Info("XLIF image import canceled");
					throw;
				}
				else
				{
					Log.Error("Error importing XLIF file", ex);
					throw new ImageImportException("Error importing XLIF file", ex);
				}
			}

			return imagePyramidLayer.Guid;
		}

        /// <summary>
        /// Gets the pixel format from the given image file.
        /// </summary>
        /// <param name="imageFile">Path of the file to be loaded </param>
        /// <param name="channelDesc">The Channel Description from the XlifDescription defining the used LUT</param>
        /// <returns>Returns the pixel format of the image. Indexed-8 images, and color images of a channel with a LUT, are converted to grayscale format.</returns>
        private PixelFormat GetPixelFormat(string imageFile, ChannelDescription channelDesc)
        {
			BitmapImage image = new BitmapImage();
			image.BeginInit();
			image.UriSource = new Uri(imageFile);
			// OnLoad with IgnoreImageCache reads the file fully now and always rereads it from
			// disk, rather than taking a cached copy of the same path.
			image.CacheOption = BitmapCacheOption.OnLoad;
			image.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreImageCache;
			image.EndInit();

			PixelFormat retVal = image.Format;
			// Indexed-8 is reported as Gray8. When the channel has a LUT, 8-bit-per-component
			// colour formats become Gray8 and 16-bit ones become Gray16, so the LUT is applied to
			// a single intensity channel.
			if (retVal == PixelFormats.Indexed8)
				retVal = PixelFormats.Gray8;
			else if (!string.IsNullOrEmpty(channelDesc.LUTName))
			{
				if (retVal == PixelFormats.Bgr24 || retVal == PixelFormats.Bgr32 || retVal == PixelFormats.Bgra32
					|| retVal == PixelFormats.Pbgra32 || retVal == PixelFormats.Rgb24)
					retVal = PixelFormats.Gray8;
				else if (retVal == PixelFormats.Rgb48 || retVal == PixelFormats.Rgba64 || retVal == PixelFormats.Prgba64)
					retVal = PixelFormats.Gray16;
			}
			
			return retVal;
		}

        private Matrix CreateTransform(bool flipX, bool flipY, bool swapXY)
        {
            Matrix transform = Matrix.Identity;

			// A swap is a -90° rotation followed by a vertical mirror, which amounts to a
			// transpose of the axes. The flips are then applied on top, after the swap.
			if (swapXY)
			{
				transform.Rotate(-90);
				transform.Scale(1, -1);
			}

			if (flipX)
				transform.Scale(1, -1);
			if (flipY)
				transform.Scale(-1, 1);

			return transform;
		}


		private void FindLayerBounds(LeicaImageMatrix imageMatrix, 
			out Length totalWidth, out Length totalHeight, 
			out Length centerX, out Length centerY)
		{
			// calculate bounding box
			LeicaMatrixImage firstImage = imageMatrix.Images[0];
			Length minX = firstImage.StagePosition.X.Value;
			Length maxX = minX;
			Length minY = firstImage.StagePosition.Y.Value;
			Length maxY = minY;
			foreach (var image in imageMatrix.Images)
			{
				var pos = image.StagePosition;
				if (pos.X.Value < minX)
					minX = pos.X.Value;
				if (pos.X.Value > maxX)
					maxX = pos.X.Value;
				if (pos.Y.Value < minY)
					minY = pos.Y.Value;
				if (pos.Y.Value > maxY)
					maxY = pos.Y.Value;
			}

			// adjust for field size
			var halfWidth = firstImage.Width / 2.0;
			var halfHeight = firstImage.Height / 2.0;
			Length imageLeft = minX - halfWidth;
			Length imageRight = maxX + halfWidth;
			Length imageTop = maxY + halfHeight;
			Length imageBottom = minY - halfHeight;

			totalWidth = imageRight - imageLeft;
			totalHeight = imageTop - imageBottom;
			// The bounds cover tile centres plus half a field on each side. Example: centres at 0
			// and 2 mm with a 1 mm field give a width of 3 mm and a centre at 1 mm.
			centerX = imageLeft + (imageRight - imageLeft) / 2;
			centerY = imageBottom + (imageTop - imageBottom) / 2;
		}

        private void OnProgressChanged(double progressPercentage)
        {
			progressTracker?.UpdateProgress(progressPercentage);
		}


		private void OnProgressMessageChanged(string message)
		{
			progressTracker?.UpdateMessage(message);
		}


		private void CheckCancel()
        {
            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException();
		}
	}
}
