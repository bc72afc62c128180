// Stand-in for WpfTranslationLibrary (served by no registry): looks a uid up in the string table it
// is given and formats the arguments into the text found; an unknown uid is returned as it is.
using System.Collections.Generic;

namespace WpfTranslationLibrary
{
    public static class TranslationViewModel
    {
        public static IDictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();

        public static string Translate(string uid, params object[] args) =>
            Strings.TryGetValue(uid, out var text) ? string.Format(text, args ?? new object[0]) : uid;
    }
}
