/*
 * Returns an element's InnerText, which joins all descendant text, so it never fails. An empty
 * element yields an empty string, and a missing element is handled by the service before this
 * reader runs.
 */
using System.Xml;

using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class StringReader : ZenvetoDataValueReaderBase<string>
    {
        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            SetValue(xmlNode.InnerText);
            return true;
        }
    }
}
