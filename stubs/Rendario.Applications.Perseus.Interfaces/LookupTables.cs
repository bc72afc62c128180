// Stand-in for the host's lookup table service (Rendario.Applications.Perseus.Interfaces.Services): gives
// the name of a Leica channel's lookup table; it makes and keeps no table.
namespace Rendario.Applications.Perseus.Interfaces.Services
{
    public interface ILookupTableService
    {
        string CreateLeicaLUTName(string lutName, int resolution);
    }

    public class LookupTableService : ILookupTableService
    {
        /// <summary>"Leica " with the LUT's name and the channel's bits, e.g. "Leica Green 12bit".</summary>
        public string CreateLeicaLUTName(string lutName, int resolution) => $"Leica {lutName} {resolution}bit";
    }
}
