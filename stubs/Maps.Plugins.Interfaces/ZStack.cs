// Stand-in for the plug-in SDK's Z-stack browsing types (Maps.Plugins.Interfaces): settings, the
// direction of a plane search, the event arguments of the browser and the plane status provider.
using System;

namespace Maps.Plugins.Interfaces
{
    public class ZStackBrowserSettings
    {
        public static ZStackBrowserSettings Default => new ZStackBrowserSettings();
    }

    /// <summary>Asc searches towards higher planes first, Desc towards lower ones.</summary>
    public enum SearchWay { Asc, Desc }

    public enum RemovalType { Plane }

    /// <summary>Tells the state of a tile layer's planes.</summary>
    public interface IPlaneStatusProvider
    {
    }

    public class ZStackSettingsEventArgs : EventArgs
    {
        public ZStackSettingsEventArgs(ZStackBrowserSettings settings) { Settings = settings; }

        public ZStackBrowserSettings Settings { get; }
    }

    public class StatusArgs : EventArgs
    {
        public StatusArgs(bool status) { Status = status; }

        public bool Status { get; }
    }

    /// <summary>A listener may give a text for the new plane, with a priority that orders the texts.</summary>
    public class ZStackPlaneChangedEventArgs : EventArgs
    {
        public ZStackPlaneChangedEventArgs(ITileLayer tileLayer, int lastPlane, int newPlane)
        {
            TileLayer = tileLayer;
            LastPlane = lastPlane;
            NewPlane = newPlane;
        }

        public ITileLayer TileLayer { get; }
        public int LastPlane { get; }
        public int NewPlane { get; }
        public string NewPlaneText { get; private set; }
        public int NewPlaneTextPriority { get; private set; }

        public void SetNewPlaneText(string text, int priority)
        {
            NewPlaneText = text;
            NewPlaneTextPriority = priority;
        }

        public bool IsNewPlaneTextSet() => NewPlaneText != null;
    }

    /// <summary>Valid until a listener says otherwise.</summary>
    public class ZStackValidatePlaneEventArgs : EventArgs
    {
        public ZStackValidatePlaneEventArgs(ITileLayer tileLayer, int plane)
        {
            TileLayer = tileLayer;
            Plane = plane;
        }

        public ITileLayer TileLayer { get; }
        public int Plane { get; }
        public bool IsValid { get; set; } = true;
    }

    public class ZStackTileLayerChangedEventArgs : EventArgs
    {
        public ZStackTileLayerChangedEventArgs(ITileLayer oldTileLayer, int oldPlane, ITileLayer newTileLayer, int newPlane)
        {
            OldTileLayer = oldTileLayer;
            OldPlane = oldPlane;
            NewTileLayer = newTileLayer;
            NewPlane = newPlane;
        }

        public ITileLayer OldTileLayer { get; }
        public int OldPlane { get; }
        public ITileLayer NewTileLayer { get; }
        public int NewPlane { get; }
    }

    public class ZStackResetPlaneChangedEventArgs : EventArgs
    {
    }
}
