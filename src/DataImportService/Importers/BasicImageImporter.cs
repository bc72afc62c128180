/*
 * Imports image files as image layers into a target layer group. Import runs on the caller's
 * thread. ImportImages walks each existing file. Files ending in .raw go through a large-image
 * pyramid path that also computes a histogram, and all others go through an ImageFileHelper that
 * splits them into series and builds one pyramid per layer. Each path blocks on a ManualResetEvent
 * until the creator's Finished event fires, appends successful layers to the shared NewLayers
 * list, and rethrows any captured error with its original stack. ProcessLayers then runs through
 * the dispatcher service to add the layers to the group, select the first one and, under the right
 * conditions, start layer alignment.
 */
using System.IO;
using System.Threading;
using System.Windows;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Maps.Plugins.Interfaces.Services.DataImportService;
using System.Collections.Generic;
using System;
using Maps.Plugins.Interfaces;
using System.Linq;
using Maps.Plugins.Services.DataImportService.Helpers;
using Maps.Licensing.Interfaces;
using System.Windows.Media;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services;
using Maps.Common;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Common.Various;
using Length = Rendario.Common.Quantities.Length;
using LinearUnit = Rendario.Types.LinearUnit;
using System.Runtime.ExceptionServices;
using Maps.Common.ImageAnalysis;
using ILayer = Rendario.Applications.Perseus.Project.ILayer;

namespace Maps.Plugins.Services.DataImportService.Importers
{
	public class BasicImageImporter : BaseImporter, IDataImporter
	{
		/// <summary>
		/// Recreated at the start of every ImportImages call and filled from the pyramid creators'
		/// Finished handlers. ProcessLayers and the return value of Import read it afterwards.
		/// </summary>
		List<ImageLayerBase> NewLayers;
		/// <summary>
		/// Maps a full file path to a disambiguated name. It holds only files whose base names
		/// collide with another file in the same import.
		/// </summary>
		Dictionary<string, string> PreferedLayerNames;
		/// <summary>
		/// This field and the token below are overwritten by every Import call, so an instance
		/// carries the state of one import at a time.
		/// </summary>
		private IProgressTracker progressTracker;
		private CancellationToken cancellationToken;
		/// <summary>
		/// This and the following service properties resolve the service again through MapsServices
		/// on every access.
		/// </summary>
		private IImagePyramidManager imagePyramidManager { get { return MapsServices.GetService<IImagePyramidManager>(); } }
		private ISelectionServiceHandler selectionServiceHandler { get { return MapsServices.GetService<ISelectionServiceHandler>(); } }
		private Rendario.Applications.Perseus.Interfaces.IHistogramService histogramService { get { return MapsServices.GetService<Rendario.Applications.Perseus.Interfaces.IHistogramService>(); } }
		private Maps.Plugins.Interfaces.Services.DialogService.IDialogService dialogService { get { return MapsServices.GetService<Maps.Plugins.Interfaces.Services.DialogService.IDialogService>(); } }
		private Maps.Plugins.Interfaces.Services.IWorkflowService workflowService { get { return MapsServices.GetService<Maps.Plugins.Interfaces.Services.IWorkflowService>(); } }
		private Maps.Plugins.Interfaces.Services.IViewerService viewerService { get { return MapsServices.GetService<Maps.Plugins.Interfaces.Services.IViewerService>(); } }
		/// <summary>
		/// Yields the first connected microscope manager, or null when none is connected.
		/// </summary>
		private IMicroscopeManager microscopeManager { get { return MapsServices.GetServices<IMicroscopeManager>().FirstOrDefault(mm => mm.IsConnected); } }
		private Maps.Plugins.Interfaces.Services.IDispatcherService dispatcherService { get { return MapsServices.GetService<Maps.Plugins.Interfaces.Services.IDispatcherService>(); } }


		public EventAggregatorTypes.ImporterType ImporterType { get { return EventAggregatorTypes.ImporterType.BasicImage; } }

		public bool CanImport(List<string> files)
		{
			// Accepts any list, including an empty one.
			return true;
		}

