using System;
using System.Collections.Generic;

namespace ImageClasses
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Gets the element in the given sequence with maximal image.
        /// </summary>
        /// <typeparam name="T">The element type</typeparam>
        /// <typeparam name="K">The image type</typeparam>
        /// <param name="source">The sequence source</param>
        /// <param name="map">The image mapping defintion</param>
        /// <param name="comparer">An optional image sequence</param>
        /// <returns>The element in the given sequence with maximal image</returns>
        public static T ArgMax<T, K>(this IEnumerable<T> source, Func<T, K> map, IComparer<K> comparer = null)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (map == null) throw new ArgumentNullException("map");

            var maxElem = default(T);
            var maxKey = default(K);
            var first = true;

            if (comparer == null) comparer = Comparer<K>.Default;

            foreach (var elem in source)
            {
                // map runs once per element, and source is enumerated only once.
                var key = map(elem);
                // The first element always seeds the maximum, because seeding with default(K)
                // would fail: for keys -3 and -1, neither exceeds 0. Strict > keeps the earliest
                // element among equal keys.
                if (first || comparer.Compare(key, maxKey) > 0)
                {
                    first = false;
                    maxKey = key;
                    maxElem = elem;
                }
            }

            // An empty sequence throws instead of returning default(T), which could equal a real
            // element.
            if (first) throw new ArgumentException("Can't compute ArgMax on empty sequence.", "source");
            return maxElem;
        }

        /// <summary>
        /// Gets the element in the given sequence with minimal image.
        /// </summary>
        /// <typeparam name="T">The element type</typeparam>
        /// <typeparam name="K">The image type</typeparam>
        /// <param name="source">The sequence source</param>
        /// <param name="map">The image mapping defintion</param>
        /// <param name="comparer">An optional image sequence</param>
        /// <returns>The element in the given sequence with minimal image</returns>
        public static T ArgMin<T, K>(this IEnumerable<T> source, Func<T, K> map, IComparer<K> comparer = null)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (map == null) throw new ArgumentNullException("map");

            var minElem = default(T);
            var minKey = default(K);
            var first = true;

            if (comparer == null) comparer = Comparer<K>.Default;

            foreach (var elem in source)
            {
                var key = map(elem);
                // The first element always seeds the minimum rather than default(K). Strict <
                // keeps the earliest element among equal keys.
                if (first || comparer.Compare(key, minKey) < 0)
                {
                    first = false;
                    minKey = key;
                    minElem = elem;
                }
            }

            if (first) throw new ArgumentException("Can't compute ArgMin on empty sequence.", "source");
            return minElem;
        }
    }
}
