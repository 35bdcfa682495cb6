/*
 * Holds one keyed group of items as an observable collection that can also serve as an IGrouping.
 * Items are either added once by the second constructor or reconciled later through Update, which
 * calls UpdateFrom with an item equality function that defaults to reference equality. The group's
 * label comes from a caller-supplied function and falls back to the base ToString.
 */
using System;
using Zalrevel.Helpers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ShockLinkApp.ViewUtils
{
    public class GroupOfItems<TKey, TItem> : ObservableCollection<TItem>, IGrouping<TKey, TItem>, IKeyStringable
    {
        private Func<GroupOfItems<TKey, TItem>, string> ToStringFunction { get; }
        
        /// <summary>
        /// Reference equality is the default; the second constructor never replaces it, so groups
        /// built that way always use it.
        /// </summary>
        private Func<TItem, TItem, bool> ItemEqualsFunction { get; } = (item1, item2) => ReferenceEquals(item1, item2);

        public GroupOfItems(
            TKey key, 
            Func<GroupOfItems<TKey, TItem>, string> toStringFunction,
            Func<TItem, TItem, bool> itemEqualsFunction = null)
        {
            ToStringFunction = toStringFunction;
            Key = key;
            if (itemEqualsFunction != null) ItemEqualsFunction = itemEqualsFunction;
        }
        
        public GroupOfItems(
            TKey key,
            IEnumerable<TItem> items,
            Func<GroupOfItems<TKey, TItem>, string> toStringFunction)
        {
            ToStringFunction = toStringFunction;
            Key = key;
            foreach (var item in items) Add(item);
        }
        
        public void Update(IList<TItem> updatedItems) => this.UpdateFrom(updatedItems, ItemEqualsFunction);

        public TKey Key { get; }

        /// <summary>
        /// With no label function, this falls back to the collection's default ToString.
        /// </summary>
        public override string ToString() => ToStringFunction?.Invoke(this) ?? base.ToString();

        public string KeyAsString => ToStringFunction?.Invoke(this) ?? base.ToString();
    }
}
