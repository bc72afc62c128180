using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

using IO = System.IO;

namespace Maps.Plugins.Services
{
	/// <summary>
	/// Implementation of the IHolderDefinitonManager interface.
	/// </summary>
	public class HolderDefinitionService : IHolderDefinitonManager
	{
		/// <summary>
		/// Directory name when storing holder definitions in project holder directory
		/// </summary>
		private const string ProjectHolderStorageDirectoryName = "StoredDefinitions";

		private IPluginContainer pluginContainer;
		private string appDataFolderPath;

		private IDialogService dialogService
		{
			get
			{
				return MapsServices.GetService<IDialogService>();
			}
		}

		private IHolderManagerService holderManagerService
		{
			get
			{
				return MapsServices.GetService<IHolderManagerService>();
			}
		}

		private IHolderServiceInternal holderService
		{
			get
			{
				return MapsServices.GetService<IHolderServiceInternal>();
			}
		}

		/// <summary>
		/// Creates a new holder definition manager
		/// </summary>
		/// <param name="appDataPath">path of the application data folder [required]</param>
		public HolderDefinitionService(string appDataPath)
		{
			this.appDataFolderPath = appDataPath;
		}

		/// <summary>
		/// Initializes the holder definition manager
		/// </summary>
		/// <param name="pluginContainer">plugin manager</param>
		public void Initialize(IPluginContainer pluginContainer)
		{
			this.pluginContainer = pluginContainer;
		}

		/// <summary>
		/// Load definition using current(first available) Holder Provider. Exception logged if error occured.
		/// </summary>
		/// <param name="projectPath">path of the project where the data is stored.</param>
		/// <param name="holderInfo">Holder Info</param>		
		/// <returns>
		/// HolderDefinition or null if not found.
		/// </returns>
		public IHolderDefinition LoadPluginHolderDefinition(string projectPath, IHolderInfo holderInfo)
		{
			var currentProvider = this.pluginContainer.GetCurrentService<IHolderProvider>();
			if (currentProvider != null)
			{
				return this.LoadPluginHolderDefinition(projectPath, holderInfo, currentProvider.PluginGuid);
			}
			return null;
		}

		/// <summary>
		/// Load holder definition for Holder Provider. Exception logged if error occured.
		/// </summary>
		/// <param name="projectPath">path of the project where the data is stored.</param>
		/// <param name="holderInfo">Holder Info</param>
		/// <param name="pluginGuid">Holder Provider plugin guid</param>		
		/// <returns>
		/// HolderDefinition or null if not found.
		/// </returns>
		public IHolderDefinition LoadPluginHolderDefinition(string projectPath, IHolderInfo holderInfo, Guid pluginGuid)
		{
			IHolderDefinition result = null;
			try
			{
				string pluginStoragePath = this.DetermineProjectHolderPluginStoragePath(projectPath, pluginGuid);
				// The provider is looked up by guid among all registered providers, not only the
				// current one. An unknown guid returns null without any error.
				var provider = pluginContainer.GetServices<IHolderProvider>().FirstOrDefault(it => it.PluginGuid == pluginGuid);
				if (provider != null)
				{
					result = provider.GetHolderDefinition(holderInfo, pluginStoragePath);
				}
			}
			catch (Exception ex)
			{
				string unableToLoad = String.Format("Cannot load definition of holder '{0}' for plugin {1}. \r\nError:\r\n{2}",
					holderInfo.Name, pluginGuid, ex.Message);

				Log.Error(unableToLoad, ex);
				// Errors are shown to the user when a dialog service is available; otherwise they
				// are rethrown, so callers without a UI see the original exception.
				if (this.dialogService != null)
				{
					this.dialogService.ShowMessage("Holder definition", unableToLoad, MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Error);
				}
				else
				{
					throw;
				}
			}

			return result;
		}

