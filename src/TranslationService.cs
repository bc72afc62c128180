/*
 * Returns the string from the static TranslationViewModel.Translate, called with the given uid and
 * format arguments.
 */
using Maps.Plugins.Interfaces.Services;
using WpfTranslationLibrary;

namespace Maps.Plugins.Services
{
    public class TranslationService : ITranslationService
    {
        public string Translate(string uid, params object[] args)
        {
            return TranslationViewModel.Translate(uid, args);
        }
    }
}
