/*
 * Reports that a migration item already exists. It carries the item and a title along with the
 * usual message and inner exception, and every constructor sets both.
 */
using System;

namespace HarePoint.WorkflowManagement
{
    public class MigrationItemAlreadyExistsException : ApplicationException
    {
        /// <summary>
        /// Uses the base class's default message.
        /// </summary>
        public MigrationItemAlreadyExistsException(MigrationItem item, string title)
        {
            Item = item;
            Title = title;
        }

        public MigrationItemAlreadyExistsException(MigrationItem item, string title, string message)
            : base(message)
        {
            Item = item;
            Title = title;
        }

        public MigrationItemAlreadyExistsException(MigrationItem item, string title, string message, Exception innerException)
            : base(message, innerException)
        {
            Item = item;
            Title = title;
        }

        public MigrationItem Item { get; private set; }

        public string Title { get; private set; }
    }
}
