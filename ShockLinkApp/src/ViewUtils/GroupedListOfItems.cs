/*
 * Keeps an observable list of groups in step with a flat list of items. Update moves the work to
 * the main thread, where the items are grouped by key. New keys get new groups, groups whose keys
 * still exist are reconciled in place, and groups whose keys disappeared are removed; the groups
 * are then optionally sorted. Unless overridden, labels use the key's ToString, keys compare with
 * Equals, and items compare by reference.
 */
using System;
using Zalrevel.Helpers;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using ShockLinkApp.Extensions;
using Xamarin.Essentials;
using Microsoft.AppCenter.Crashes;
using Zalrevel.Helpers.Logging;

namespace ShockLinkApp.ViewUtils
{
    public class GroupedListOfItems<TKey, TItem> : ObservableCollection<GroupOfItems<TKey, TItem>>
    {
        private Comparison<GroupOfItems<TKey, TItem>> GroupReorderingFunction { get; }
        
        //eliminates overhead of writing in checks for every case
        private Func<GroupOfItems<TKey, TItem>, string> ToStringFunction { get; } = (items) => items.Key?.ToString();
        private Func<TKey, TKey, bool> GroupKeyEqualsFunction { get; } = (key1, key2) => Equals(key1,key2);
        private Func<TItem, TItem, bool> ItemEqualsFunction { get; } = (item1, item2) => ReferenceEquals(item1, item2);
        /// <summary>
        /// By default every item maps to default(TKey), so all items end up in a single group.
        /// </summary>
        private Func<TItem, TKey> GroupingFunction { get; } = (item => default);
        
        public GroupedListOfItems(
            Func<GroupOfItems<TKey, TItem>, string> toStringFunction = null,
            Func<TItem, TKey> groupingFunction = null,
            Func<TKey, TKey, bool> groupKeyEqualsFunction = null,
            Func<TItem, TItem, bool> itemEqualsFunction = null,
            Comparison<GroupOfItems<TKey, TItem>> groupReorderingFunction = null)
        {
            if (toStringFunction != null)   ToStringFunction = toStringFunction;
            if (groupingFunction != null)    GroupingFunction = groupingFunction;
            if (groupKeyEqualsFunction != null) GroupKeyEqualsFunction = groupKeyEqualsFunction;
            if (itemEqualsFunction != null) ItemEqualsFunction = itemEqualsFunction;
            if (groupReorderingFunction != null) GroupReorderingFunction = groupReorderingFunction;
            
            this.EnableCollectionSynchronization();
        }


        private void UpdateOnMainThread(List<TItem> ungroupedList)
        {
            // The update runs under a lock on this instance, so two updates cannot interleave
            // their changes.
            lock (this)
            {
                try
                {
                    // GroupBy buckets keys by their default equality, while the matching below
                    // uses GroupKeyEqualsFunction.
                    var updatedGroups = ungroupedList
                        .GroupBy(item => GroupingFunction.Invoke(item))
                        .ToList();

                    // All three lists are computed before anything is added or removed, so the
                    // changes below cannot affect which group falls into which list.
                    var newGroups = updatedGroups
                        .Where(updatedGroup => this.Any(existingGroup => GroupKeyEqualsFunction.Invoke(updatedGroup.Key, existingGroup.Key)) == false)
                        .ToList();

                    var modifiedGroups = this
                        .Where(existingGroup => updatedGroups.Any(updatedGroup => GroupKeyEqualsFunction.Invoke(updatedGroup.Key, existingGroup.Key)))
                        .ToList();

                    var groupsToBeDeleted = this
                        .Where(existingGroup => updatedGroups.Any(updatedGroup => GroupKeyEqualsFunction.Invoke(updatedGroup.Key,existingGroup.Key)) == false)
                        .ToList();
                    
                    foreach (var newGroup in newGroups)
                    {
                        var createdGroup = new GroupOfItems<TKey, TItem>(
                            newGroup.Key,
                            ToStringFunction,
                            ItemEqualsFunction);
                        
                        // A new group is filled through the same reconciliation that existing
                        // groups use.
                        createdGroup.Update(newGroup.ToList());
                        
                        Add(createdGroup);
                    }
                    foreach (var groupToBeUpdated in modifiedGroups)
                    {
                        // Single requires exactly one matching updated group; any other count
                        // throws and is handled by the catch below.
                        var updatedGroup = updatedGroups.Single(group => GroupKeyEqualsFunction.Invoke(group.Key, groupToBeUpdated.Key));
                        groupToBeUpdated.Update(updatedGroup.ToList());
                    }
                    foreach (var groupToBeDeleted in groupsToBeDeleted)
                    {
                        Remove(groupToBeDeleted);
                    }
                    
                    if (GroupReorderingFunction != null)
                    {
                        var reorderedList = new List<GroupOfItems<TKey, TItem>>(this);
                        reorderedList.Sort(GroupReorderingFunction);

                        // Puts each sorted group in turn at position i; earlier positions are
                        // already final. Example: [B,A,C] sorted is [A,B,C]; at i=0, A moves from
                        // index 1 to 0, giving [A,B,C], and the remaining moves keep each group
                        // where it is.
                        for (var i = 0; i < reorderedList.Count; i++)
                        {
                            var originalIndex = IndexOf(reorderedList[i]);
                            var newIndex = i;
                            Move(originalIndex, newIndex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and reported to App Center rather than rethrown, so a
                    // failed update can leave the groups only partly changed.
                    Logger.Error(ex);
                    Crashes.TrackError(ex);
                }
            }
        }
        
        public void Update(List<TItem> ungroupedList)
        {
            // On the main thread the update runs at once; otherwise it is queued, so the caller
            // returns first and the list is read later, when the queued call runs.
            if(MainThread.IsMainThread) UpdateOnMainThread(ungroupedList);
            else MainThread.BeginInvokeOnMainThread(() => UpdateOnMainThread(ungroupedList));
        }
    }
}
