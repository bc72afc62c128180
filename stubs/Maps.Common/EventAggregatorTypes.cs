// Stand-in for the Maps common library's event aggregator types (Maps.Common.EventAggregatorTypes):
// the importer kinds.
namespace Maps.Common
{
    public static class EventAggregatorTypes
    {
        public enum ImporterType { None, Zenveto, BasicImage, Arctis, Leica, XLEF, DICOM }
    }
}
