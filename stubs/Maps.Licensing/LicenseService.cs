// Stand-in for the licence server's client (Maps.Licensing): there is no licence here, so it
// refuses every check. It makes no key and nothing can pass it.
using Maps.Licensing.Interfaces;

namespace Maps.Licensing
{
    public class LicenseService : ILicenseService
    {
        public bool IsInternal => false;

        public bool IsInternalLicenseAvailable => false;

        public ILicense GetLicense(LicenseOptionName option) => new License();

        private class License : ILicense
        {
            public bool IsActivated => false;
        }
    }
}
