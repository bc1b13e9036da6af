// Stand-in for SharePoint's list and item event receivers: their registrations on a list (kept with the list's
// data) and their firing, synchronously on the calling thread unless event firing is off on it. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.SharePoint
{
    public class SPEventReceiverBase
    {
        [ThreadStatic]
        private static bool eventFiringDisabled;

        protected bool EventFiringEnabled
        {
            get { return !eventFiringDisabled; }
            set { eventFiringDisabled = !value; }
        }

        /// <summary>Turns event firing off on this thread (SharePoint 2007's form of EventFiringEnabled = false).</summary>
        protected void DisableEventFiring()
        {
            EventFiringEnabled = false;
        }

        /// <summary>Turns event firing on again on this thread.</summary>
        protected void EnableEventFiring()
        {
            EventFiringEnabled = true;
        }

        /// <summary>
        /// Calls the list's receivers registered for the event, each a new instance, in the order they were added,
        /// unless event firing is off on this thread. A receiver that cancels a "-ing" event stops it: false with
        /// CancelNoError, an SPException with its error message otherwise.
        /// </summary>
        internal static bool Fire(SPList list, SPEventReceiverType type, SPEventPropertiesBase properties)
        {
            if (eventFiringDisabled)
            {
                return true;
            }

            List<EventReceiverData> receivers;
            lock (FarmData.Current.SyncRoot)
            {
                receivers = (list.Data.EventReceivers ?? new List<EventReceiverData>()).Where(r => r.Type == type).ToList();
            }

            foreach (EventReceiverData receiver in receivers)
            {
                properties.EventType = type;
                Call(Create(receiver), type, properties);
                if (properties.Status == SPEventReceiverStatus.CancelNoError && (int)type < 10000)
                {
                    return false;
                }

                if (properties.Status == SPEventReceiverStatus.CancelWithError && (int)type < 10000)
                {
                    throw new SPException(string.IsNullOrEmpty(properties.ErrorMessage) ? "An event receiver has canceled the request." : properties.ErrorMessage);
                }
            }

            return true;
        }

        /// <summary>
        /// The receiver's class, found by its assembly's simple name (version and key aside): among the loaded
        /// assemblies, else loaded by that name; created even where it is not public.
        /// </summary>
        private static SPEventReceiverBase Create(EventReceiverData receiver)
        {
            string name = (receiver.Assembly ?? string.Empty).Split(',')[0].Trim();
            Type type = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.GetType(receiver.Class, false))
                .FirstOrDefault(t => t != null);
            if (type == null)
            {
                try
                {
                    type = Assembly.Load(name).GetType(receiver.Class, false);
                }
                catch (System.IO.IOException)
                {
                }
                catch (BadImageFormatException)
                {
                }
            }

            if (type == null || !typeof(SPEventReceiverBase).IsAssignableFrom(type))
            {
                throw new SPException(string.Format("The event receiver {0} of assembly {1} could not be loaded.", receiver.Class, receiver.Assembly));
            }

            try
            {
                return (SPEventReceiverBase)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private static void Call(SPEventReceiverBase receiver, SPEventReceiverType type, SPEventPropertiesBase properties)
        {
            SPItemEventReceiver item = receiver as SPItemEventReceiver;
            SPListEventReceiver list = receiver as SPListEventReceiver;
            if (item != null && properties is SPItemEventProperties)
            {
                SPItemEventProperties itemProperties = (SPItemEventProperties)properties;
                switch (type)
                {
                    case SPEventReceiverType.ItemAdding:
                        item.ItemAdding(itemProperties);
                        return;
                    case SPEventReceiverType.ItemUpdating:
                        item.ItemUpdating(itemProperties);
                        return;
                    case SPEventReceiverType.ItemDeleting:
                        item.ItemDeleting(itemProperties);
                        return;
                    case SPEventReceiverType.ItemAdded:
                        item.ItemAdded(itemProperties);
                        return;
                    case SPEventReceiverType.ItemUpdated:
                        item.ItemUpdated(itemProperties);
                        return;
                    case SPEventReceiverType.ItemDeleted:
                        item.ItemDeleted(itemProperties);
                        return;
                }
            }

            if (list != null && properties is SPListEventProperties)
            {
                SPListEventProperties listProperties = (SPListEventProperties)properties;
                switch (type)
                {
                    case SPEventReceiverType.FieldAdding:
                        list.FieldAdding(listProperties);
                        return;
                    case SPEventReceiverType.FieldUpdating:
                        list.FieldUpdating(listProperties);
                        return;
                    case SPEventReceiverType.FieldDeleting:
                        list.FieldDeleting(listProperties);
                        return;
                }
            }

            throw new SPException(string.Format("The event receiver {0} does not handle {1} events.", receiver.GetType().FullName, type));
        }
    }

    /// <summary>The events a receiver is registered for, with SharePoint's values ("-ing" below 10000, "-ed" above).</summary>
    public enum SPEventReceiverType
    {
        ItemAdding = 1,
        ItemUpdating = 2,
        ItemDeleting = 3,
        FieldAdding = 101,
        FieldUpdating = 102,
        FieldDeleting = 103,
        ItemAdded = 10001,
        ItemUpdated = 10002,
        ItemDeleted = 10003
    }

    public enum SPEventReceiverStatus
    {
        Continue = 0,
        CancelNoError = 1,
        CancelWithError = 2
    }

    /// <summary>What a receiver is told of an event, and how it answers: its status and error message.</summary>
    public abstract class SPEventPropertiesBase
    {
        public SPEventReceiverType EventType { get; internal set; }

        public SPEventReceiverStatus Status { get; set; }

        /// <summary>Whether the event is canceled: setting it cancels with the error message.</summary>
        public bool Cancel
        {
            get { return Status != SPEventReceiverStatus.Continue; }
            set { Status = value ? SPEventReceiverStatus.CancelWithError : SPEventReceiverStatus.Continue; }
        }

        public string ErrorMessage { get; set; }
    }

    /// <summary>An item event: the item (none while it is being added, nor once deleted) and the values being saved.</summary>
    public class SPItemEventProperties : SPEventPropertiesBase
    {
        private readonly SPList list;
        private readonly Func<SPListItem> item;
        private SPListItem listItem;

        internal SPItemEventProperties(SPList list, int listItemId, Func<SPListItem> item, SPItemEventDataCollection afterProperties)
        {
            this.list = list;
            this.item = item;
            ListItemId = listItemId;
            AfterProperties = afterProperties;
        }

        /// <summary>The values being saved, by internal name; what a "-ing" receiver writes here is saved.</summary>
        public SPItemEventDataCollection AfterProperties { get; private set; }

        /// <summary>The item as saved (a new object of it); null in ItemAdding and ItemDeleted.</summary>
        public SPListItem ListItem
        {
            get { return listItem ?? (listItem = item()); }
        }

        public int ListItemId { get; internal set; }

        public Guid ListId
        {
            get { return list.ID; }
        }

        public Guid SiteId
        {
            get { return list.ParentWeb.Site.ID; }
        }
    }

    /// <summary>An item's field values in an event, by internal name: null for a field without one.</summary>
    public class SPItemEventDataCollection
    {
        internal readonly Dictionary<string, object> Values;

        internal SPItemEventDataCollection(Dictionary<string, object> values)
        {
            Values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string fieldName]
        {
            get { object value; return Values.TryGetValue(fieldName, out value) ? value : null; }
            set { Values[fieldName] = value; }
        }
    }

    /// <summary>A list event: a field being added, changed or deleted.</summary>
    public class SPListEventProperties : SPEventPropertiesBase
    {
        internal SPListEventProperties(SPList list, SPField field)
        {
            List = list;
            Field = field;
        }

        public SPList List { get; private set; }

        public Guid ListId
        {
            get { return List.ID; }
        }

        public SPField Field { get; private set; }

        public string FieldName
        {
            get { return Field.InternalName; }
        }
    }

    public class SPItemEventReceiver : SPEventReceiverBase
    {
        public virtual void ItemAdding(SPItemEventProperties properties)
        {
        }

        public virtual void ItemAdded(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUpdating(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUpdated(SPItemEventProperties properties)
        {
        }

        public virtual void ItemDeleting(SPItemEventProperties properties)
        {
        }

        public virtual void ItemDeleted(SPItemEventProperties properties)
        {
        }
    }

    public class SPListEventReceiver : SPEventReceiverBase
    {
        public virtual void FieldAdding(SPListEventProperties properties)
        {
        }

        public virtual void FieldUpdating(SPListEventProperties properties)
        {
        }

        public virtual void FieldDeleting(SPListEventProperties properties)
        {
        }
    }

    /// <summary>A receiver registered on a list.</summary>
    public class SPEventReceiverDefinition
    {
        private readonly EventReceiverData data;
        private readonly ListData list;

        internal SPEventReceiverDefinition(EventReceiverData data, ListData list)
        {
            this.data = data;
            this.list = list;
        }

        /// <summary>Removes the registration from its list at once.</summary>
        public void Delete()
        {
            lock (FarmData.Current.SyncRoot)
            {
                list.EventReceivers.Remove(data);
            }
        }

        public SPEventReceiverType Type
        {
            get { return data.Type; }
        }

        public string Assembly
        {
            get { return data.Assembly; }
        }

        public string Class
        {
            get { return data.Class; }
        }
    }

    /// <summary>The receivers registered on a list; Add saves a registration with the list at once.</summary>
    public class SPEventReceiverDefinitionCollection : IEnumerable<SPEventReceiverDefinition>
    {
        private readonly ListData list;

        internal SPEventReceiverDefinitionCollection(ListData list)
        {
            this.list = list;
        }

        public int Count
        {
            get { return Receivers.Count; }
        }

        /// <summary>The registration at the index, in the order they were added.</summary>
        public SPEventReceiverDefinition this[int index]
        {
            get
            {
                lock (FarmData.Current.SyncRoot)
                {
                    return new SPEventReceiverDefinition(Receivers[index], list);
                }
            }
        }

        private List<EventReceiverData> Receivers
        {
            get { return list.EventReceivers ?? (list.EventReceivers = new List<EventReceiverData>()); }
        }

        public void Add(SPEventReceiverType receiverType, string assembly, string className)
        {
            lock (FarmData.Current.SyncRoot)
            {
                Receivers.Add(new EventReceiverData { Type = receiverType, Assembly = assembly, Class = className });
            }
        }

        public IEnumerator<SPEventReceiverDefinition> GetEnumerator()
        {
            lock (FarmData.Current.SyncRoot)
            {
                return Receivers.Select(r => new SPEventReceiverDefinition(r, list)).ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