		public IList<Guid> Import(List<string> files, Interfaces.ILayerGroup targetGroup, IProgressTracker progressTracker, CancellationToken cancellationToken)
		{
			InitializeTargetGroup(targetGroup);

			StartImportLogEntry(files, "Basic Importer");

			this.progressTracker = progressTracker;
			this.cancellationToken = cancellationToken;
			// Reads files and builds pyramids on the calling thread. Only the layer bookkeeping
			// below is marshalled.
			ImportImages(files);
			// Stops a cancellation that arrived during the last file from adding anything to the
			// group.
			CheckCancel();
			// ProcessLayers changes the layer group, the selection and the viewer, so it is run
			// through the dispatcher service.
			dispatcherService.Invoke(new Action(() =>
			{
				ProcessLayers(files);
			}));
			Log.Info("Import completed");
			// Null only if NewLayers was never assigned. After ImportImages it is at least an
			// empty list.
			return NewLayers?.Select(x => x.Guid).ToList();
		}

		/// <summary>
		/// The text before the bar is the display description. The patterns after it also accept
		/// *.TIF and *.JPEG.
		/// </summary>
		public List<string> SupportedFileFilters { get { return new List<string>() { "Image Files (*.BMP;*.JPG;*.GIF;*.PNG;*.TIFF;*.RAW;*.MRC;*.CZI;*.LIF;*.IPL;*.LSM;*.DM3;*.PIC;*.SEQ;*.TIM;*.ZPO;*.LEI;*.IPW;*.ICS;*.IDS;*.MOV) | *.BMP;*.JPG;*.GIF;*.PNG;*.TIFF;*.TIF;*.JPEG;*.RAW;*.MRC;*.CZI;*.LIF;*.IPL;*.LSM;*.DM3;*.PIC;*.SEQ;*.TIM;*.ZPO;*.LEI;*.IPW;*.ICS;*.IDS;*.MOV" }; } }

		private void CheckCancel()
		{
			if (cancellationToken.IsCancellationRequested)
				throw new OperationCanceledException();
		}

		private void OnProgressMessageChanged(string message)
		{
			if (this.progressTracker != null)
				this.progressTracker.UpdateMessage(message);
		}

		/// <summary>
		/// Missing files are skipped silently. Any exception from ProcessImage, including a
		/// cancellation raised inside it, is wrapped in an ImageImportException that carries the
		/// file path. Only the check at the top of the loop escapes unwrapped.
		/// </summary>
		private void ImportImages(List<string> files)
		{
			NewLayers = new List<ImageLayerBase>();

			//Some images may have the same filenames. Resolve here and pass the dictionary along.
			PreferedLayerNames = ResolveDuplicateFileNames(files);

			foreach (string file in files)
			{
				CheckCancel();
				if (File.Exists(file))
				{
					try
					{
						var filename = System.IO.Path.GetFileName(file);
						OnProgressMessageChanged("Importing " + filename);
						ProcessImage(file);
					}
					catch (Exception e)
					{
						throw new ImageImportException(e.Message, file, e);
					}
				}
			}
		}

