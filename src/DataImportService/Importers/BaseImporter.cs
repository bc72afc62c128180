namespace Maps.Plugins.Services.DataImportService.Importers
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;

    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Project;

    using Maps.Common.Services;
    using Maps.Common.Utils;
    using Maps.Licensing.Interfaces;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;

    /// <summary>
    /// This is a Base class for importers being build as the core Microscope doesn't
    /// provide a functionality for image loading through Common.Importing.BaseImporter
    /// as it was conceived and buuilt for importing data from single user session only.
    /// Firstly it uses a static field/singleton state and secondly while loading project tree information
    /// </summary>
    public abstract class BaseImporter
    {
        #region Protected
        protected IProjectService projectService
        {
            get { return MapsServices.GetService<IProjectService>(); }
        }

        protected ILayersManagerService layersManagerService => 
            MapsServices.GetService<ILayersManagerService>();

        protected IApplicationService applicationService => 
            MapsServices.GetService<IApplicationService>();

        protected ILicenseService licenseService => 
            MapsServices.GetService<ILicenseService>();

        protected Rendario.Applications.Perseus.Project.ILayerGroup targetGroup;

        protected void InitializeTargetGroup(Maps.Plugins.Interfaces.ILayerGroup layerGroup)
        {
            // Null when the layer is missing or not a group, since the cast uses as.
            this.targetGroup = this.projectService.CurrentProject.FindLayer(layerGroup.Guid) as Rendario.Applications.Perseus.Project.ILayerGroup;
        }

        protected void AssignUniqueNameToLayer(ImageLayerBase imageLayer)
        {
            this.projectService.CurrentProject.AssignUniqueLayerName(this.targetGroup, imageLayer, true);
        }

        protected string AssignLayerName(
            string filename, 
            Dictionary<string, string> preferedLayerNames, 
            ImageFileHelper imageFileHelper, 
            int seriesId)
        {
            // seriesId must be a valid index into SeriesNames, or this throws before any fallback.
            var seriesName = imageFileHelper.SeriesNames[seriesId];

            // If we have a nicer layer name "offered" we are using the provided one.
            if (preferedLayerNames != null && preferedLayerNames.ContainsKey(filename))
            {
                // The preferred name replaces the file path, and only shapes the fallback name
                // when the series has no name.
                filename = preferedLayerNames[filename];
            }

            if (string.IsNullOrEmpty(seriesName))
            {
                var originalFilename = Path.GetFileNameWithoutExtension(filename);
                // With several series the index is appended, e.g. "scan.tif" with series 2 gives
                // "scan - series 2".
                seriesName = imageFileHelper.SeriesNames.Count <= 1 ? originalFilename : $"{originalFilename} - series {seriesId}";
            }

            // https://stackoverflow.com/questions/42995330/why-is-system-path-directoryseparatorchar-a-with-linux
            // This might fail in a cross platform environment, in wich case
            // https://stackoverflow.com/questions/23177958/in-net-is-there-a-platform-agnostic-way-to-get-invalid-characters-for-file-name
            // could be a possible solution.
            var invalidPathChars = new string(Path.GetInvalidPathChars());
            string regexPattern = invalidPathChars + Path.AltDirectorySeparatorChar + Path.DirectorySeparatorChar;
            // Escaping keeps characters such as backslash literal inside the character class.
            var invalidPathRegex = new Regex("[" + Regex.Escape(regexPattern) + "]");
            // Each invalid or separator character becomes a dash, e.g. "a/b" gives "a-b".
            seriesName = invalidPathRegex.Replace(seriesName, "-");

            return seriesName;
        }

        protected void StartImportLogEntry(List<string> importingFiles, string importerName)
        {
            // One log entry lists every file on its own line.
            string logstring = "Importing the following files with the " + importerName + ".\n\n";
            foreach (string file in importingFiles)
            {
                logstring += file + "\n";
            }
            Log.Info(logstring);
        }
        #endregion
    }
}
