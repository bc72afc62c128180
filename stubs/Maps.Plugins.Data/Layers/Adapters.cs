// Stand-in for the plug-in SDK's layer adapters (Maps.Plugins.Data.Layers.Adapters): each forwards to
// the host layer it wraps. Made only by Maps.Plugins.Data.Adapters.
using System;
using System.Linq;
using Maps.Common.Extensions;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;
using HostLayer = Rendario.Applications.Perseus.Project.ILayer;
using ILayer = Maps.Plugins.Interfaces.ILayer;
using ILayerGroup = Maps.Plugins.Interfaces.ILayerGroup;
using IMultiChannelVisibleLayer = Maps.Plugins.Interfaces.IMultiChannelVisibleLayer;
using IVisibleLayer = Maps.Plugins.Interfaces.IVisibleLayer;

namespace Maps.Plugins.Data.Layers.Adapters
{
    public class LayerAdapter : ILayer
    {
        internal LayerAdapter(HostLayer layer)
        {
            Layer = layer;
        }

        public HostLayer Layer { get; }

        public Guid Guid => Layer.Guid;
        public string DisplayName => Layer.DisplayName;
        public bool IsDestroyed => Layer.IsDestroyed;
        public string MetaDataLocation => Layer.MetaDataLocation;
        public bool HiddenInTreeview => Layer.HiddenInTreeview;
        public virtual Guid PluginGuid => Guid.Empty;
    }

    public class VisibleLayerAdapter : LayerAdapter, IVisibleLayer
    {
        internal VisibleLayerAdapter(VisibleLayer layer) : base(layer)
        {
        }

        public bool Visible => ((VisibleLayer)Layer).Visible;

        /// <summary>The host's groups carry no transform of their own.</summary>
        public System.Windows.Media.Matrix AggregatedTransform => System.Windows.Media.Matrix.Identity;

        public Angle LayerRotation => (LayerPlacement.Of(Layer)?.Rotation ?? default(Rendario.Common.Quantities.Angle)).ToPluginType();

        public StagePosition StagePosition => LayerPlacement.Of(Layer)?.Center.ToPluginType() ?? default(StagePosition);

        /// <summary>The layer's area with the viewer's Y axis, which points opposite to the stage's.</summary>
        public FovRectangle GetVisibleBounds()
        {
            if (!(LayerPlacement.Of(Layer) is LayerPlacement placement))
                return null;
            return new FovRectangle
            {
                X = placement.Center.X.ToPluginType(),
                Y = new Length(-placement.Center.Y.Meters),
                Width = placement.Width.ToPluginType(),
                Height = placement.Height.ToPluginType(),
                RotationAngle = placement.Rotation.ToPluginType(),
                Angle = placement.Center.R?.ToPluginType() ?? default(Angle)
            };
        }

        /// <summary>Moves the centre of an image or annotation layer by the transform and turns the layer by its angle.</summary>
        public void ApplyTransform(System.Windows.Media.Matrix transform, string description)
        {
            var turn = transform.GetAngle();
            switch (Layer)
            {
                case ImagePyramidLayer image:
                    image.StagePosition = Transformed(image.StagePosition, transform);
                    image.LayerRotation = new Rendario.Common.Quantities.Angle(image.LayerRotation.Radians + turn.Radians);
                    break;
                case ImageLayerBase image:
                    image.StagePosition = Transformed(image.StagePosition, transform);
                    break;
                case AnnotationLayer annotation:
                    annotation.StagePosition = Transformed(annotation.StagePosition, transform);
                    annotation.LayerRotation = new Rendario.Common.Quantities.Angle(annotation.LayerRotation.Radians + turn.Radians);
                    break;
            }
        }

        private static Rendario.Applications.SAL.Position Transformed(Rendario.Applications.SAL.Position position, System.Windows.Media.Matrix transform)
        {
            var point = transform.Transform(new System.Windows.Point(position.X.Meters, position.Y.Meters));
            position.X = new Rendario.Common.Quantities.Length(point.X);
            position.Y = new Rendario.Common.Quantities.Length(point.Y);
            return position;
        }

