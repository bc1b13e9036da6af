// Stand-in for Windows PowerShell's objects: an object with named properties. Not the real product.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management.Automation
{
    public class PSObject
    {
        private readonly List<PSPropertyInfo> properties;

        public PSObject(object obj)
        {
            BaseObject = obj;
            properties = obj.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).Select(p => new PSPropertyInfo(p.Name, () => p.GetValue(obj, null))).ToList();
        }

        internal PSObject(IEnumerable<PSPropertyInfo> properties)
        {
            this.properties = properties.ToList();
        }

        public object BaseObject { get; private set; }

        public PSMemberInfoCollection<PSPropertyInfo> Properties
        {
            get { return new PSMemberInfoCollection<PSPropertyInfo>(properties); }
        }
    }

    public class PSPropertyInfo
    {
        private readonly Func<object> value;

        internal PSPropertyInfo(string name, Func<object> value)
        {
            Name = name;
            this.value = value;
        }

        public string Name { get; private set; }

        public object Value
        {
            get { return value(); }
        }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        private readonly List<T> members;

        internal PSMemberInfoCollection(List<T> members)
        {
            this.members = members;
        }

        public T this[string name]
        {
            get { return members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message)
            : base(message)
        {
        }
    }

    public class PSSnapInException : RuntimeException
    {
        public PSSnapInException(string message)
            : base(message)
        {
        }
    }
}
