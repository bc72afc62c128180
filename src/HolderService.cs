/*
 * Tracks the holder layer of the current project, forwards its changes as events, and maps sample
 * areas from holder to stage coordinates. Initialize subscribes to the project watcher's holder
 * changes and to project switches. Both handlers reassign CurrentHolderLayer, whose setter moves
 * the PropertyChanged subscription to the new layer and raises CurrentHolderChanged. Changes to
 * the layer's Initialized property are re-raised as CurrentHolderInitializedChanged. Initialize
 * must run before the plugin-based properties are read, because it is what sets pluginContainer.
 */
using Rendario.Applications.Perseus.Base.Interfaces.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using IO = System.IO;

namespace Maps.Plugins.Services
{
	/// <summary>
	/// Implementation of the IHolderService interface.
	/// </summary>
	public class HolderService : IHolderServiceInternal
	{
		/// <summary>
		/// Set once by the constructor, but its HolderChanged event is only subscribed in
		/// Initialize.
		/// </summary>
		private readonly IProjectWatcher projectWatcher;

		private IPluginContainer pluginContainer;
		/// <summary>
		/// Backing field that is changed only through the CurrentHolderLayer setter, so the
		/// PropertyChanged subscription stays attached to exactly one layer.
		/// </summary>
		private HolderLayer currentHolderLayer;

		/// <summary>
		/// Resolved from MapsServices on every access instead of being cached.
		/// </summary>
		private IProjectService projectService
		{
			get
			{
				return MapsServices.GetService<IProjectService>();
			}
		}

		/// <summary>
		/// Creates a new holder service (WPF)
		/// </summary>
		public HolderService(IProjectWatcher projectWatcher)
		{
			this.projectWatcher = projectWatcher;
		}

		/// <summary>
		/// Initializes the holder service
		/// </summary>
		/// <param name="pluginContainer">plugin container</param>
		public void Initialize(IPluginContainer pluginContainer)
		{
			this.pluginContainer = pluginContainer;
			// Initialize is meant to be called once, because each call adds another handler to
			// both events.
			this.projectWatcher.HolderChanged += ProjectWatcher_HolderChanged;
			projectService.CurrentProjectChanged += ProjectManager_CurrentProjectChanged;
		}

		private void ProjectManager_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
		{
			// The null-conditional means that with no project open the layer becomes null, and the
			// setter then detaches from the previous layer.
			CurrentHolderLayer = projectService.CurrentProject?.Holder;
		}

		private void ProjectWatcher_HolderChanged(object sender, HolderChangedEventArgs e)
		{
			// Unlike the project handler, this reads CurrentProject without a null check, so a
			// project must be open when the watcher fires.
			CurrentHolderLayer = projectService.CurrentProject.Holder;
		}

