// Stand-in for the host application's holder manager (Rendario.Applications.Perseus.HolderManager):
// the holder definitions the host knows, by holder Guid; where holder data lies (the project's holder
// folder; the local calibration and offset files of a holder and plug-in under the program's settings
// folder) and the holder definition files it writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Media;
using System.Xml.Linq;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.HolderManager
{
    /// <summary>A holder's definition as the host keeps it: its name, Guid and local offset.</summary>
    public class HolderDefinition : IHolderDefinition
    {
        public HolderDefinition()
        {
        }

        public HolderDefinition(string name, Guid holderGuid)
        {
            Name = name;
            HolderGuid = holderGuid;
        }

        public string Name { get; set; }
        public Guid HolderGuid { get; set; }
        public Matrix? LocalOffsetMatrix { get; set; }
    }

    public interface IHolderManager
    {
        Dictionary<Guid, HolderDefinition> AvailableHolders { get; }
    }

    /// <summary>The holders the host knows, by holder Guid; the host fills it.</summary>
    public class HolderManager : IHolderManager
    {
        public Dictionary<Guid, HolderDefinition> AvailableHolders { get; } = new Dictionary<Guid, HolderDefinition>();
    }

    /// <summary>A local stage calibration in the form older versions wrote (data contract XML).</summary>
    [DataContract]
    public class LocalHolderDefinition : IHolderDefinition
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public Guid HolderGuid { get; set; }
    }

    public interface IHolderManagerService
    {
        IHolderManager GetHolderManager();
        string DetermineProjectHolderPath(string projectPath);
        string DeterminePluginCalibrationFilePath(IHolderInfo holderInfo, IHolderProvider holderProvider);
        string DeterminePluginOffsetFilePath(IHolderInfo holderInfo, IHolderProvider holderProvider);
        void SaveDefinition(HolderDefinition definition, string path);
        HolderDefinition LoadHolderDefinition(string path);
    }

    public class HolderManagerService : IHolderManagerService
    {
        public const string ProjectHolderFolder = "Holder";
        public const string HoldersFolder = "Holders";

        private readonly string appDataDir;

        public HolderManagerService(string appDataDir)
        {
            this.appDataDir = appDataDir;
        }

        public HolderManager HolderManager { get; } = new HolderManager();

        public IHolderManager GetHolderManager() => HolderManager;

        public string DetermineProjectHolderPath(string projectPath) => Path.Combine(projectPath, ProjectHolderFolder);

        public string DeterminePluginCalibrationFilePath(IHolderInfo holderInfo, IHolderProvider holderProvider) =>
            Path.Combine(appDataDir, HoldersFolder, holderInfo.HolderGuid.ToString(), holderProvider.PluginGuid + ".calibration");

        public string DeterminePluginOffsetFilePath(IHolderInfo holderInfo, IHolderProvider holderProvider) =>
            Path.Combine(appDataDir, HoldersFolder, holderInfo.HolderGuid.ToString(), holderProvider.PluginGuid + ".offset");

        public void SaveDefinition(HolderDefinition definition, string path)
        {
            var root = new XElement("HolderDefinition", new XElement("Name", definition.Name), new XElement("HolderGuid", definition.HolderGuid));
            if (definition.LocalOffsetMatrix is Matrix m)
                root.Add(new XElement("LocalOffsetMatrix", string.Join(" ", new[] { m.M11, m.M12, m.M21, m.M22, m.OffsetX, m.OffsetY }
                    .Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));
            root.Save(path);
        }

        public HolderDefinition LoadHolderDefinition(string path)
        {
            var root = XElement.Load(path);
            var definition = new HolderDefinition((string)root.Element("Name"), Guid.Parse((string)root.Element("HolderGuid")));
            var matrix = (string)root.Element("LocalOffsetMatrix");
            if (matrix != null)
            {
                var v = matrix.Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                definition.LocalOffsetMatrix = new Matrix(v[0], v[1], v[2], v[3], v[4], v[5]);
            }
            return definition;
        }
    }
}
