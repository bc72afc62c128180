/*
 * Holds a focus reference plane built from three position/focus pairs and reads focus values off
 * it. SetReferencePlane stores the plane and the first point's rotation, and ClearReferencePlane
 * drops both; each raises IsReferencePlaneSetChanged, the clear only when a plane was set. Both
 * GetFocus overloads throw until a plane is set, and the second shifts the plane's value by an
 * offset measured at a reference position.
 */
using Rendario.Applications.Common.TilingMath;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces.Services;
using System;
using Rendario.Types;
using System.Windows;
using System.Windows.Media;

namespace Maps.Plugins.Services
{
	public class FocalReferencePlaneService : IFocalReferencePlaneService
	{
		private Plane referencePlane;
		private Angle? referencePlaneR;

		public Plane CurrentPlane => this.referencePlane;

		public Angle? CurrentPlaneR => this.referencePlaneR;

		public bool IsReferencePlaneSet => this.referencePlane != null;

		public event EventHandler IsReferencePlaneSetChanged;

		public FocalReferencePlaneService()
		{

		}

		/// <summary>
		/// Rotates the position's X/Y in meters by the difference between its R and the plane's R,
		/// then asks the plane for Z there. For example, plane R 10° and position R 30° give a
		/// rotation of -20° about the origin. If either R is null, X/Y are used as given.
		/// </summary>
		public Length GetFocus(Position atPosition)
		{
			this.ThrowIfReferencePlaneNotSet();
			this.ThrowIfPositionXYNull(atPosition);
			var pointInMeters = new PointLength(atPosition.X.Value.Meters, atPosition.Y.Value.Meters, LinearUnit.Meters);
			if (this.referencePlaneR != null)
			{
				if (atPosition.R != null)
				{
					var rotationOfImage = atPosition.R.Value - this.referencePlaneR.Value;
					Matrix rotationMatrix = Matrix.Identity;
					rotationMatrix.Rotate(-rotationOfImage.Degrees);
					Point p = new Point(pointInMeters.X.RawValue, pointInMeters.Y.RawValue);
					p = rotationMatrix.Transform(p);
					pointInMeters = new PointLength(p.X, p.Y, LinearUnit.Meters);
				}
			}
			return this.referencePlane.GetZ(pointInMeters).ToBaseType();
		}

		private void ThrowIfReferencePlaneNotSet()
		{
			if (this.referencePlane == null)
			{
				throw new InvalidOperationException("Reference plane is not set");
			}
		}

		private void ThrowIfPositionXYNull(Position position)
		{
			if (position.X == null || position.Y == null)
			{
				throw new ArgumentException("Position requires valid X & Y (R is optional)");
			}
		}

		/// <summary>
		/// Adds the gap between a known focus and the plane at a reference position. A plane value
		/// of 5.0 at the reference and a referenceFocus of 5.2 give +0.2, so a plane value of 6.0
		/// at atPosition returns 6.2. referencePosition is checked by the inner GetFocus call.
		/// </summary>
		public Length GetFocus(Position atPosition, Position referencePosition, Length referenceFocus)
		{
			this.ThrowIfReferencePlaneNotSet();
			this.ThrowIfPositionXYNull(atPosition);

			var focusOnPlane = this.GetFocus(referencePosition);
			var deltaFocus = referenceFocus - focusOnPlane;

			return (this.GetFocus(atPosition) + deltaFocus);
		}

		public void SetReferencePlane(Tuple<Position, Length> tuple1, Tuple<Position, Length> tuple2, Tuple<Position, Length> tuple3)
		{
			this.referencePlane = new Plane(
				tuple1.Item1.ToPointLength(),
				tuple1.Item2.ToRendarioType(),
				tuple2.Item1.ToPointLength(),
				tuple2.Item2.ToRendarioType(),
				tuple3.Item1.ToPointLength(),
				tuple3.Item2.ToRendarioType());
			// If the new first point has no R, the plane has none and no rotation is applied.
			this.referencePlaneR = tuple1.Item1.R;
			this.IsReferencePlaneSetChanged?.Invoke(this, EventArgs.Empty);
		}

		public void ClearReferencePlane()
		{
			if (this.referencePlane != null)
			{
				this.referencePlane = null;
				this.referencePlaneR = null;
				this.IsReferencePlaneSetChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
