/*
 * Records the series ids that make up one image layer, with the layer's x and y bounds held as
 * Length values.
 */
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Services.DataImportService.Importers
{
    class ImportImageLayerDetails
    {
        public List<int> seriesIds = new List<int>();
        public Length xMin;
        public Length xMax;
        public Length yMin;
        public Length yMax;

    }
}
