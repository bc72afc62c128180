/*
 * Tracks one tile layer and a selected plane index within its z-stack, where -1 means no plane is
 * selected. Navigation searches from a requested index up or down through FirstPlaneIndex to
 * FirstPlaneIndex + Planes - 1. It looks for a plane that the ValidatePlane subscribers accept,
 * falls back to the other direction, and then keeps the current plane. Each real plane change goes
 * through the private Plane setter to OnPlaneChanged, which resets RelatedPlanes, collects label
 * text from PlaneChanged subscribers and then raises PlaneUpdated. Most other members store a
 * value and raise a matching event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services
{
    public class ZStackBrowserService : IZStackBrowserService
    {
        private ITileLayer tileLayer;

        public string ClearingQuestion { get; set; } = defaultClearingQuestion;

        #region Events

        public event EventHandler<System.EventArgs> OpenZStackRequested;

        public event EventHandler<ZStackSettingsEventArgs> SettingsChanged;

        public event EventHandler<StatusArgs> PlanesNavigationAbilityRequested;

        public event EventHandler<System.EventArgs> PlaneUpdated;

        public event EventHandler<ZStackPlaneChangedEventArgs> PlaneChanged;

        public event EventHandler<ZStackValidatePlaneEventArgs> ValidatePlane;

        public event EventHandler<ZStackTileLayerChangedEventArgs> TileLayerChanged;

        public event EventHandler<ZStackResetPlaneChangedEventArgs> ResetPlaneChanged;

        public event EventHandler<string> ClearingTooltipChanged;

        public event EventHandler<EventArgs<ITileLayer>> PlanesResetFinished;

        public event EventHandler PlaneStatusProviderChanged;

        #endregion

        #region Strings

        public static readonly string defaultClearingQuestion = "You are going to erase plane data, do you want to continue?";

        public static readonly string defaultClearingTooltip = "Clears current plane from acquired images";

        #endregion

        private string clearingTooltip = defaultClearingTooltip;

        private IPlaneStatusProvider planeStatusProvider;

        private ZStackBrowserSettings settings = ZStackBrowserSettings.Default;

        /// <summary>
        /// The previous and current plane indices passed with PlaneChanged; both start at -1,
        /// meaning no plane.
        /// </summary>
        private int lastPlane = -1;
        private int plane = -1;
        private bool resetPlaneActivated = true;
        private bool navigationEnabled = true;

        public ZStackBrowserService()
        {
        }

        public void Initialize()
        {
        }

        public void SetSettings(ZStackBrowserSettings settings)
        {
            // SettingsChanged is raised on every call, even when the settings are unchanged.
            this.settings = settings;
            OnSettingsChanged(settings);
        }

        public ZStackBrowserSettings GetSettings()
        {
            return settings;
        }

        public void RequestOpenZStack()
        {
            OpenZStackRequested?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// The TileLayer setter only clears plane when the layer differs. Clearing it here as well
        /// means that picking the same layer still gives the Plane setter a change to report. With
        /// a null layer no search runs and plane stays -1.
        /// </summary>
        public void ChangeLayerTo(ITileLayer tileLayer, int plane)
        {
            TileLayer = tileLayer;
            lastPlane = plane;
            this.plane = -1; // we need to reset the plane because we don't know from how many planes the last layer plane was coming from
            if (TileLayer != null)
            {
                ChangePlaneTo(plane, SearchWay.Asc);
            }
        }

        /// <summary>
        /// Keeps the current plane if it is still valid, otherwise moves to the nearest valid plane
        /// above it, then below it. The Plane setter raises nothing if the result equals the
        /// current value.
        /// </summary>
        public void ForcePlaneUpdate()
        {
            Plane = GetNextPlane(plane) ?? GetPreviousPlane(plane) ?? Plane;
        }

        /// <summary>
        /// Recursive upward search that returns the first valid index at or above plane within the
        /// stack, or null. Example with FirstPlaneIndex 2 and Planes 5, so the range is 2..6: a
        /// start of 7 gives null, and if only 5 is valid, a start of 3 returns 5.
        /// </summary>
        private int? GetNextPlane(int plane)
        {
            // A search from below the stack starts at its first plane.
            if (TileLayer != null && plane < TileLayer.FirstPlaneIndex)
                return GetNextPlane(TileLayer.FirstPlaneIndex);
            if (TileLayer == null || plane > (TileLayer.FirstPlaneIndex + TileLayer.Planes - 1))
            {
                return null;
            }

            if (IsPlaneValid(plane))
            {
                return plane;
            }

            return GetNextPlane(plane + 1);
        }

        /// <summary>
        /// Mirror of GetNextPlane: with the range 2..6, a start of 9 is moved to 6 and a start of 1
        /// gives null.
        /// </summary>
        private int? GetPreviousPlane(int plane)
        {
            // A search from above the stack starts at its last plane.
            if (TileLayer != null && plane > TileLayer.FirstPlaneIndex + TileLayer.Planes - 1)
                return GetPreviousPlane(TileLayer.FirstPlaneIndex + TileLayer.Planes - 1);
            if (TileLayer == null || plane < TileLayer.FirstPlaneIndex)
            {
                return null;
            }

            if (IsPlaneValid(plane))
            {
                return plane;
            }

            return GetPreviousPlane(plane - 1);
        }

        public void ChangePlanesNavigationAbility(bool enabled)
        {
            NavigationEnabled = enabled;
        }

        /// <summary>
        /// Asc prefers a valid plane at or above newPlane and Desc one at or below; each falls back
        /// to the other direction and then to the current plane. Example with range 2..6 where only
        /// 2 and 5 are valid: a request for 3 gives 5 with Asc and 2 with Desc. Any other SearchWay
        /// changes nothing.
        /// </summary>
        public void ChangePlaneTo(int newPlane, SearchWay searchWay)
        {
            int? result;

            switch (searchWay)
            {
                case SearchWay.Asc:
                    {
                        result = GetNextPlane(newPlane);
                        if (result == null)
                        {
                            result = GetPreviousPlane(newPlane) ?? Plane;
                        }
                        break;
                    }

                case SearchWay.Desc:
                    {
                        result = GetPreviousPlane(newPlane);
                        if (result == null)
                        {
                            result = GetNextPlane(newPlane) ?? Plane;
                        }
                        break;
                    }

                default:
                    {
                        return; // nothing
                    }
            }

            Plane = result.Value;
        }

        /// <summary>
        /// A null layer, one with no planes, or one without acquired tiles is not a z-stack.
        /// </summary>
        public bool IsTileLayerZStack(ITileLayer tileLayer)
        {
            return tileLayer != null && tileLayer.Planes >= 1 && tileLayer.HasAcquiredTiles;
        }

        /// <summary>
        /// With no subscribers, every plane is valid. Handlers run in order on one shared args
        /// object, and the first one that leaves IsValid false ends the check. A handler that
        /// throws is logged and skipped, so it cannot reject the plane.
        /// </summary>
        private bool IsPlaneValid(int planeIndex)
        {
            var handler = ValidatePlane;
            if (handler != null)
            {
                var args = new ZStackValidatePlaneEventArgs(TileLayer, planeIndex);
                foreach (EventHandler<ZStackValidatePlaneEventArgs> callback in handler.GetInvocationList().ToList()) // catch all event handlers
                {
                    try
                    {
                        callback(this, args);
                        if (!args.IsValid)
                        {
                            return false;
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Error($"EventHandler generated an error: {callback.Target}", exception);
                    }
                }
            }

            return true;
        }

        public ITileLayer TileLayer
        {
            get
            {
                return tileLayer;
            }

            // A new layer sets plane to -1 directly, bypassing the Plane setter so that no
            // PlaneChanged is raised, and resets RemovalType to Plane. TileLayerChanged reports
            // the old layer and plane together with the new layer and -1.
            set
            {
                if (tileLayer != value)
                {
                    var oldLayer = tileLayer;
                    var oldPlane = plane;

                    tileLayer = value;

                    plane = -1;
                    RemovalType = RemovalType.Plane;

                    TileLayerChanged?.Invoke(this, new ZStackTileLayerChangedEventArgs(oldLayer, oldPlane, tileLayer, plane));
                }
            }
        }

        public int Plane
        {
            get
            {
                return plane;
            }

            // Private, so the plane changes only through the navigation methods. It records the
            // previous index and notifies only on an actual change.
            private set
            {
                if (plane != value)
                {
                    lastPlane = plane;
                    plane = value;
                    OnPlaneChanged(TileLayer, lastPlane, plane);
                }
            }
        }

        public string PlaneText { get; private set; }

        public bool ResetPlaneActivated
        {
            get
            {
                return resetPlaneActivated;
            }

            set
            {
                if (value != resetPlaneActivated)
                {
                    resetPlaneActivated = value;
                    ResetPlaneChanged?.Invoke(this, new ZStackResetPlaneChangedEventArgs());
                }
            }
        }

        public bool NavigationEnabled
        {
            get
            {
                return navigationEnabled;
            }

            set
            {
                if (navigationEnabled != value)
                {
                    navigationEnabled = value;
                    PlanesNavigationAbilityRequested?.Invoke(this, new StatusArgs(navigationEnabled));
                }
            }
        }

        public IEnumerable<int> RelatedPlanes { get; private set; }

        public RemovalType RemovalType { get; set; }

        public string DefaultClearingQuestion
        {
            get
            {
                return defaultClearingQuestion;
            }
        }

        public string DefaultClearingTooltip
        {
            get
            {
                return defaultClearingTooltip;
            }
        }

        public string ClearingTooltip
        {
            get
            {
                return clearingTooltip;
            }

            set
            {
                if (value != clearingTooltip)
                {
                    clearingTooltip = value;
                    ClearingTooltipChanged?.Invoke(this, clearingTooltip);
                }
            }
        }

        public IPlaneStatusProvider PlaneStatusProvider
        {
            get
            {
                return planeStatusProvider;
            }
            // The value is always stored, but the event is raised only when it differs from the
            // previous provider.
            set
            {
                var changed = value != planeStatusProvider;
                planeStatusProvider = value;

                if (changed)
                {
                    PlaneStatusProviderChanged?.Invoke(this, System.EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// RelatedPlanes is reset to just the new plane before any handler runs, so a handler can
        /// replace it through SetRelatedPlanes. Each handler gets its own args, and a throwing
        /// handler is logged while the rest still run.
        /// </summary>
        private void OnPlaneChanged(ITileLayer tileLayer, int lastPlane, int newPlane)
        {
            SetRelatedPlanes(new List<int> { newPlane });

            var handler = PlaneChanged;
            List<Tuple<string, int>> planeTextAndPriority = new List<Tuple<string, int>>();
            if (handler != null)
            {
                foreach (EventHandler<ZStackPlaneChangedEventArgs> callback in handler.GetInvocationList().ToList()) // catch all event handlers
                {
                    var args = new ZStackPlaneChangedEventArgs(tileLayer, lastPlane, newPlane);
                    try
                    {
                        callback(this, args);
                        if (args.IsNewPlaneTextSet())
                        {
                            planeTextAndPriority.Add(new Tuple<string, int>(args.NewPlaneText, args.NewPlaneTextPriority));
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Error($"EventHandler generated an error: {callback.Target}", exception);
                    }
                }
            }

            if (planeTextAndPriority.Count > 0)
            {
                // Texts are joined by spaces from highest to lowest priority, and ties keep
                // handler order because the sort is stable. Example: ("A", 1) then ("B", 5) gives
                // "B A".
                var planeTexts = planeTextAndPriority.ToList().OrderByDescending(et => et.Item2).Select(et => et.Item1);
                PlaneText = string.Join(" ", planeTexts);
            }
            else
            {
                PlaneText = string.Empty;
            }

            // Raised last, once RelatedPlanes and PlaneText are both up to date.
            PlaneUpdated?.Invoke(this, new System.EventArgs());
        }

        public void SetRelatedPlanes(IEnumerable<int> list)
        {
            RelatedPlanes = list;
        }

        public void OnPlanesResetFinished(ITileLayer tileLayer)
        {
            PlanesResetFinished?.Invoke(this, new EventArgs<ITileLayer>(tileLayer));
        }

        private void OnSettingsChanged(ZStackBrowserSettings settings)
        {
            SettingsChanged?.Invoke(this, new ZStackSettingsEventArgs(settings));
        }
    }
}
