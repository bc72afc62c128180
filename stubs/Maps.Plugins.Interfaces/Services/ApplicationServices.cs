// Stand-in for the plug-in SDK's application-side contracts: the service factory that plug-ins hand to
// their layer data caches (Maps.Plugins.Interfaces), the plug-in controls, actions and menu items
// (Maps.Plugins.Interfaces.Controls), and the application, layout, state sequence, UI registry, menu,
// hot key and layer action panel services (Maps.Plugins.Interfaces.Services). Members whose
// signature names a WPF type are declared only where the services call them through the interface.
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;

namespace Maps.Plugins.Interfaces
{
    public interface IServiceLocator
    {
        T GetService<T>();
    }
}

namespace Maps.Plugins.Interfaces.Controls
{
    /// <summary>A control that a plug-in adds to the host's user interface.</summary>
    public interface IControl
    {
        System.Windows.Controls.Control Control { get; }
    }

    public interface IAction
    {
    }

    public interface IMicroscopeControl : IControl
    {
    }

    /// <summary>The control that shows a workflow step.</summary>
    public interface IWorkflowStepControlContainer : IControl
    {
        Maps.Plugins.Interfaces.Workflow.IWorkflowStep Step { get; }
    }

    /// <summary>A plug-in's menu entry, with its place (path) in the host's menu.</summary>
    public interface IMenuItem
    {
        System.Windows.Controls.Control MenuControl { get; }
        string MenuItemPath { get; }
        Guid PluginGuid { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>What a state sequence hands to its first state.</summary>
    public interface IApplicationData
    {
    }

    public class ApplicationDataEventArgs : EventArgs
    {
        public ApplicationDataEventArgs(IApplicationData data) { Data = data; }

        public IApplicationData Data { get; }
    }

    /// <summary>One step of a guided state sequence; it moves on by raising Next, Prev or Cancel.</summary>
    public interface IApplicationState
    {
        IList<ILayout> Layouts { get; }
        void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo);
        void OnFinish(bool isUndo);
        event EventHandler Next;
        event EventHandler Prev;
        event EventHandler Cancel;
    }

    public interface IApplicationStateSequence
    {
        IList<IApplicationState> States { get; }
        event EventHandler<ApplicationDataEventArgs> WantsToStart;
    }

    public class ApplicationSequenceEventArgs : EventArgs
    {
        public ApplicationSequenceEventArgs(IApplicationStateSequence sequence) { Sequence = sequence; }

        public IApplicationStateSequence Sequence { get; }
    }

    public interface IApplicationService
    {
        event EventHandler Closing;
        event EventHandler Started;
        event EventHandler CurrentProjectChanging;
        event EventHandler CurrentProjectChanged;
        event EventHandler CurrentProjectWillBeSaved;
        event EventHandler CurrentProjectHasBeenSaved;
        event EventHandler CurrentStateChanged;
        event EventHandler<ApplicationSequenceEventArgs> CurrentSequenceChanged;
        event EventHandler<ApplicationSequenceEventArgs> StateSequenceAdded;
        event EventHandler<ApplicationSequenceEventArgs> StateSequenceRemoved;
        IProject CurrentProject { get; }
        Version Version { get; }
        Version PluginInterfaceVersion { get; }
        bool IsOfflineViewer { get; }
        bool IsOfflinePlugin { get; }
        bool IsOnline { get; }
        IApplicationState DefaultState { get; set; }
        IApplicationState CurrentState { get; }
        IApplicationStateSequence CurrentSequence { get; }
        IReadOnlyCollection<IApplicationStateSequence> AvailableSequences { get; }
        void AddStateSequence(IApplicationStateSequence sequence);
        void RemoveStateSequence(IApplicationStateSequence sequence);
        long GetAvailableDiskSpace();
        T GetSettings<T>();
        IPerseusApplication GetApplication();
    }

