/*
 * Stores a user field as the display names taken from FieldUserValue.LookupValue, whether the
 * field holds one user or many. It passes itself to the target-site adapter, which resolves those
 * names again on the target site. Every public constructor goes through Init, which accepts a
 * single value or an array and rejects anything else.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.SharePoint.Client;
using ListFieldValues = HarePoint.WorkflowManagement.ListFieldValues;

namespace HarePoint.WorkflowManagement.ListFieldValues
{
    [DataContract(Namespace = "")]
    class UserValue : FieldValue
    {
        private UserValue()
        {
        }

        public UserValue(FieldUserValue user)
        {
            this.Init(user);
        }

        public UserValue(FieldUserValue[] users)
        {
            this.Init(users);
        }

        public UserValue(object users)
        {
            this.Init(users);
        }

        /// <summary>
        /// Gets or sets FieldUserValue.LookupValues
        /// </summary>
        [DataMember]
        public string[] LookupValues { get; set; }

        public override string ToString()
        {
            // Names are joined with semicolons; for example, two users A and B give "A;B".
            return string.Join(";", this.LookupValues);
        }

        internal override object ToTargetListValue(ListFieldValues.TargetSiteValueAdapter adapter, string fieldName)
        {
            return adapter.ToTargetListValue(this, fieldName);
        }

        /// <summary>
        /// A single FieldUserValue is wrapped in a one-element array so both shapes share the array
        /// path. Null throws ArgumentNullException, and any other type throws ArgumentException
        /// naming its runtime type.
        /// </summary>
        private void Init(object users)
        {
            if (users == null)
            {
                throw new ArgumentNullException(nameof(users));
            }

            if (users is FieldUserValue)
            {
                users = new FieldUserValue[] { (FieldUserValue)users };
            }

            if (users is FieldUserValue[])
            {
                var fieldUserValues = (FieldUserValue[])users;
                // Only LookupValue is kept and the numeric LookupId is dropped, so matching on the
                // target site relies on names alone.
                this.LookupValues = fieldUserValues.Select(u => u.LookupValue).ToArray();
            }
            else
            {
                throw new ArgumentException($"The '{nameof(users)}' argument must be {nameof(FieldUserValue)} object or array of {nameof(FieldUserValue)} objects. Invalid argument type={users.GetType().FullName}, toString={users.ToString()}");
            }
        }
    }
}
