/*
 * Declares internal IGrouping, IOrderedEnumerable and ILookup interfaces inside the System.Linq
 * namespace; being internal, they are visible only within this assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Linq
{
  internal interface IGrouping<TKey, TElement> : System.Collections.Generic.IEnumerable<TElement>, System.Collections.IEnumerable
  {
    TKey Key { get; }
  }

  internal interface IOrderedEnumerable<TElement> : System.Collections.Generic.IEnumerable<TElement>, System.Collections.IEnumerable
  {
    /// <summary>
    /// Takes a key selector, a comparer and a direction flag and returns another ordered sequence,
    /// so sort keys can be chained.
    /// </summary>
    IOrderedEnumerable<TElement> CreateOrderedEnumerable<TKey>(Func<TElement, TKey> keySelector, System.Collections.Generic.IComparer<TKey> comparer, bool descending);
  }

  internal interface ILookup<TKey, TElement> : System.Collections.Generic.IEnumerable<IGrouping<TKey, TElement>>, System.Collections.IEnumerable
  {
    bool Contains(TKey key);

    int Count { get; }
    /// <summary>
    /// Indexer yields the elements stored under one key, and Count is an integer total.
    /// </summary>
    System.Collections.Generic.IEnumerable<TElement> this[TKey key] { get; }
  }
}
