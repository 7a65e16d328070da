// Stand-in for WMI (System.Management), which Mono does not implement: a query is answered from
// the class instances that the host added, as WMI answers from what the machine holds. Only the
// members that KBCheck calls, and AddInstance for the host.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        static readonly List<ManagementObject> s_instances = new List<ManagementObject>();
        readonly string m_query;

        public ManagementObjectSearcher(string queryString)
        {
            m_query = queryString;
        }

        public static void AddInstance(string className, IDictionary<string, object> properties)
        {
            s_instances.Add(new ManagementObject(className, properties));
        }

        /// <summary>Answers "SELECT ... FROM class" with the instances of that class.</summary>
        public ManagementObjectCollection Get()
        {
            string className = Regex.Match(m_query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            return new ManagementObjectCollection(s_instances.FindAll(o => string.Equals(o.m_className, className, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> m_objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            m_objects = objects;
        }

        public int Count { get { return m_objects.Count; } }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        internal readonly string m_className;
        readonly IDictionary<string, object> m_properties;

        internal ManagementObject(string className, IDictionary<string, object> properties)
        {
            m_className = className;
            m_properties = properties;
        }

        /// <summary>The property's value, or null where the instance lacks it.</summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                return m_properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }

        public override string ToString()
        {
            return m_className;
        }
    }
}
