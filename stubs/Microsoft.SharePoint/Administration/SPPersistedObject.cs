// Stand-in for SharePoint's persisted objects: a product's objects kept in the farm (configuration database),
// found again with SPFarm.GetChild. Not the real product.
using System;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    [Serializable]
    public abstract class SPPersistedObject
    {
        private Guid id = Guid.NewGuid();

        protected SPPersistedObject()
        {
        }

        protected SPPersistedObject(string name, SPPersistedObject parent)
        {
        }

        public virtual Guid Id
        {
            get { return id; }
        }

        /// <summary>Saves the object in the farm.</summary>
        public virtual void Update()
        {
            lock (FarmData.Current.SyncRoot)
            {
                FarmData.Current.PersistedObjects.RemoveAll(o => ((SPPersistedObject)o).Id == Id);
                FarmData.Current.PersistedObjects.Add(this);
            }
        }

        public virtual void Delete()
        {
            lock (FarmData.Current.SyncRoot)
            {
                FarmData.Current.PersistedObjects.RemoveAll(o => ((SPPersistedObject)o).Id == Id);
            }
        }

        /// <summary>The farm's object of that type, or null.</summary>
        internal static T Find<T>() where T : SPPersistedObject
        {
            lock (FarmData.Current.SyncRoot)
            {
                return FarmData.Current.PersistedObjects.OfType<T>().FirstOrDefault();
            }
        }
    }
}