		/// <summary>
		/// Save definitions for holder for all holder providers.
		/// </summary>
		/// <param name="holderInfo">Holder Info</param>
		/// <param name="projectPath">path of the project where the data is stored.</param>
		public void SavePluginHolderDefinitions(IHolderInfo holderInfo, string projectPath)
		{
			// Every registered provider re-saves its definition, which is read from and written
			// back to its own guid-named folder under the project holder path. A provider that
			// returns null is skipped.
			foreach (var provider in pluginContainer.GetServices<IHolderProvider>())
			{
				string pluginStoragePath = this.DetermineProjectHolderPluginStoragePath(projectPath, provider.PluginGuid);
				try
				{
					var holderDefinitionMaster = provider.GetHolderDefinition(holderInfo, pluginStoragePath);

					if (holderDefinitionMaster != null)
					{
						this.SavePluginHolderDefinition(projectPath, holderInfo, provider, holderDefinitionMaster);
					}
				}
				catch (Exception ex)
				{
					var unableToLoadSave = string.Format("Cannot load and store  definition of holder '{0}' for plugin {1}.\r\n" +
						"Error:\r\n{2}", holderInfo.Name, provider.PluginGuid, ex.Message);

					Log.Error(unableToLoadSave, ex);

					if (this.dialogService != null)
					{
						this.dialogService.ShowMessage("Holder definition", unableToLoadSave, MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Error);
					}
					else
					{
						// Without a dialog service the error stops the loop, so later providers
						// are not saved; with a dialog service each failure is shown and the loop
						// goes on.
						throw new Exception(unableToLoadSave, ex);
					}
				}
			}
		}

		/// <summary>
		/// Save holder definition for plugins.
		/// </summary>
		/// <param name="projectPath">path of the project where the data is stored.</param>
		/// <param name="holderInfo">Holder Info</param>
		/// <param name="pluginHolderProvider">holder provider</param>
		/// <param name="pluginHolderDefinition">holder definition</param>
		public void SavePluginHolderDefinition(string projectPath, IHolderInfo holderInfo, IHolderProvider pluginHolderProvider, IHolderDefinition pluginHolderDefinition)
		{
			string pluginStoragePath = this.DetermineProjectHolderPluginStoragePath(projectPath, pluginHolderProvider.PluginGuid);
			// The provider folder is created first because providers write into it and may expect
			// it to exist.
			EnsureDirectoryExists(pluginStoragePath);
			pluginHolderProvider.SaveHolderDefinition(holderInfo, pluginHolderDefinition, pluginStoragePath);
		}

		/// <summary>
		/// Load the local calibration for a plugin
		/// </summary>
		/// <param name="holderInfo">Holder Info</param>
		/// <param name="pluginGuid">plugin's guid</param>
		/// <returns>
		/// Holder definition or null if not found.
		/// </returns>
		public IHolderDefinition LoadPluginLocalCalibration(IHolderInfo holderInfo, Guid pluginGuid)
		{
			var provider = this.pluginContainer.GetServices<IHolderProvider>().FirstOrDefault(it => it.PluginGuid == pluginGuid);
			return LoadPluginLocalCalibration(holderInfo, provider);
		}

		/// <summary>
		/// Load the local calibration for a current (fisrt available) plugin
		/// </summary>
		/// <param name="holderInfo">Holder Info</param>
		/// <returns>
		/// Holder definition or null if not found.
		/// </returns>
		public IHolderDefinition LoadPluginLocalCalibration(IHolderInfo holderInfo)
		{
			var currentPluginProvider = this.pluginContainer.GetCurrentService<IHolderProvider>();
			return LoadPluginLocalCalibration(holderInfo, currentPluginProvider);
		}

		/// <summary>
		/// Save the local calibration for current(first available) holder definition provider
		/// </summary>
		/// <param name="holderInfo">Holder Info</param>
		/// <param name="pluginHolderDefinition">holder definition to save</param>
		public void SavePluginLocalCalibration(IHolderInfo holderInfo, IHolderDefinition pluginHolderDefinition)
		{
			var currentPluginProvider = this.pluginContainer.GetCurrentService<IHolderProvider>();
			if (currentPluginProvider != null)
			{
				SavePluginLocalCalibration(holderInfo, pluginHolderDefinition, currentPluginProvider);
			}
		}

