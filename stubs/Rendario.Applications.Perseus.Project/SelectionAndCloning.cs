// Stand-in for the host application's layer selection contracts, channel groups and layer cloning
// (Rendario.Applications.Perseus.Project, and the selection mode of
// Rendario.Applications.Perseus.HolderManager.LayerProperties).
using System;
using System.IO;
using System.Threading;
using Rendario.Applications.Perseus.HolderManager.LayerProperties;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A group of channels of a multi-channel layer.</summary>
    public class ChannelGroup
    {
        public ChannelGroup(string displayName)
        {
            Guid = Guid.NewGuid();
            DisplayName = displayName;
        }

        public Guid Guid { get; }
        public string DisplayName { get; set; }

        /// <summary>A copy with a new Guid.</summary>
        public ChannelGroup Copy() => new ChannelGroup(DisplayName);
    }

    /// <summary>A layer that can be copied into another project.</summary>
    public interface ICloneableLayer
    {
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<double>> CloneProgressChanged;
        ILayer Clone(PerseusProject sourceProject, PerseusProject targetProject, ILayerGroup parentGroup, CancellationToken cancellation);
    }

    internal static class LayerCloning
    {
        /// <summary>Copies every file of the folder, if there is one, telling the percent done after each.</summary>
        public static void CopyDataFolder(string source, string target, CancellationToken cancellation, Action<double> progress)
        {
            if (!Directory.Exists(source))
                return;
            var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                var file = Path.Combine(target, files[i].Substring(source.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.Copy(files[i], file, true);
                progress(100.0 * (i + 1) / files.Length);
            }
        }
    }

    /// <summary>A layer selected or unselected in the layer tree.</summary>
    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem, bool selected)
        {
            SelectedItem = selectedItem;
            Selected = selected;
        }

        public object SelectedItem { get; }
        public bool Selected { get; }
    }

    public class GroupRemovedEventArgs : EventArgs
    {
        public GroupRemovedEventArgs(ILayerGroup layerGroup) { LayerGroup = layerGroup; }

        public ILayerGroup LayerGroup { get; }
    }

    /// <summary>Switches what a click selects.</summary>
    public interface ISelectionModeToggle
    {
        SelectionMode SelectionMode { get; set; }
        event EventHandler<SelectionEventArgs> SelectionModeChanged;
    }
}

namespace Rendario.Applications.Perseus.HolderManager.LayerProperties
{
    public enum SelectionMode { Layer, Tile }

    public class SelectionEventArgs : EventArgs
    {
        public SelectionEventArgs(SelectionMode selectionMode) { SelectionMode = selectionMode; }

        public SelectionMode SelectionMode { get; }
    }
}