		private void ProcessLayers(List<string> files)
		{
			OnProgressMessageChanged("Finishing up. Please wait..");
			List<ImageLayerBase> alignedImages = new List<ImageLayerBase>();
			List<ILayer> layersForAutoalign = new List<ILayer>();
			bool selectFirst = true;
			// Layers are handled in NewLayers order. Each is added to the group, and only the
			// first is selected.
			foreach (ImageLayerBase image in NewLayers)
			{
				if (image.IsAligned)
					alignedImages.Add(image);
				else
				{
					layersForAutoalign.Add(image);
					// Unaligned layers take the microscope's current stage rotation R, or the
					// default value when R is null. Their X, Y, Z and AT are kept.
					if ((this.microscopeManager != null) && this.microscopeManager.IsConnected)
					{
						Rendario.Common.Quantities.Angle stageAngle = this.microscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity();
						image.StagePosition = new Rendario.Applications.SAL.Position(image.StagePosition.X, image.StagePosition.Y, image.StagePosition.Z, stageAngle, image.StagePosition.AT);
					}
				}

				targetGroup.Layers.Add(image);
				if (selectFirst)
				{
					selectionServiceHandler.Select(image, false);
					selectFirst = false;
				}
			}

			CheckCancel();
			// Auto-alignment runs only when the pattern-detection license is active, exactly one
			// input file was given, and at least one imported layer is unaligned.
			if (licenseService.GetLicense(Licensing.Interfaces.LicenseOptionName.PatternDetection).IsActivated && files.Count == 1 && layersForAutoalign.Count > 0)
			{
				List<PointMapping> pattern = null;
				// Builds a bounding box over all unaligned layers. Each layer counts as a square
				// of side HFW centred on its stage position, and HFW is used for the vertical
				// extent too. Example: x=1 mm, y=2 mm and HFW=0.2 mm give x 0.9–1.1 mm and y
				// 1.9–2.1 mm.
				double xMin = double.MaxValue, xMax = double.MinValue, yMin = double.MaxValue, yMax = double.MinValue;
				foreach (ILayer layerForAutoalign in layersForAutoalign)
				{
					var imageLayer = layerForAutoalign as ImageLayerBase;
					if (imageLayer != null)
					{
						double x = imageLayer.StagePosition.X.ToBaseType().Meters;
						double y = imageLayer.StagePosition.Y.ToBaseType().Meters;
						double hfw = imageLayer.HorizontalFieldWidth.ToBaseType().Meters;

						if (x - hfw / 2 < xMin)
							xMin = x - hfw / 2;
						if (x + hfw / 2 > xMax)
							xMax = x + hfw / 2;
						if (y - hfw  / 2 < yMin)
							yMin = y - hfw / 2;
						if (y + hfw / 2 > yMax)
							yMax = y + hfw / 2;
					}
				}

				// If no layer contributed, the min values stay at MaxValue. A single layer with
				// zero HFW gives a flat box. In both cases pattern stays null.
				if (xMin < xMax && yMin < yMax)
				{
					// Three points are used: the box centre, the middle of the right edge and the
					// middle of the top (yMax) edge. Each point is mapped to itself. With the box
					// above they are (1, 2), (1.1, 2) and (1, 2.1) mm.
					pattern = new List<PointMapping>(3);
					pattern.Add(new PointMapping(new Point((xMin + xMax) / 2.0, (yMin + yMax) / 2.0), new Point((xMin + xMax) / 2.0, (yMin + yMax) / 2.0)));
					pattern.Add(new PointMapping(new Point(xMax, (yMin + yMax) / 2.0), new Point(xMax, (yMin + yMax) / 2.0)));
					pattern.Add(new PointMapping(new Point((xMin + xMax) / 2.0, yMax), new Point((xMin + xMax) / 2.0, yMax)));
				}

				// Both branches pass the same arguments. They differ only in how the list of layer
				// GUIDs is assembled.
				if (layersForAutoalign.Count == 1)
				{
					if (pattern != null)
					{
						var pointMapping = new List<KeyValuePair<Point, Point>>();
						foreach (var p in pattern)
							pointMapping.Add(p.ToKeyValuePair());

						workflowService.StartLayerAlignment(new List<Guid> { layersForAutoalign[0].Guid }, pointMapping, 2, Guid.Empty, fromMontaging: false);
					}
					else
					{
						workflowService.StartLayerAlignment(new List<Guid> { layersForAutoalign[0].Guid }, null, 2, Guid.Empty, fromMontaging: false);
					}
				}
				else
				{
					var layers = new List<Guid>();
					foreach (ILayer layer in layersForAutoalign)
						layers.Add(layer.Guid);

					if (pattern != null)
					{
						var pointMapping = new List<KeyValuePair<Point, Point>>();
						foreach (var p in pattern)
							pointMapping.Add(p.ToKeyValuePair());

						workflowService.StartLayerAlignment(layers, pointMapping, 2, Guid.Empty, fromMontaging: false);
					}
					else
					{
						workflowService.StartLayerAlignment(layers, null, 2, Guid.Empty, fromMontaging: false);
					}
				}
			}

			// Recentres the view only when at least one imported image already arrived aligned.
			if (alignedImages.Count > 0)
			{
				viewerService.CenterOnAllData(false);
			}
		}

		private void ProcessImage(string filename)
		{
			// The extension is lowercased, so .RAW also matches. Every other format, not only
			// TIFF, goes through ProcessImageTiff.
			if (Path.GetExtension(filename).ToLower().Equals(".raw"))
			{
				ProcessImageRaw(filename);
			}
			else
			{
				ProcessImageTiff(filename);
			}
		}

