// Stand-in for the host application's project (Rendario.Applications.Perseus.Project.PerseusProject):
// a folder on disk with a tree of layer groups and layers kept in memory. Layers added to or removed
// from the tree, by the project's own methods or through its collections, are told to the watcher of
// the current project; Save writes the project file that keeps the project's Guid and name.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Rendario.Applications.Perseus.Project
{
    public class PerseusProject
    {
        public const string ProjectFileName = "Project.xml";
        public const string MetadataFolder = "Metadata";

        private PerseusProject(Guid guid, string displayName, string fileSystemLocation)
        {
            Guid = guid;
            DisplayName = displayName;
            FileSystemLocation = fileSystemLocation;
            LayerGroups.CollectionChanged += (s, e) => OnLayersChanged(null, e);
        }

        public Guid Guid { get; }
        public string DisplayName { get; }
        public string FileSystemLocation { get; }
        public ObservableCollection<LayerGroup> LayerGroups { get; } = new ObservableCollection<LayerGroup>();
        private HolderLayer holder;

        /// <summary>The holder the sample sits in; the watcher hears of a change.</summary>
        public HolderLayer Holder
        {
            get => holder;
            set
            {
                if (holder == value)
                    return;
                var oldHolder = holder;
                holder = value;
                Watcher?.OnHolderChanged(oldHolder, value);
            }
        }
        public Rendario.Applications.Perseus.HolderManager.HolderDefinition HolderDefinition { get; set; }

        /// <summary>The watcher that is told of changes while this is the host's current project.</summary>
        internal Rendario.Applications.Perseus.ProjectWatcher Watcher { get; set; }

        /// <summary>Opens the project in folder, creating the folder and the project when missing.</summary>
        public static PerseusProject Open(string folder)
        {
            folder = Path.GetFullPath(folder);
            var file = Path.Combine(folder, ProjectFileName);
            if (File.Exists(file))
            {
                XElement root;
                lock (ProjectFileLock)
                    root = XElement.Load(file);
                return new PerseusProject(Guid.Parse((string)root.Element("Guid")), (string)root.Element("DisplayName"), folder);
            }

            Directory.CreateDirectory(folder);
            var project = new PerseusProject(Guid.NewGuid(), Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar)), folder);
            project.Save();
            return project;
        }

        /// <summary>Project files are written and read one at a time (the auto-save writes them on its own thread).</summary>
        private static readonly object ProjectFileLock = new object();

        public void Save()
        {
            lock (ProjectFileLock)
                new XElement("Project", new XElement("Guid", Guid), new XElement("DisplayName", DisplayName))
                    .Save(Path.Combine(FileSystemLocation, ProjectFileName));
        }

        /// <summary>The metadata folder of a layer, or of the project for null, relative to the project folder.</summary>
        public static string GetMetadataLocation(ILayer layer) => layer == null ? MetadataFolder : layer.MetaDataLocation;

        public long GetAvailableDiskSpace() => new DriveInfo(Path.GetPathRoot(FileSystemLocation)).AvailableFreeSpace;

        /// <summary>Every layer of the tree of type T, depth first, groups before their layers.</summary>
        public IEnumerable<T> AllLayers<T>() => LayerGroups.SelectMany(Descendants).OfType<T>();

        public ILayer FindLayer(Guid guid) => AllLayers<ILayer>().FirstOrDefault(l => l.Guid == guid);

        /// <summary>The group that holds layer, or null for a root group or a layer not in the tree.</summary>
        public ILayerGroup FindParentLayer(ILayer layer) =>
            AllLayers<ILayerGroup>().FirstOrDefault(g => g.Layers.Contains(layer));

        /// <summary>Takes the layer out of the tree for good; the watcher hears of it before and after.</summary>
        public void DeleteLayer(ILayer layer)
        {
            Watcher?.OnLayerBeingRemoved(layer);
            var parent = FindParentLayer(layer);
            if (layer is Layer projectLayer)
                projectLayer.IsDestroyed = true;
            if (parent != null)
                parent.Layers.Remove(layer);
            else
                LayerGroups.Remove(layer as LayerGroup);
        }

        /// <summary>
        /// Numbers the layer's name, "name (2)" and on, while a layer beside it in the target (the root for null) has it;
        /// with enforceNumbering false the name is left as it is.
        /// </summary>
        public void AssignUniqueLayerName(ILayerGroup targetGroup, ILayer layer, bool enforceNumbering = true)
        {
            if (enforceNumbering)
                layer.DisplayName = GetUniqueLayerName(targetGroup, layer.DisplayName, false, layer);
        }

        private static IEnumerable<ILayer> Descendants(ILayer layer)
        {
            yield return layer;
            if (layer is ILayerGroup group)
                foreach (var child in group.Layers.ToList().SelectMany(Descendants))
                    yield return child;
        }

        private void OnLayersChanged(ILayerGroup parent, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Move)
                return;
            foreach (ILayer layer in e.OldItems ?? new ILayer[0])
            {
                Detach(layer);
                Watcher?.OnLayerRemoved(layer);
            }
            foreach (ILayer layer in e.NewItems ?? new ILayer[0])
            {
                Attach(layer, parent);
                Watcher?.OnLayerAdded(layer);
            }
        }

        private void Attach(ILayer layer, ILayerGroup parent)
        {
            layer.ParentGuid = parent?.Guid ?? Guid.Empty;
            if (layer is Layer projectLayer)
                projectLayer.Project = this;
            if (layer is ILayerGroup group)
            {
                group.Layers.CollectionChanged += OnGroupLayersChanged;
                foreach (var child in group.Layers)
                    Attach(child, group);
            }
        }

        private void Detach(ILayer layer)
        {
            if (layer is Layer projectLayer)
                projectLayer.Project = null;
            if (layer is ILayerGroup group)
            {
                group.Layers.CollectionChanged -= OnGroupLayersChanged;
                foreach (var child in group.Layers)
                    Detach(child);
            }
        }

        private void OnGroupLayersChanged(object sender, NotifyCollectionChangedEventArgs e) =>
            OnLayersChanged(AllLayers<ILayerGroup>().First(g => g.Layers == sender), e);

        /// <summary>The group that holds the layer, or null for a layer at the root or not in the tree.</summary>
        public ILayerGroup FindOwnerGroup(ILayer layer) => FindParentLayer(layer);

        private ILayer currentLayer;

        /// <summary>The layer the user works on; while the project is the current one, the watcher's.</summary>
        public ILayer CurrentLayer
        {
            get => Watcher != null ? Watcher.CurrentLayer : currentLayer;
            set
            {
                if (Watcher != null)
                    Watcher.CurrentLayer = value;
                else
                    currentLayer = value;
            }
        }

        /// <summary>When the project was last saved with its save time updated, or null.</summary>
        public DateTime? LastSaved { get; set; }

        /// <summary>Makes a new project with the given Guid in folder.</summary>
        public static PerseusProject Create(string folder, string displayName, Guid guid)
        {
            Directory.CreateDirectory(folder);
            var project = new PerseusProject(guid, displayName, Path.GetFullPath(folder));
            project.Save();
            return project;
        }

        /// <summary>The current layer if it is a group, else the group holding it, else the first root group.</summary>
        public ILayerGroup GetCurrentLayerGroup() =>
            CurrentLayer as ILayerGroup ?? (CurrentLayer != null ? FindParentLayer(CurrentLayer) : null) ?? LayerGroups.FirstOrDefault();

        /// <summary>The first layer of the tree with this name, or null.</summary>
        public ILayer FindLayer(string displayName) => AllLayers<ILayer>().FirstOrDefault(l => l.DisplayName == displayName);

        /// <summary>
        /// The name, numbered "name (2)" and on while a layer has it: among every layer of the project when
        /// wholeProject is set, else among the layers of the target group (the root groups for null).
        /// ignoredLayer does not count.
        /// </summary>
        public string GetUniqueLayerName(ILayerGroup targetGroup, string name, bool wholeProject, ILayer ignoredLayer = null)
        {
            var others = (wholeProject ? AllLayers<ILayer>() : targetGroup != null ? targetGroup.Layers : LayerGroups.Cast<ILayer>())
                .Where(l => l != ignoredLayer).Select(l => l.DisplayName).ToList();
            var unique = name;
            for (int n = 2; others.Contains(unique); n++)
                unique = string.Format("{0} ({1})", name, n);
            return unique;
        }

        /// <summary>Makes the layer's data folder in this project. Every layer's folder lies flat in the metadata folder, whatever its parent.</summary>
        public void UpdateProjectFileSystemPath(ILayerGroup parentGroup, ILayer layer) =>
            Directory.CreateDirectory(Path.Combine(FileSystemLocation, layer.MetaDataLocation));

        /// <summary>As AllLayers, followed by the holder's layers when includeHolder is set.</summary>
        public IEnumerable<T> AllLayers<T>(bool includeHolder) =>
            includeHolder && Holder != null ? AllLayers<T>().Concat(Descendants(Holder).OfType<T>()) : AllLayers<T>();

        /// <summary>The path of an item named name in the group, relative to the project folder: the group's folder, then the name.</summary>
        public static string GetProjectFileSystemPath(ILayerGroup ownerGroup, string name) =>
            ownerGroup == null ? name : Path.Combine(ownerGroup.DisplayName, name);
    }

    public class LayerAddedEventArgs : EventArgs
    {
        public LayerAddedEventArgs(ILayer layer) { Layer = layer; }

        public ILayer Layer { get; }
    }

    public class LayerRemovedEventArgs : EventArgs
    {
        public LayerRemovedEventArgs(ILayer layer) { Layer = layer; }

        public ILayer Layer { get; }
    }

    public class LayerMovedEventArgs : EventArgs
    {
        public LayerMovedEventArgs(ILayerGroup oldParent, ILayer layer)
        {
            OldParent = oldParent;
            Layer = layer;
        }

        public ILayerGroup OldParent { get; }
        public ILayer Layer { get; }
    }

    public class TileLayerResetEventArgs : EventArgs
    {
        public TileLayerResetEventArgs(TileLayer tileLayer) { TileLayer = tileLayer; }

        public TileLayer TileLayer { get; }
    }

    public class TileLayerPlaneResetEventArgs : TileLayerResetEventArgs
    {
        public TileLayerPlaneResetEventArgs(TileLayer tileLayer, int plane) : base(tileLayer) { Plane = plane; }

        public int Plane { get; }
    }

    public class TileLayerResizedEventArgs : EventArgs
    {
        public TileLayerResizedEventArgs(TileLayer tileLayer, bool left, bool up, uint oldColumns, uint oldRows)
        {
            TileLayer = tileLayer;
            Left = left;
            Up = up;
            OldColumns = oldColumns;
            OldRows = oldRows;
        }

        public TileLayer TileLayer { get; }
        public bool Left { get; }
        public bool Up { get; }
        public uint OldColumns { get; }
        public uint OldRows { get; }
    }

    public class TileLayerChangedEventArgs : EventArgs
    {
        public TileLayerChangedEventArgs(TileLayer tileLayer, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            TileLayer = tileLayer;
            PropertyChangedEventArgs = propertyChangedEventArgs;
        }

        public TileLayer TileLayer { get; }
        public PropertyChangedEventArgs PropertyChangedEventArgs { get; }
    }

    public class TilesQueuedStateInvalidatedEventArgs : EventArgs
    {
        public TilesQueuedStateInvalidatedEventArgs(TileLayer tileLayer) { TileLayer = tileLayer; }

        public TileLayer TileLayer { get; }
    }
}