    /// <summary>Shows or hides the host's panels while a layout begins or finishes.</summary>
    public interface ILayoutPanelsSwitcher
    {
        bool JobControlIsVisible { get; set; }
        bool LiveImagingIsVisible { get; set; }
        bool MainControlsIsExpanded { get; set; }
        bool MainControlsAvailable { get; set; }
        bool MainControlsIsVisible { get; set; }
        bool MainViewerIsVisible { get; set; }
        bool ManualStitchAlignmentIsVisible { get; set; }
        bool MicroscopePanelIsExpanded { get; set; }
        bool WorkflowPanelAvailable { get; set; }
        bool MicroscopePanelIsVisible { get; set; }
        bool SitePanelAllowed { get; set; }
        bool MiniViewerIsVisible { get; set; }
        bool PluginPanelIsVisible { get; set; }
        bool RangeEditPanelIsVisible { get; set; }
        bool ZStackViewerIsVisible { get; set; }
        bool CanChangeProject { get; set; }
        bool RightPanelIsVisible { get; set; }
    }

    public interface ILayout
    {
        void Begin(ILayoutPanelsSwitcher switcher);
        void Finish(ILayoutPanelsSwitcher switcher);
    }

    public interface ILayoutService
    {
        void ProceedToLayout(ILayout layout);
        void ReturnFromLayout(ILayout layout);
        void SwitchToLayout(ILayout layout);
        void SwitchToHistoricPermittedLayout();
        void AddToPermittedLayouts(IList<ILayout> layouts);
        void RemoveFromPermittedLayouts(IList<ILayout> layouts);
        bool CanChangeProject { get; set; }
        IList<ILayout> PermittedLayouts { get; }
        ILayout ActualLayout { get; }
        ILayout DefaultLayout { get; set; }
        ILayout RightPanelLayout { get; set; }
        ILayout FineAlignmentLayout { get; set; }
        ILayout ManualStitchAlignmentLayout { get; set; }
        ILayout LiveImagingLayout { get; set; }
        ILayout ZStackViewerLayout { get; set; }
        ILayout VolumeScopeLayout { get; set; }
        bool TilesXYLocked { get; set; }
        bool TileHFWLocked { get; set; }
        bool TotalHFWLocked { get; set; }
        bool MainControlsIsExpanded { get; set; }
        bool MainControlsAvailable { get; set; }
        bool MicroscopePanelIsExpanded { get; set; }
        bool SitePanelAllowed { get; set; }
        bool WorkflowPanelAvailable { get; set; }
        bool AllowMicroscopeControls { get; }
    }

    /// <summary>Takes the controls and actions that plug-ins add to the host's user interface.</summary>
    public interface IUIPopulationService
    {
        void AddControl(IControl control);
        void AddAction(IAction action);
    }

    public interface IMenuPopulationService
    {
        void UnregisterMenuAddon(string menuName, Guid pluginGuid);
    }

    public interface IApplicationHotKeysService
    {
        bool IsKeyPressed(Key key);
    }

    public interface ILayerActionList
    {
        string DisplayName { get; }
        void AddLayer(ILayer layer);
        void RemoveLayer(ILayer layer);
        void ForceUpdate();
    }

    public interface ILayerActionPanelService
    {
        event EventHandler<bool> PanelOpenRequestedChanged;
        bool PanelOpenRequested { get; }
        ILayer SelectedLayer { get; set; }
        ILayerActionList SelectedList { get; set; }
        event EventHandler<LayerEventArgs> SelectedLayerChanged;
        event EventHandler<EventArgs<ILayerActionList>> SelectedListChanged;
        ILayerActionList AddList(ILayerGroup layerGroup, string listName = null, Predicate<ILayer> filter = null, bool recursive = false);
        ILayerActionList AddList(string listName, Predicate<ILayer> filter);
        ILayerActionList AddList(string listName, IList<ILayer> layers = null);
        void RequestClosePanel();
        void RequestOpenPanel();
    }

    /// <summary>A plug-in's per-tile-layer data cache.</summary>
    public interface ITileLayerDataCache<T>
    {
    }
}
