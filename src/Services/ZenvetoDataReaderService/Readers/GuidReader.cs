/*
 * Parses an element's text with Guid.TryParse, which accepts the standard forms of 32 hex digits
 * with or without hyphens, braces or parentheses; empty or other text returns false.
 */
using System;
using System.Xml;

using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class GuidReader : ZenvetoDataValueReaderBase<Guid>
    {
        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            ResetValue();

            Guid value;
            if (Guid.TryParse(xmlNode.InnerText, out value))
            {
                SetValue(value);
                return true;
            }

            return false;
        }
    }
}