		private void ProcessImageRaw(string filename)
		{
			var finish = new ManualResetEvent(false);

			// The single channel of a raw image keeps zero-valued pixels opaque.
			var newLayer = new LargeImageLayer(filename) { Source = LargeImageLayer.ImageSource.Staging };
			newLayer.ChannelDefinitions[0].ZeroIsTransparent = false;
			newLayer.ChannelDefinitions[0].SourceZeroIsTransparent = false;

			AssignUniqueNameToLayer(newLayer);

			IImagePyramidCreator creator = imagePyramidManager.CreatePyramidFromLargeImage(newLayer);

			Exception createException = null;

			// Cancellation is noticed only when the creator reports progress. At that point it is
			// turned into creator.Cancel().
			creator.ProgressChanged += (sender, args) =>
			{
				this.progressTracker?.UpdateProgress(args.ProgressPercentage);

				if (this.cancellationToken.IsCancellationRequested)
					creator.Cancel();
			};

			creator.Finished += (sender, e) =>
			{
				// A cancelled run is reported as OperationCanceledException even if the creator
				// also set an exception.
				createException = creator.Cancelled ? new OperationCanceledException() : e.Exception;
				if (createException == null)
				{
					try
					{
						using (var histogramCalculator = new LargeImageHistogramCalculator())
						{
							// Images with a bit depth of 16 or more get a 16-bit histogram, and
							// all others an 8-bit one. The histogram is registered under channel
							// 0's GUID before it is filled.
							var histogram = newLayer.LargeImage.BitDepth >= 16 ? Histogram.Create16Bit(65535) : Histogram.Create8Bit(255);
							this.histogramService.RegisterHistogram(newLayer.ChannelDefinitions[0].Guid, histogram);
							histogramCalculator.Initialize(newLayer.LargeImage, histogram);

							var histogramCalculatorFinished = new ManualResetEvent(false);
							histogramCalculator.Finished += (c, d) =>
							{
								createException = histogramCalculator.Cancelled ? new OperationCanceledException() : histogramCalculator.Exception;
								histogramCalculatorFinished.Set();
							};
							histogramCalculator.Run();
							// Blocks inside the Finished handler, so finish is not set until the
							// histogram is done. A histogram failure or cancellation replaces
							// createException.
							histogramCalculatorFinished.WaitOne();
						}
					}
					catch (Exception ex)
					{
						createException = ex;
					}
				}

				// Image content is unloaded on both success and failure.
				newLayer.UnloadImageContent();

				if (createException == null)
					NewLayers.Add(newLayer);
				else
					DeletePyramid(creator.PyramidLocation);
				GC.Collect();
				finish.Set();
			};

			creator.Run();

			finish.WaitOne();

			// Rethrows on the calling thread with the exception's original stack trace preserved.
			if (createException != null)
				ExceptionDispatchInfo.Capture(createException).Throw();
		}

		private void ProcessImageTiff(string filename)
		{
			using (var imageFileHelper = new ImageFileHelper())
			{
				try
				{
					// Bio-Formats is tried first, then plain reading. If both fail, the error from
					// the Bio-Formats attempt is the one rethrown.
					OpenFile(imageFileHelper, filename, bioFormatsUsed: true);
				}
				catch (Exception e)
				{
					try
					{
						Log.Info("retrying import without bioformats...");
						OpenFile(imageFileHelper, filename, bioFormatsUsed: false);
					}
					catch
					{
						ExceptionDispatchInfo.Capture(e).Throw();
					}
				}
				CheckCancel();
				List<int> seriesToKeep = new List<int>();
				// Every series in the file is kept.
				for (int i = 0; i < imageFileHelper.SeriesNames.Count; i++)
					seriesToKeep.Add(i);

				// A file with no series adds no layer and raises no error.
				if (seriesToKeep.Count == 0)
					return;

				// With grouping off, BuildLayerList puts every series under the Empty key, so the
				// loop below sees only that one key.
				Dictionary<ImportImageHomogeneityDetails, ImportImageLayerDetails> layerList = BuildLayerList(imageFileHelper, seriesToKeep, false);

				foreach (ImportImageHomogeneityDetails details in layerList.Keys)
				{
					CheckCancel();
					if (double.IsNaN(details.pixelSize))
					{
						// This branch reads the Empty entry instead of the current key's entry and
						// imports each of its series as a separate layer.
						foreach (int seriesId in layerList[ImportImageHomogeneityDetails.Empty].seriesIds)
							ImportSingleImage(filename, imageFileHelper, seriesId);
					}
					else if (layerList[details].seriesIds.Count == 1)
					{
						ImportSingleImage(filename, imageFileHelper, layerList[details].seriesIds[0]);
					}
					else
					{
						// Several series with equal homogeneity details are merged into a single
						// layer.
						ImportMultipleImages(filename, imageFileHelper, layerList[details]);
					}
				}
			}
		}

