// Stand-in for System.Management.Automation (Windows PowerShell 5.1): PSObject with BaseObject and
// Properties, and CmdletInvocationException. PSObjects are made from pwsh's serialized output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management.Automation
{
    public class PSPropertyInfo
    {
        public PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; set; }

        /// <summary>The configurator's import reads only gettable properties; every property here carries a value.</summary>
        public bool IsGettable { get { return true; } }

        public override string ToString()
        {
            return Name + "=" + Value;
        }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        private readonly List<T> m_members = new List<T>();

        internal void Add(T member)
        {
            m_members.Add(member);
        }

        /// <summary>The member of that name (ignoring case), or null.</summary>
        public T this[string name]
        {
            get { return m_members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return m_members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PSObject
    {
        private readonly string m_toString;

        public PSObject(object obj) : this(obj, null)
        {
        }

        internal PSObject(object obj, string toString)
        {
            BaseObject = obj;
            m_toString = toString;
            Properties = new PSMemberInfoCollection<PSPropertyInfo>();
        }

        public object BaseObject { get; private set; }
        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; private set; }

        public override string ToString()
        {
            if (m_toString != null) return m_toString;
            return BaseObject == null ? "" : BaseObject.ToString();
        }
    }

    public class CmdletInvocationException : Exception
    {
        public CmdletInvocationException(string message) : base(message) { }
    }
}
