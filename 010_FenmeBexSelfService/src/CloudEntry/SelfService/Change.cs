using System;
using HarePoint.SelfService.PropertyStorages;

namespace HarePoint.SelfService
{
    /// <summary>
    /// One attempted change of a user's property, as the log records it.
    /// </summary>
    public class Change
    {
        public Change(string displayName, StorageType storage, string propertyName, string valueBefore, string valueAfter)
        {
            DisplayName = displayName;
            Storage = storage;
            PropertyName = propertyName;
            ValueBefore = valueBefore;
            ValueAfter = valueAfter;
            TimeStamp = DateTime.Now;
            Accepted = true;
        }

        /// <summary>The property's display name.</summary>
        public string DisplayName { get; private set; }

        /// <summary>Where the property is stored.</summary>
        public StorageType Storage { get; private set; }

        /// <summary>The property's name in its storage.</summary>
        public string PropertyName { get; private set; }

        public string ValueBefore { get; private set; }

        public string ValueAfter { get; private set; }

        /// <summary>When the change was made.</summary>
        public DateTime TimeStamp { get; private set; }

        /// <summary>Whether the storage took the change.</summary>
        public bool Accepted { get; private set; }

        /// <summary>Why the storage refused the change; null when it took it.</summary>
        public string FailDetails { get; private set; }

        /// <summary>
        /// Marks the change as refused by its storage.
        /// </summary>
        public void Fail(Exception exception)
        {
            Accepted = false;
            FailDetails = exception.Message;
        }
    }
}