		private void OpenFile(ImageFileHelper imageFileHelper, string file, bool bioFormatsUsed)
		{
			try
			{
				imageFileHelper.OpenImageFile(file, bioFormatsUsed);
			}
			catch (Exception e)
			{
				Log.Error("Exception thrown when trying to open file " + file, e);
				// The failure is logged, then rethrown as a generic exception naming the file,
				// with the original as inner exception.
				throw new Exception("Could not read information from image file '" + file + "'.", innerException: e);
			}				
		}

		/// <summary>
		/// Groups series by a key of pixel size (width in metres divided by pixel width), channel,
		/// Z-plane and time-frame counts, and pixel format. Series whose keys compare equal share
		/// an entry, which accumulates their series IDs and the union of their extents. Series
		/// lacking width, height or an X/Y origin, and all series when grouping is off, go under
		/// the Empty key.
		/// </summary>
		private Dictionary<ImportImageHomogeneityDetails, ImportImageLayerDetails> BuildLayerList(ImageFileHelper imageFileHelper, List<int> seriesIds, bool groupByPixelSize = true)
		{
			Dictionary<ImportImageHomogeneityDetails, ImportImageLayerDetails> result = new Dictionary<ImportImageHomogeneityDetails, ImportImageLayerDetails>();
			foreach (int seriesId in seriesIds)
			{
				imageFileHelper.CurrentSeries = seriesId;

				if (groupByPixelSize && imageFileHelper.Width.HasValue && imageFileHelper.Height.HasValue && imageFileHelper.Origin.HasValue && imageFileHelper.Origin.Value.X.HasValue && imageFileHelper.Origin.Value.Y.HasValue)
				{
					ImportImageHomogeneityDetails currentDetails = new ImportImageHomogeneityDetails(imageFileHelper.Width.Value.Meters / imageFileHelper.PixelWidth, imageFileHelper.NumChannels, imageFileHelper.NumZPlanes, imageFileHelper.NumTimeFrames, imageFileHelper.PixelFormat);

					ImportImageLayerDetails currentInfo;
					if (!result.Keys.Contains(currentDetails))
					{
						// The box starts as the origin point of the first series and is widened
						// below.
						currentInfo = new ImportImageLayerDetails { xMax = imageFileHelper.Origin.Value.X.Value, xMin = imageFileHelper.Origin.Value.X.Value, yMin = imageFileHelper.Origin.Value.Y.Value, yMax = imageFileHelper.Origin.Value.Y.Value };
						result.Add(currentDetails, currentInfo);
					}
					currentInfo = result[currentDetails];

					currentInfo.seriesIds.Add(seriesId);
					// Extent is origin ± half size. Example: two series 100 µm wide with origins
					// x=0 and x=100 µm give xMin=-50 µm and xMax=150 µm.
					Rendario.Applications.Perseus.Base.Types.Length currXMin = imageFileHelper.Origin.Value.X.Value - imageFileHelper.Width.Value / 2;
					Rendario.Applications.Perseus.Base.Types.Length currXMax = imageFileHelper.Origin.Value.X.Value + imageFileHelper.Width.Value / 2;
					if (currXMin < currentInfo.xMin)
						currentInfo.xMin = currXMin;
					if (currXMax > currentInfo.xMax)
						currentInfo.xMax = currXMax;

					Rendario.Applications.Perseus.Base.Types.Length currYMin = imageFileHelper.Origin.Value.Y.Value - imageFileHelper.Height.Value / 2;
					Rendario.Applications.Perseus.Base.Types.Length currYMax = imageFileHelper.Origin.Value.Y.Value + imageFileHelper.Height.Value / 2;
					if (currYMax > currentInfo.yMax)
						currentInfo.yMax = currYMax;
					if (currYMin < currentInfo.yMin)
						currentInfo.yMin = currYMin;
				}
				else
				{
					if (!result.Keys.Contains(ImportImageHomogeneityDetails.Empty))
						result.Add(ImportImageHomogeneityDetails.Empty, new ImportImageLayerDetails());
					result[ImportImageHomogeneityDetails.Empty].seriesIds.Add(seriesId);
					continue;
				}
			}

			return result;
		}

