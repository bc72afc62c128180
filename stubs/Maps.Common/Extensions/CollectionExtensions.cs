// Stand-in for the Maps common library's collection extensions (Maps.Common.Extensions).
using System.Collections.Generic;

namespace Maps.Common.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>Adds every item of source to target, in order.</summary>
        public static void CopyTo<T>(this IEnumerable<T> source, ICollection<T> target)
        {
            foreach (var item in source)
                target.Add(item);
        }
    }
}
