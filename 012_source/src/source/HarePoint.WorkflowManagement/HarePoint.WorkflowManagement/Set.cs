/*
 * Keyed collections. Set<TKey,TVal> keys each item by its GetIdx result, while Set<TVal> uses the
 * item itself as its key. As in KeyedCollection, adding a duplicate key throws.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace HarePoint.WorkflowManagement
{
   /// <summary>
   /// Множество объектов, поддерживающих доступ по ключу.
   /// </summary>
   /// <typeparam name="TKey">Тип ключа.</typeparam>
   /// <typeparam name="TVal">Тип объекта множества.</typeparam>
   public class Set<TKey, TVal> :
      KeyedCollection<TKey, TVal>
      where TVal : IIndexable<TKey>
   {
      public Set()
         : base() { }
      public Set(IEqualityComparer<TKey> comparer)
         : base(comparer) { }
      /// <summary>
      /// The lookup dictionary is created only once the count passes the threshold.
      /// </summary>
      public Set(IEqualityComparer<TKey> comparer, int dictCreationThreshold)
         : base(comparer, dictCreationThreshold) { }
      protected override TKey GetKeyForItem(TVal val)
      {
         return val.GetIdx();
      }
   }

   public class Set<TVal> :
      KeyedCollection<TVal, TVal>
   {
      public Set()
         : base() { }
      public Set(IEqualityComparer<TVal> comparer)
         : base(comparer) { }
      public Set(IEqualityComparer<TVal> comparer, int dictCreationThreshold)
         : base(comparer, dictCreationThreshold) { }
      /// <summary>
      /// The item is its own key, so equal items collide.
      /// </summary>
      protected override TVal GetKeyForItem(TVal val)
      {
         return val;
      }
   }
}
