using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zalrevel.Helpers
{
    public static class CollectionExtensions
    {
        public static T GetOrDefault<T>(this IList<T> list, int index, T defaultValue = default)
            => index >= 0 && index < list.Count ? list[index] : defaultValue;

        /// <summary>
        /// Enqueues the value, then drops the oldest values beyond maxCount.
        /// </summary>
        public static void Enqueue<T>(this ConcurrentQueue<T> queue, T value, int maxCount)
        {
            queue.Enqueue(value);
            while (queue.Count > maxCount && queue.TryDequeue(out _))
            {
            }
        }

        /// <summary>
        /// Makes the list match the source in place: items with no match in the source are removed,
        /// source items with no match in the list are created and inserted at their source index.
        /// </summary>
        public static void UpdateFrom<TSource, TTarget>(this IList<TTarget> list, IEnumerable<TSource> source, Func<TSource, TTarget, bool> areSame, Func<TSource, TTarget> create)
        {
            var sourceItems = source.ToList();
            for (var i = list.Count - 1; i >= 0; i--)
                if (!sourceItems.Any(item => areSame(item, list[i]))) list.RemoveAt(i);
            for (var i = 0; i < sourceItems.Count; i++)
                if (!list.Any(item => areSame(sourceItems[i], item))) list.Insert(Math.Min(i, list.Count), create(sourceItems[i]));
        }

        public static void UpdateFrom<T>(this IList<T> list, IEnumerable<T> source, Func<T, T, bool> areSame)
            => list.UpdateFrom(source, areSame, item => item);

        /// <summary>
        /// Lets a dictionary entry be deconstructed: foreach (var (key, value) in dictionary).
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