        /// <summary>The layer's width and height on the stage; none for a layer that lies nowhere.</summary>
        public Length Width => LayerPlacement.Of(Layer)?.Width.ToPluginType() ?? default(Length);
        public Length Height => LayerPlacement.Of(Layer)?.Height.ToPluginType() ?? default(Length);
    }

    public class GroupLayerAdapter : VisibleLayerAdapter, ILayerGroup
    {
        internal GroupLayerAdapter(LayerGroup layer) : base(layer)
        {
        }

        public System.Collections.Generic.IEnumerable<ILayer> Layers => ((LayerGroup)Layer).Layers.Select(Data.Adapters.CreateAdapter);
    }

    public class AnnotationLayerAdapter : VisibleLayerAdapter, IAnnotationLayer
    {
        internal AnnotationLayerAdapter(AnnotationLayer layer) : base(layer)
        {
        }

        private AnnotationLayer AnnotationLayer => (AnnotationLayer)Layer;

        public new bool Visible
        {
            get => AnnotationLayer.Visible;
            set => AnnotationLayer.Visible = value;
        }

        public bool IsEllipse
        {
            get => AnnotationLayer.IsEllipse;
            set => AnnotationLayer.IsEllipse = value;
        }

        public System.Drawing.Color Color
        {
            get => AnnotationLayer.Color;
            set => AnnotationLayer.Color = value;
        }

        public string Notes
        {
            get => AnnotationLayer.Notes;
            set => AnnotationLayer.Notes = value;
        }

        public MicroscopeData MicroscopeData => AnnotationLayer.MicroscopeData;
    }

    public class ImageLayerAdapter : VisibleLayerAdapter, IImageLayer
    {
        internal ImageLayerAdapter(ImagePyramidLayer layer) : base(layer)
        {
        }

        public string ProjectFileSystemPath => ((ImagePyramidLayer)Layer).ProjectFileSystemPath;
        public int WidthInPixels => ((ImagePyramidLayer)Layer).WidthInPixels;
        public int HeightInPixels => ((ImagePyramidLayer)Layer).HeightInPixels;
        public int NumPlanes => ((ImagePyramidLayer)Layer).NumPlanes;
        public int NumTimeFrames => ((ImagePyramidLayer)Layer).NumTimeFrames;
    }

    public class TileLayerAdapter : VisibleLayerAdapter, ITileLayer
    {
        internal TileLayerAdapter(TileLayer layer) : base(layer)
        {
        }

        private TileLayer TileLayer => (TileLayer)Layer;

        public override Guid PluginGuid => TileLayer.PluginGuid;

        public StagePosition Origin
        {
            get => TileLayer.Origin.ToPluginType();
            set => TileLayer.Origin = value.ToBaseType().ToSal();
        }

        public uint Columns
        {
            get => TileLayer.Columns;
            set => TileLayer.Columns = value;
        }

        public uint Rows
        {
            get => TileLayer.Rows;
            set => TileLayer.Rows = value;
        }

        public Length TileHfw
        {
            get => TileLayer.TileHfw.ToPluginType();
            set => TileLayer.TileHfw = value.ToRendarioType();
        }

        public Length TileVfw => TileLayer.TileVfw.ToPluginType();

        public Length HorizontalOverlap
        {
            get => TileLayer.OverlapHorizontal.ToPluginType();
            set => TileLayer.OverlapHorizontal = value.ToRendarioType();
        }

        public Length VerticalOverlap
        {
            get => TileLayer.OverlapVertical.ToPluginType();
            set => TileLayer.OverlapVertical = value.ToRendarioType();
        }

        public Angle ScanRotation
        {
            get => TileLayer.LayerRotation.ToPluginType();
            set => TileLayer.LayerRotation = value.ToRendarioType();
        }

