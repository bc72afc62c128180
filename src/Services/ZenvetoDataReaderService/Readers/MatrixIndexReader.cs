/*
 * Builds a matrix index from optional Row, Column, Channel, Plane and TimeFrame children; each
 * missing or unreadable child counts as 0, so the read always succeeds.
 */
using System.Xml;

using Maps.Common.Utils.ZenvetoImageMatrix;
using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class MatrixIndexReader : ZenvetoDataValueReaderBase<ZenvetoMatrixIndex>
    {
        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            ResetValue();

            int row = Read<int>("Row", xmlNode, context, 0);
            int column = Read<int>("Column", xmlNode, context, 0);
            int channel = Read<int>("Channel", xmlNode, context, 0);
            int plane = Read("Plane", xmlNode, context, 0);
            int timeFrame = Read<int>("TimeFrame", xmlNode, context, 0);

            // The constructor takes plane before channel. For example, Row 2 and Channel 1 with
            // the rest absent becomes (2, 0, 0, 1, 0).
            SetValue(new ZenvetoMatrixIndex(row, column, plane, channel, timeFrame));

            return true;
        }
    }
}
