// Stand-in for the licensing library's contracts (Maps.Licensing.Interfaces): the licence service
// that the services ask before licensed work.
namespace Maps.Licensing.Interfaces
{
    public enum LicenseOptionName { Stitching, HolderManager, PatternDetection }

    public interface ILicense
    {
        bool IsActivated { get; }
    }

    public interface ILicenseService
    {
        /// <summary>True for an internal (in-house) licence.</summary>
        bool IsInternal { get; }

        bool IsInternalLicenseAvailable { get; }

        ILicense GetLicense(LicenseOptionName option);
    }
}