		/// <summary>
		/// Save the local calibration for holder definition provider
		/// </summary>
		/// <param name="holderInfo">Holder Info</param>
		/// <param name="pluginHolderDefinition">holder definition to save</param>
		/// <param name="pluginGuid">plugin's guid</param>
		public void SavePluginLocalCalibration(IHolderInfo holderInfo, IHolderDefinition pluginHolderDefinition, Guid pluginGuid)
		{
			var provider = this.pluginContainer.GetServices<IHolderProvider>().FirstOrDefault(it => it.PluginGuid == pluginGuid);

			if (provider != null)
			{
				SavePluginLocalCalibration(holderInfo, pluginHolderDefinition, provider);
			}
		}

		/// <summary>
		/// Delete local calibration for the current(first available) plugin
		/// </summary>
		/// <param name="holderInfo">Holder Info</param>
		public void DeletePluginLocalCalibration(IHolderInfo holderInfo)
		{
			var currentHolderProvider = this.pluginContainer.GetCurrentService<IHolderProvider>();
			if (currentHolderProvider != null)
			{
				var filePath = this.holderManagerService.DeterminePluginCalibrationFilePath(holderInfo, currentHolderProvider);

				if (IO.File.Exists(filePath))
				{
					IO.File.Delete(filePath);
				}
			}
		}

		/// <summary>
		/// Save the local offset for current(first available) holder definition provider
		/// </summary>
		/// <param name="holderInfo">Holder Info</param>
		/// <param name="offsetMatrix">offset matrix</param>
		public void SaveLocalOffset(IHolderInfo holderInfo, Matrix offsetMatrix)
		{
			var currentPluginProvider = this.pluginContainer.GetCurrentService<IHolderProvider>();

			if (currentPluginProvider != null)
			{
				var path = this.holderManagerService.DeterminePluginOffsetFilePath(holderInfo, currentPluginProvider);
				EnsureDirectoryExists(IO.Path.GetDirectoryName(path));
				// Only the name, the guid and a copy of the offset matrix are stored; the copy
				// keeps later changes to the caller's matrix out of the saved definition.
				var definition = new HolderDefinition(holderInfo.Name, holderInfo.HolderGuid) { LocalOffsetMatrix = offsetMatrix.Clone() };

				this.holderManagerService.SaveDefinition(definition, path);
			}
		}

		/// <summary>
		/// Load the local offset for the current(first available) holder definition provider
		/// </summary>
		/// <param name="holderInfo">Holder Info</param>
		/// <returns>
		/// Matrix offset or null if not found.
		/// </returns>
		public Matrix? LoadLocalOffset(IHolderInfo holderInfo)
		{
			var currentPluginProvider = this.pluginContainer.GetCurrentService<IHolderProvider>();

			if (currentPluginProvider != null)
			{
				var path = this.holderManagerService.DeterminePluginOffsetFilePath(holderInfo, currentPluginProvider);

				if (IO.File.Exists(path))
				{
					var definition = this.holderManagerService.LoadHolderDefinition(path);
					// This returns whatever offset the stored definition holds, which may itself
					// be null.
					return definition.LocalOffsetMatrix;
				}
			}

			return null;
		}

		/// <summary>
		/// Delete the local offset for the current(first available) holder definition provider
		/// </summary>
		/// <param name="holderInfo">Holder Info</param>
		public void DeleteLocalOffset(IHolderInfo holderInfo)
		{
			var currentPluginProvider = this.pluginContainer.GetCurrentService<IHolderProvider>();

			if (currentPluginProvider != null)
			{
				var path = this.holderManagerService.DeterminePluginOffsetFilePath(holderInfo, currentPluginProvider);
				if (IO.File.Exists(path))
				{
					IO.File.Delete(path);
				}
			}
		}

		/// <summary>
		/// Remove the holder content (definitions etc)
		/// </summary>
		/// <param name="projectPath">path of the project where the data is stored.</param>
		public void DeleteProjectHolderContent(string projectPath)
		{
			var holderPath = this.holderManagerService.DetermineProjectHolderPath(projectPath);
			// This deletes the whole project holder folder recursively, including the stored
			// definitions of every provider.
			if (IO.Directory.Exists(holderPath))
				IO.Directory.Delete(holderPath, true);
		}

