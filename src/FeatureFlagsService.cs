/*
 * Keeps the set of enabled feature flags in a list, where SetFeature adds a flag and IsFeatureSet
 * reports whether it has been added.
 */
using Maps.Plugins.Interfaces.Services;
using System.Collections.Generic;

namespace Maps.Plugins.Services
{
    public class FeatureFlagsService : IFeatureFlagsService
    {
        List<FeatureFlag> activeFeatures = new List<FeatureFlag>();

        public bool IsFeatureSet(FeatureFlag feature)
        {
            return activeFeatures.Contains(feature);
        }

        public void SetFeature(FeatureFlag feature)
        {
            // The Contains check keeps each flag in the list at most once, and this class offers
            // no way to remove one.
            if (!activeFeatures.Contains(feature))
            {
                activeFeatures.Add(feature);
            }
        }
    }
}