		private void OnHolderChanged()
		{
			CurrentHolderChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Euclidean distance. For example, (0,0) and (3,4) give 5.
		/// </summary>
		private double Distance(Point point1, Point point2)
		{
			return Math.Sqrt(Math.Pow(point1.X - point2.X, 2) + Math.Pow(point1.Y - point2.Y, 2));
		}

		#region IHolderService members

		/// <summary>
		/// Current holder
		/// </summary>
		public HolderLayer CurrentHolderLayer
		{
			get => currentHolderLayer;

			private set
			{
				// Assigning the layer that is already current does nothing: there is no
				// resubscription and no CurrentHolderChanged.
				if (currentHolderLayer != value)
				{
					if (currentHolderLayer != null)
					{
						// Detaching first stops the old layer from forwarding its Initialized
						// changes after it is replaced.
						currentHolderLayer.PropertyChanged -= CurrentHolderLayer_PropertyChanged;
					}

					currentHolderLayer = value;

					if (currentHolderLayer != null)
					{
						currentHolderLayer.PropertyChanged += CurrentHolderLayer_PropertyChanged;
					}

					// Raised only after the new layer is stored and subscribed, so handlers that
					// read CurrentHolder see the new value.
					OnHolderChanged();
				}
			}
		}

        private void CurrentHolderLayer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the Initialized property is forwarded. All other property changes on the layer
            // are ignored.
            if (e.PropertyName == nameof(HolderLayer.Initialized))
            {
                CurrentHolderInitializedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Current holder information
        /// </summary>
        public IHolderInfo CurrentHolder => currentHolderLayer;

        /// <summary>
        /// Event raised when CurrentHolder has changed
        /// </summary>
        public event EventHandler CurrentHolderChanged;

        /// <summary>
        /// Holder initialized flag.
        /// </summary>
        /// <value>
        /// True, if holder data is initialized
        /// </value>
        public bool CurrentHolderInitialized
        {
            get
            {
                if (CurrentHolderLayer == null)
                { return false; }

                // With no layer, the result is false rather than an exception.
                return CurrentHolderLayer.Initialized;
            }
        }

        /// <summary>
        /// Event raised when CurrentHolderInitialized has changed
        /// </summary>
        public event EventHandler CurrentHolderInitializedChanged;

        /// <summary>
        /// Current holder acquisition plugin
        /// </summary>
        /// <value>
        /// Current holder acquisition or null if none was found.
        /// </value>
        public IHolderAcquisition CurrentHolderAcquisition
        {
            get
            {
                // Depends on pluginContainer, which is null until Initialize has run.
                return pluginContainer.GetCurrentService<IHolderAcquisition>();
            }
        }

        /// <summary>
        /// Current holder provider plugin
        /// </summary>
        /// <value>
        /// Current holder provider or null if none was found.
        /// </value>
        public IHolderProvider CurrentHolderProvider
        {
            get
            {
                return pluginContainer.GetCurrentService<IHolderProvider>();
            }
        }

        /// <summary>
        /// Matrix transforming stage X and Y (in meter) to
        /// holder X and Y (in meter)
        /// </summary>
        /// <value>
        /// Matrix transforming stage X and Y (in meter) to
        /// holder X and Y (in meter)
        /// </value>
        public Matrix HolderToStageTransformation
        {
            get
            {
                // Reads the current project's holder directly instead of currentHolderLayer, so it
                // throws when no project is open.
                return this.projectService.CurrentProject.Holder.GetCurrentHolderTransform();
            }
        }

        /// <summary>
        /// Calculate stage region for the sample area during current rotation
        /// </summary>
        /// <param name="sampleAreaDefinition">sample area definition</param>
        /// <param name="currentStageRotation">current stage rotation</param>
        /// <returns>FOV Rectangle with coordinates in meters.</returns>
        /// <exception cref="InvalidOperationException">Thrown if CurrentHolder is null</exception>
        public FovRectangle CalculateSampleAreaStageRegion(ISampleAreaDefinition sampleAreaDefinition, Angle currentStageRotation)
        {
            if (this.CurrentHolder == null)
            {
                throw new InvalidOperationException("Holder must be set to calculate sample area stage region");
            }

            var width = sampleAreaDefinition.Width.Meters;
            var height = sampleAreaDefinition.Height.Meters;

            // For a circular area, the width and height are doubled before the box is built. A
            // Width of 1 mm therefore spans 2 mm.
            if (sampleAreaDefinition.IsCircular)
            {
                width *= 2;
                height *= 2;
            }

            // Index 0 is the Location, 1 is to its right, and 2 and 3 lie below them (Y
            // decreases). Index 4 is the centre. The indices are relied on below.
            var points = new Point[] {
                new Point(sampleAreaDefinition.Location.X.Value.Meters, sampleAreaDefinition.Location.Y.Value.Meters),
                new Point(sampleAreaDefinition.Location.X.Value.Meters + width, sampleAreaDefinition.Location.Y.Value.Meters),
                new Point(sampleAreaDefinition.Location.X.Value.Meters + width, sampleAreaDefinition.Location.Y.Value.Meters - height),
                new Point(sampleAreaDefinition.Location.X.Value.Meters, sampleAreaDefinition.Location.Y.Value.Meters - height),
                new Point(sampleAreaDefinition.Location.X.Value.Meters + width/2, sampleAreaDefinition.Location.Y.Value.Meters - height/2)};

            // Converts the five holder points to stage coordinates at the given stage rotation.
            points = this.currentHolderLayer.HolderToStageCurrent(points, new Rendario.Common.Quantities.Angle(currentStageRotation.Degrees, Rendario.Common.Quantities.AngleUnit.Degrees));

            FovRectangle fovRectangle;
            if (!sampleAreaDefinition.IsCircular)
            {
                // The angle of the transformed top edge, in degrees. Rotating by its negative
                // about the centre makes the corners axis-aligned before FromPointMeters gets the
                // first four.
                var angle = Math.Atan2(points[1].Y - points[0].Y, points[1].X - points[0].X) * 180 / Math.PI;
                var matrix = Matrix.Identity;
                matrix.RotateAt(-angle, points[4].X, points[4].Y);
                var transformed = points.ToArray();
                // Matrix.Transform rewrites the array in place, which is why it works on a copy.
                matrix.Transform(transformed);

                fovRectangle = FovRectangle.FromPointMeters(transformed.Take(4).ToArray());
            }
            else
            {
                // The circle becomes a square whose side is the longer transformed edge. Example:
                // centre (0,0) and distance 2 give top-left (-1, 1) and size 2×2.
                var center = points[4];
                var distance = Math.Max(Distance(points[0], points[1]), Distance(points[1], points[2]));
                var halfDistance = distance / 2;
                var pointLength = new PointLength(center.X - halfDistance,center.Y + halfDistance, LinearUnit.Meters);
                var sizeLength = new SizeLength(distance, distance, LinearUnit.Meters);
                fovRectangle = FovRectangleFactory.FromTopLeft(pointLength, sizeLength);
            }

            // Stores the stage rotation, converted to radians.
            fovRectangle.Angle = new AngleValue(currentStageRotation.Radians);

            var holderOrigin = new Point(sampleAreaDefinition.Location.X.Value.Meters, sampleAreaDefinition.Location.Y.Value.Meters);
            var holderRight = new Point(sampleAreaDefinition.Location.X.Value.Meters + width, sampleAreaDefinition.Location.Y.Value.Meters);
            var holderAxis = new Point[] { holderOrigin, holderRight };
            // Transforming the holder's top edge with zero rotation gives the holder's own
            // orientation in the stage frame.
            holderAxis = this.currentHolderLayer.HolderToStageCurrent(holderAxis, new Rendario.Common.Quantities.Angle(0));

            var holderAngle = Math.Atan2(holderAxis[1].Y - holderAxis[0].Y, holderAxis[1].X - holderAxis[0].X) * 180 / Math.PI;
            // The holder angle minus the stage rotation. For example, a holder at 30° with the
            // stage at 10° gives 20°, stored in radians.
            fovRectangle.RotationAngle = new AngleValue(Angle.FromDegrees(holderAngle - currentStageRotation.Degrees).Radians);
            return fovRectangle;
        }

        #endregion
    }
}