		/// <summary>
		/// Gets a list of holder definition files
		/// </summary>
		/// <returns>
		/// List of holder definition files, never null
		/// </returns>
		public IList<String> GetHolderDefinitionFiles()
		{
			List<String> holderDefinitionFiles = new List<String>();
			foreach (var provider in this.pluginContainer.GetServices<IHolderProvider>())
			{
				// A provider that returns null contributes nothing, so the result list is never
				// null.
				var files = provider.GetHolderDefinitionFiles();
				if (files != null)
				{
					holderDefinitionFiles.AddRange(files);
				}
			}
			return holderDefinitionFiles;
		}

		#region Private methods

		private string DetermineProjectHolderStoragePath(string projectPath)
		{
			return IO.Path.Combine(holderManagerService.DetermineProjectHolderPath(projectPath), HolderDefinitionService.ProjectHolderStorageDirectoryName);
		}

		/// <summary>
		/// The layout is the project holder path, then StoredDefinitions, then the plugin guid.
		/// Each provider has its own folder, so files from different providers never mix.
		/// </summary>
		private string DetermineProjectHolderPluginStoragePath(string projectPath, Guid pluginGuid)
		{
			return IO.Path.Combine(this.DetermineProjectHolderStoragePath(projectPath), pluginGuid.ToString());
		}

		private IO.Stream GetStream(string path, IO.FileMode mode)
		{
			return (IO.File.Exists(path) || (mode != IO.FileMode.Open))
				? new IO.FileStream(path, mode)
				: null;
		}

		private void EnsureDirectoryExists(string path)
		{
			IO.Directory.CreateDirectory(path);
		}

		private IHolderDefinition LoadPluginLocalCalibration(IHolderInfo holderInfo, IHolderProvider pluginHolderProvider)
		{
			IHolderDefinition result = null;

			if (pluginHolderProvider != null)
			{
				var filePath = this.holderManagerService.DeterminePluginCalibrationFilePath(holderInfo, pluginHolderProvider);

				if (IO.File.Exists(filePath))
				{
					try
					{												
						// The file is opened for read and write access but is only read from here.
						using (var stream = new IO.FileStream(filePath, IO.FileMode.Open, IO.FileAccess.ReadWrite))
						{
							try
							{
								result = pluginHolderProvider.GetHolderDefinition(holderInfo, stream);
							}
							catch (Exception ex)
							{
								try
								{
									// Legacy stage calibration deserialization:
									stream.Seek(0, IO.SeekOrigin.Begin);
									result = DataContractSerializer.DeserializeWithBinaryFallback<LocalHolderDefinition>(stream);
								}
								catch
								{
									throw new Exception("Cannot read current or old local calibration.", ex);
								}
							}
						}
					}
					catch (Exception ex)
					{
						// Read failures are only logged, never rethrown, so callers get null and
						// default settings are used.
						Log.Error("Cannot read local calibration. Holder: " + holderInfo.HolderGuid + ", Plugin: " + pluginHolderProvider.PluginGuid, ex);
					}

					// A warning appears only when a calibration file exists but could not be read;
					// a missing file returns null quietly.
					if (result == null)
					{
						this.dialogService?.ShowMessage("Calibration failed", "Local calibration found for the holder, but could not be loaded, probably due to obsolete content. Using default settings instead.", MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Warning);
					}
				}
			}

			return result;
		}

		private void SavePluginLocalCalibration(IHolderInfo holderInfo, IHolderDefinition pluginHolderDefinition, IHolderProvider pluginHolderProvider)
		{
			var filePath = this.holderManagerService.DeterminePluginCalibrationFilePath(holderInfo, pluginHolderProvider);

			EnsureDirectoryExists(IO.Path.GetDirectoryName(filePath));
			// FileMode.Create truncates any existing calibration, so a provider that fails partway
			// through saving can leave a partial file.
			using (var stream = new IO.FileStream(filePath, IO.FileMode.Create))
			{
				pluginHolderProvider.SaveHolderDefinition(holderInfo, pluginHolderDefinition, stream);
			}
		}

		#endregion
	}
}
