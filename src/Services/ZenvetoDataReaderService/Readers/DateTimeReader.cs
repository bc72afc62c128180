/*
 * Parses an element's text with DateTime.TryParse, which follows the thread's current culture;
 * during the service's Read that is the invariant culture, which decides day and month order in
 * ambiguous text.
 */
using System;
using System.Xml;

using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class DateTimeReader : ZenvetoDataValueReaderBase<DateTime>
    {
        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            ResetValue();

            DateTime value;
            if (DateTime.TryParse(xmlNode.InnerText, out value))
            {
                SetValue(value);
                return true;
            }

            return false;
        }
    }
}