        public int Planes { get => TileLayer.Planes; set => TileLayer.Planes = value; }
        public Length PlaneSpacing { get => TileLayer.PlaneSpacing.ToPluginType(); set => TileLayer.PlaneSpacing = value.ToRendarioType(); }
        public Length FirstPlaneDistance { get => TileLayer.FirstPlaneDistance.ToPluginType(); set => TileLayer.FirstPlaneDistance = value.ToRendarioType(); }
        public int ReferencePlaneIndex { get => TileLayer.ReferencePlane; set => TileLayer.ReferencePlane = value; }
        public int DisplayPlaneIndex { get => TileLayer.DisplayPlane; set => TileLayer.DisplayPlane = value; }
        public int FirstPlaneIndex { get => TileLayer.FirstPlaneIndex; set => TileLayer.FirstPlaneIndex = value; }
        public bool PlanesUnaligned { get => TileLayer.PlanesUnaligned; set => TileLayer.PlanesUnaligned = value; }
        public int TimeFrames { get => TileLayer.TimeFrames; set => TileLayer.TimeFrames = value; }
        public Length TotalHfw { get => TileLayer.TotalHfw.ToPluginType(); set => TileLayer.TotalHfw = value.ToRendarioType(); }
        public int TilePixelWidth => TileLayer.ScanResolution.Width;
        public int TilePixelHeight => TileLayer.ScanResolution.Height;
        public void SetScanResolution(int tilePixelWidth, int tilePixelHeight) => TileLayer.ScanResolution = new System.Drawing.Size(tilePixelWidth, tilePixelHeight);

        public System.Windows.Media.PixelFormat PixelFormat
        {
            get => TileLayer.PixelFormat;
            set => TileLayer.BitsPerPixel = value.BitsPerPixel;
        }

        public int ReferenceChannelIndex { get => TileLayer.ReferenceChannelIndex; set => TileLayer.ReferenceChannelIndex = value; }
        public bool SuspendTileUpdates { get => TileLayer.SuspendTileUpdates; set => TileLayer.SuspendTileUpdates = value; }
        public bool AutoHistogramEqualization { get => TileLayer.AutoHistogramEqualization; set => TileLayer.AutoHistogramEqualization = value; }
        public double AcquisitionProgress { get => TileLayer.AcquisitionProgress; set => TileLayer.AcquisitionProgress = value; }
        public TileAcquisitionOrder TileAcquisitionOrder { get => TileLayer.TileAcquisitionOrder; set => TileLayer.TileAcquisitionOrder = value; }
        public MaskShape MaskShape { get => TileLayer.MaskShape; set => TileLayer.MaskShape = value; }
        public LayerPermission Permissions { get => TileLayer.Permissions; set => TileLayer.Permissions = value; }
        public bool HasAcquiredTiles => TileLayer.HasAcquiredTiles;
        public bool AllTilesAreAcquired => TileLayer.AllTilesAreAcquired;

        public event EventHandler DragStarted
        {
            add => TileLayer.DragStarted += value;
            remove => TileLayer.DragStarted -= value;
        }

        public event EventHandler DragFinished
        {
            add => TileLayer.DragFinished += value;
            remove => TileLayer.DragFinished -= value;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add => TileLayer.PropertyChanged += value;
            remove => TileLayer.PropertyChanged -= value;
        }

        /// <summary>A further adapter of a tile layer of the project.</summary>
        public TileLayerAdapter(TileLayer layer, PerseusProject project) : this(layer)
        {
        }
    }

    /// <summary>A tile of a host tile layer; destroyed once its layer is.</summary>
    public class TileAdapter : ITile
    {
        internal TileAdapter(TileData tileData)
        {
            TileData = tileData;
        }

        public TileData TileData { get; }

        public int Row => TileData.Row;
        public int Column => TileData.Column;
        public bool IsDestroyed => TileData.TileLayer == null || TileData.TileLayer.IsDestroyed;
    }
}
