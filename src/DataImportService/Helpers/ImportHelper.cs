/*
 * Exposes two static 200-millimetre Length limits, MaxImportHfw and MaxImportVfw, for the data
 * import code.
 */
using Rendario.Common.Quantities;
using Rendario.Types;

namespace Maps.Plugins.Services.DataImportService.Helpers
{
    public static class ImportHelper
    {
        public static Length MaxImportHfw = new Length(200, LinearUnit.Millimeters);
        public static Length MaxImportVfw = new Length(200, LinearUnit.Millimeters);  
    }
}
