// Stand-in for the host's lookup table service (Rendario.Applications.Perseus.Interfaces.Services): makes
// the lookup table of a Leica channel and hands back its name.
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Interfaces.Services
{
    public interface ILookupTableService
    {
        string CreateLeicaLUTName(string lutName, int resolution);
    }

    /// <summary>Keeps each table made: its Leica LUT name and the channel's bits, by table name.</summary>
    public class LookupTableService : ILookupTableService
    {
        public Dictionary<string, KeyValuePair<string, int>> Tables { get; } = new Dictionary<string, KeyValuePair<string, int>>();

        /// <summary>"Leica " with the LUT's name and the channel's bits, e.g. "Leica Green 12bit".</summary>
        public string CreateLeicaLUTName(string lutName, int resolution)
        {
            var name = $"Leica {lutName} {resolution}bit";
            lock (Tables)
                Tables[name] = new KeyValuePair<string, int>(lutName, resolution);
            return name;
        }
    }
}
