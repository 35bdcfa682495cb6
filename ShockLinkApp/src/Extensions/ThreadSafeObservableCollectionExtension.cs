using System.Collections;
using Xamarin.Forms;

namespace ShockLinkApp.Extensions
{
    /// <summary>
    /// Extension methods for allowing multithreaded observable collections
    /// </summary>
    public static class ThreadSafeObservableCollectionExtension
    {
        /// <summary>
        /// Disables collection synchronization for the given enumerable collection. The collection should be changed on the UI thread only.
        /// </summary>
        /// <param name="collection">the thread safe observable collection to mark up for synchronization</param>
        public static void DisableCollectionSynchronization(this IEnumerable collection)
        {
            BindingBase.DisableCollectionSynchronization(collection);
        }

        /// <summary>
        /// Enables collection synchronization for a collection that can be changed on the UI thread and a background thread at the same time. The collection will be locked each time it is changed via the UI or the background thread.
        /// </summary>
        /// <param name="collection">the thread safe observable collection to mark up for synchronization</param>
        public static void EnableCollectionSynchronization(this IEnumerable collection)
        {
            BindingBase.EnableCollectionSynchronization(collection, null, ObservableCollectionCallback);
        }

        /// <summary>
        /// Locks on the collection itself, so the UI thread and a background thread take turns on
        /// each read and write. Other code that changes the collection must lock the same object.
        /// </summary>
        private static void ObservableCollectionCallback(IEnumerable collection, object context, System.Action accessMethod, bool writeaccess)
        {
            lock (collection)
            {
                accessMethod?.Invoke();
            }
        }
    }
}