		/// <summary>
		/// Builds one pyramid layer from several series. The name and plane/time settings come from
		/// the first series. The stage position is the centre of the accumulated box, and the field
		/// widths are its size.
		/// </summary>
		private void ImportMultipleImages(string filename, Common.Utils.ImageFileHelper imageFileHelper, ImportImageLayerDetails layerDetails)
		{
			imageFileHelper.CurrentSeries = layerDetails.seriesIds[0];
			string layerName = AssignLayerName(filename, PreferedLayerNames, imageFileHelper, layerDetails.seriesIds[0]);

			ImagePyramidLayer newLayer = new ImagePyramidLayer(layerName, false, filename);
			AssignUniqueNameToLayer(newLayer);
			newLayer.StagePosition = new Rendario.Applications.SAL.Position { X = (layerDetails.xMin + layerDetails.xMax).ToQuantity() / 2, Y = (layerDetails.yMin + layerDetails.yMax).ToQuantity() / 2 };
			newLayer.HorizontalFieldWidth = (layerDetails.xMax - layerDetails.xMin).ToRendarioType();
			newLayer.VerticalFieldWidth = (layerDetails.yMax - layerDetails.yMin).ToRendarioType();
			newLayer.NumPlanes = imageFileHelper.NumZPlanes;
			newLayer.NumTimeFrames = imageFileHelper.NumTimeFrames;
			newLayer.CurrentPlane = imageFileHelper.CurrentZPlane;

			IImagePyramidCreator creator = imagePyramidManager.CreatePyramidFromImage(imageFileHelper, newLayer, imageFileHelper.Transform, null, layerDetails.seriesIds);

			Exception createException = null;
			ManualResetEvent finish = new ManualResetEvent(false);

			// Progress is not forwarded on this path. The handler only turns token cancellation
			// into creator.Cancel().
			creator.ProgressChanged += (sender, args) =>
			{
				if (cancellationToken.IsCancellationRequested)
					creator.Cancel();
			};

			creator.Finished += (sender, e) =>
			{
				createException = creator.Cancelled ? new OperationCanceledException() : e.Exception;
				if (createException == null)
					NewLayers.Add(newLayer);
				else
					DeletePyramid(creator.PyramidLocation);
				GC.Collect();
				finish.Set();
			};

			creator.Run();

			finish.WaitOne();

			if (createException != null)
				ExceptionDispatchInfo.Capture(createException).Throw();
		}
		/// <summary>
		/// Imports one series as its own pyramid layer and waits for the creator to finish before
		/// returning.
		/// </summary>
		private void ImportSingleImage(string filename, ImageFileHelper imageFileHelper, int seriesId)
		{
			imageFileHelper.CurrentSeries = seriesId;
			string layerName = AssignLayerName(filename, PreferedLayerNames, imageFileHelper, seriesId);

			ImagePyramidLayer newLayer = new ImagePyramidLayer(layerName, false, filename);
			AssignUniqueNameToLayer(newLayer);

			// An absent width or height defaults to 10 µm.
			Length hfw = imageFileHelper.Width.HasValue ? imageFileHelper.Width.Value.ToRendarioType() : new Rendario.Applications.Perseus.Base.Types.Length(10, Rendario.Applications.Perseus.Base.Types.Length.LengthUnit.Micrometers).ToRendarioType();
			Length vfw = imageFileHelper.Height.HasValue ? imageFileHelper.Height.Value.ToRendarioType() : new Rendario.Applications.Perseus.Base.Types.Length(10, Rendario.Applications.Perseus.Base.Types.Length.LengthUnit.Micrometers).ToRendarioType();

			// A present value below 10 nm (1e-8 m) counts as missing.
			bool hfwMissing = hfw.GetValue(LinearUnit.Meters) < 0.000000010d;
			bool vfwMissing = vfw.GetValue(LinearUnit.Meters) < 0.000000010d;

			// With both sides missing, the shorter pixel side gets 10 nm and the other is scaled
			// by the pixel ratio. Example: 2000×1000 px gives vfw=10 nm and hfw=20 nm.
			if (hfwMissing && vfwMissing)
			{
				if (imageFileHelper.PixelWidth < imageFileHelper.PixelHeight)
				{
					hfw = new Rendario.Applications.Perseus.Base.Types.Length(10, Rendario.Applications.Perseus.Base.Types.Length.LengthUnit.Nanometers).ToRendarioType();
					vfw = hfw * imageFileHelper.PixelHeight / imageFileHelper.PixelWidth;
				}
				else
				{
					vfw = new Rendario.Applications.Perseus.Base.Types.Length(10, Rendario.Applications.Perseus.Base.Types.Length.LengthUnit.Nanometers).ToRendarioType();
					hfw = vfw * imageFileHelper.PixelWidth / imageFileHelper.PixelHeight;
				}
			}
			else
			{
				// With one side missing, it is derived from the other using the pixel aspect
				// ratio. Example: vfw=20 µm at 1000×500 px gives hfw=40 µm.
				if (hfwMissing)
				{
					hfw = vfw * imageFileHelper.PixelWidth / imageFileHelper.PixelHeight;
				}
				else if (vfwMissing)
				{
					vfw = hfw * imageFileHelper.PixelHeight / imageFileHelper.PixelWidth;
				}
			}

			Length hfwUsed = hfw;
			Length vfwUsed = vfw;

			if (hfw > ImportHelper.MaxImportHfw || vfw > ImportHelper.MaxImportVfw)
			{
				// The message shows the larger of the two field widths. Choosing Cancel aborts the
				// import with OperationCanceledException.
				if (dialogService.ShowMessage("Image import", "The image you are trying to import is too large to be used correctly in Maps: " + (hfw > vfw ? hfw.ToString("F2") : vfw.ToString("F2")) + Environment.NewLine + $"If you continue the import, the image size will be reduced to {(hfw > vfw ? ImportHelper.MaxImportHfw : ImportHelper.MaxImportVfw)} before the alignment. " + "Do you want to continue?", MessageDialog.ButtonPreset.OkCancel, MessageDialog.DialogIcon.Warning) == MessageDialog.Result.Cancel)
				{
					throw new OperationCanceledException();
				}

				// The larger side is capped at its maximum and the other is scaled by the same
				// factor, so the aspect ratio is kept.
				if (hfw > vfw)
				{
					hfwUsed = ImportHelper.MaxImportHfw;
					vfwUsed = new Length(vfw.GetValue(LinearUnit.Meters) * ImportHelper.MaxImportHfw.GetValue(LinearUnit.Meters) / hfw.GetValue(LinearUnit.Meters), LinearUnit.Meters);
				}
				else
				{
					hfwUsed = new Length(hfw.GetValue(LinearUnit.Meters) * ImportHelper.MaxImportVfw.GetValue(LinearUnit.Meters) / vfw.GetValue(LinearUnit.Meters), LinearUnit.Meters);
					vfwUsed = ImportHelper.MaxImportVfw;
				}
			}


			if (!newLayer.IsAligned)
			{
				// Geometry is applied only to unaligned layers. Without an origin the layer is
				// placed at X=0, Y=0.
				newLayer.StagePosition = imageFileHelper.Origin.HasValue ? Maps.Common.Extensions.BaseTypesConversions.ToSal(imageFileHelper.Origin.Value) : new Rendario.Applications.SAL.Position { X = new Rendario.Common.Quantities.Length(0d), Y = new Rendario.Common.Quantities.Length(0d) };
				newLayer.HorizontalFieldWidth = hfwUsed;
				newLayer.VerticalFieldWidth = vfwUsed;
				newLayer.LayerRotation = (imageFileHelper.Rotation.HasValue ? imageFileHelper.Rotation.Value : Rendario.Applications.Perseus.Base.Types.Angle.Empty).ToRendarioType();
			}

			newLayer.NumPlanes = imageFileHelper.NumZPlanes;
			newLayer.NumTimeFrames = imageFileHelper.NumTimeFrames;
			newLayer.CurrentPlane = imageFileHelper.CurrentZPlane;
			newLayer.PlaneSpacing = imageFileHelper.ZPlaneSpacing.HasValue ? imageFileHelper.ZPlaneSpacing.GetValueOrDefault().ToRendarioType() : (Length?)null;
			// Defaults to the stage Z. It may be overridden below by plane 0's focus or Z.
			newLayer.FirstPlaneDistance = (Length)newLayer.StagePosition.Z;

			if (imageFileHelper.ImagePlanePositions != null)
			{
				// Reads index [plane, 0, 0] for each plane. A focus value takes priority over the
				// position's Z. Planes with no focus and an empty position get no plane info.
				for (int plane = 0; plane < imageFileHelper.NumZPlanes; plane++)
				{
					Rendario.Applications.Perseus.Base.Types.Position pos = imageFileHelper.ImagePlanePositions[plane, 0, 0];
					Rendario.Applications.Perseus.Base.Types.Length? focus = null;
					if (imageFileHelper.ImagePlaneFocuses != null)
					{
						focus = imageFileHelper.ImagePlaneFocuses[plane, 0, 0];
					}
					if (focus.HasValue)
					{
						newLayer.SetPlaneInfo(plane, null, pos, focus);
						if (plane == 0)
						{
							newLayer.FirstPlaneDistance = focus.Value.ToRendarioType();
						}
					}
					else
					{
						if (!pos.IsEmpty)
						{
							newLayer.SetPlaneInfo(plane, null, pos, pos.Z);
							if (plane == 0)
							{
								if (pos.Z.HasValue)
								{
									newLayer.FirstPlaneDistance = pos.Z.Value.ToRendarioType();
								}
							}
						}
					}
				}
			}

			IImagePyramidCreator creator = imagePyramidManager.CreatePyramidFromImage(imageFileHelper, newLayer, imageFileHelper.Transform, null);

			Exception createException = null;
			ManualResetEvent finish = new ManualResetEvent(false);

			creator.ProgressChanged += (sender, args) =>
			{
				// Only positive percentages are forwarded to the tracker.
				if (args.ProgressPercentage > 0)
					OnProgressChanged(args.ProgressPercentage);
				if (cancellationToken.IsCancellationRequested)
					creator.Cancel();
			};

			creator.Finished += (sender, e) =>
			{
				createException = creator.Cancelled ? new OperationCanceledException() : e.Exception;
				if (createException == null)
					NewLayers.Add(newLayer);
				else
					DeletePyramid(creator.PyramidLocation);
				GC.Collect();
				GC.Collect();
				finish.Set();
			};

			creator.Run();

			finish.WaitOne();

			if (createException != null)
				ExceptionDispatchInfo.Capture(createException).Throw();
		}

