/*
 * Keeps a registry of named post-acquisition callbacks, grouped by plugin GUID. Registering and
 * unregistering change the registry and raise PostAcquisitionActivationChanged.
 * NotifyPostAcquisitionActivationChanged lets callers raise the same event without changing the
 * registry. Readers fetch a plugin's callbacks by GUID. Each name must be unique within a plugin,
 * but the same name may appear under different plugins.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Interfaces.Services.JobControl;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.JobControl;

namespace Maps.Plugins.Services.JobControl
{
    public class JobControlPostAcquisitionService : IJobControlPostAcquisitionService, IJobControlPostAcquisitionContainerService
    {
        #region Fields

        /// <summary>
        /// Outer key is the plugin GUID, inner key the process name. An inner dictionary is created
        /// on first registration for a plugin and is kept even after its last entry is
        /// unregistered.
        /// </summary>
        private Dictionary<Guid, Dictionary<string, Func<bool?, bool>>> postAcquisitionActions;

        #endregion

        #region Events

        public event EventHandler<PostAcquisitionEventArgs> PostAcquisitionActivationChanged;

        #endregion

        public JobControlPostAcquisitionService()
        {
            postAcquisitionActions = new Dictionary<Guid, Dictionary<string, Func<bool?, bool>>>();
        }

        /// <summary>
        /// For an unknown plugin this returns a fresh empty dictionary that is not stored, so
        /// adding to it registers nothing. For a known plugin it returns the stored inner
        /// dictionary itself, so changes made through it alter the registry.
        /// </summary>
        public Dictionary<string, Func<bool?, bool>> GetPostAcquisitionActions(Guid pluginGuid)
        {
            if (!postAcquisitionActions.ContainsKey(pluginGuid))
            {
                return new Dictionary<string, Func<bool?, bool>>();
            }
            return postAcquisitionActions[pluginGuid];
        }

        public void RegisterPostAcquisition(string postAcquisitionProcessName, Guid pluginGuid,
            Func<bool?, bool> postProcessingActivationCallback)
        {
            Dictionary<string, Func<bool?, bool>> postProcessSteps;
            // The plugin's inner dictionary is created and stored before the duplicate check, so a
            // throwing call still leaves that plugin's entry in place.
            if (!postAcquisitionActions.TryGetValue(pluginGuid, out postProcessSteps))
            {
                postProcessSteps =
                    postAcquisitionActions[pluginGuid] = new Dictionary<string, Func<bool?, bool>>();
            }

            // A second registration with the same name under the same plugin throws and leaves the
            // existing callback untouched, so callers must unregister first to replace one.
            if (postProcessSteps.ContainsKey(postAcquisitionProcessName))
            {
                throw new InvalidOperationException("A post acquisition with the same plugin GUID and name exists.");
            }

            postProcessSteps.Add(postAcquisitionProcessName, postProcessingActivationCallback);

            PostAcquisitionActivationChanged?.Invoke(this, new PostAcquisitionEventArgs(postAcquisitionProcessName, pluginGuid));
        }

        public void NotifyPostAcquisitionActivationChanged(PostAcquisitionEventArgs postAcquisitionEventArgs)
        {
            PostAcquisitionActivationChanged?.Invoke(this, postAcquisitionEventArgs);
        }

        public void UnregisterPostAcquisition(string postAcquisitionProcessName, Guid pluginGuid)
        {
            // Unknown plugins or names are ignored silently, and the event is raised only when an
            // entry was actually removed.
            if (postAcquisitionActions.ContainsKey(pluginGuid))
            {
                if (postAcquisitionActions[pluginGuid].ContainsKey(postAcquisitionProcessName))
                {
                    postAcquisitionActions[pluginGuid].Remove(postAcquisitionProcessName);

                    PostAcquisitionActivationChanged?.Invoke(this,
                        new PostAcquisitionEventArgs(postAcquisitionProcessName, pluginGuid));
                }
            }
        }
    }
}