		/// <summary>
		/// Deletes the pyramid folder recursively. Any error is logged as a warning and swallowed,
		/// so it cannot replace the import error being reported.
		/// </summary>
		private void DeletePyramid(string pyramidLocation)
		{
			try
			{
				if (Directory.Exists(pyramidLocation))
					Directory.Delete(pyramidLocation, true);
			}
			catch
			{
				Log.Warning("Could not delete image pyramid after image import failure. Path:'" + pyramidLocation + "'");
			}
		}

		private void OnProgressChanged(float progress)
		{
			if (this.progressTracker != null)
				this.progressTracker.UpdateProgress(progress);
		}

		/// <summary>
		/// Groups existing files by name without extension. Each file in a group of two or more
		/// gets the name "name (ext)ext" in its own folder. Example: a\scan.tif and b\scan.png
		/// become a\scan (tif).tif and b\scan (png).png. Files with unique names are left out of
		/// the result.
		/// </summary>
		private Dictionary<string, string> ResolveDuplicateFileNames(List<string> fileNames)
		{
			Dictionary<string, string> results = new Dictionary<string, string>();   //full path to file, prefered layer name

			Dictionary<string, List<string>> nameToPath = new Dictionary<string, List<string>>();  //map of layer names to file path(s)
			foreach (string fileName in fileNames)
			{
				if (File.Exists(fileName))
				{
					var name = Path.GetFileNameWithoutExtension(fileName);
					if (!nameToPath.ContainsKey(name))
						nameToPath[name] = new List<string>();
					nameToPath[name].Add(fileName);
				}
			}

			foreach (KeyValuePair<string, List<string>> nameAndPaths in nameToPath)
			{
				if (nameAndPaths.Value.Count > 1)
				{
					foreach (string file in nameAndPaths.Value)
					{
						string path = Path.GetDirectoryName(file);
						var extension = Path.GetExtension(file);
						string newName = nameAndPaths.Key + " (" + extension.TrimStart('.') + ")" + extension;

						string combined = Path.Combine(path, newName);
						results[file] = combined;
					}
				}
			}

			return results;
		}
	}
}
