/*
 * Stand-in for the .NET Framework's System.Management (WMI), built in its place off Windows. It
 * holds only the types and members the parts call. Queries and object paths are answered by
 * Win32Classes from this machine; a class it does not know yields no instances. Property names are
 * matched without regard to case, as WMI does. ManagementObject.Delete and InvokeMethod act on
 * Win32_Service instances (the service stand-in's registry keys); other classes refuse them.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace System.Management
{
    /// <summary>Thrown for a failed WMI operation.</summary>
    public class ManagementException : SystemException
    {
        /// <summary>Creates the exception with its message.</summary>
        public ManagementException(string message) : base(message)
        {
        }
    }

    /// <summary>A WQL query text.</summary>
    public class ObjectQuery
    {
        /// <summary>Holds the query text.</summary>
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        /// <summary>The query text.</summary>
        public string QueryString { get; set; }
    }

    /// <summary>A WQL query text.</summary>
    public class WqlObjectQuery : ObjectQuery
    {
        /// <summary>Holds the query text.</summary>
        public WqlObjectQuery(string query) : base(query)
        {
        }
    }

    /// <summary>A WQL SELECT query text.</summary>
    public class SelectQuery : WqlObjectQuery
    {
        /// <summary>Holds the query text.</summary>
        public SelectQuery(string query) : base(query)
        {
        }
    }

    /// <summary>An object path such as Win32_Service.Name='x'.</summary>
    public class ManagementPath
    {
        /// <summary>Holds the path text.</summary>
        public ManagementPath(string path)
        {
            Path = path;
        }

        /// <summary>The path text.</summary>
        public string Path { get; set; }
    }

    /// <summary>One property of an instance.</summary>
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>The property name.</summary>
        public string Name { get; private set; }

        /// <summary>The property value.</summary>
        public object Value { get; private set; }
    }

    /// <summary>The properties of an instance.</summary>
    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> items;

        internal PropertyDataCollection(IEnumerable<PropertyData> items)
        {
            this.items = items.ToList();
        }

        /// <summary>The number of properties.</summary>
        public int Count
        {
            get { return items.Count; }
        }

        /// <summary>Copies the properties into an array.</summary>
        public void CopyTo(PropertyData[] propertyArray, int index)
        {
            items.CopyTo(propertyArray, index);
        }

        /// <summary>Enumerates the properties.</summary>
        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    /// <summary>One qualifier of an instance.</summary>
    public class QualifierData
    {
        internal QualifierData(object value)
        {
            Value = value;
        }

        /// <summary>The qualifier value.</summary>
        public object Value { get; private set; }
    }

    /// <summary>The qualifiers of an instance; the stand-in's classes carry none, so every lookup fails.</summary>
    public class QualifierDataCollection
    {
        /// <summary>Gets a qualifier by name; throws ManagementException when it is absent.</summary>
        public QualifierData this[string qualifierName]
        {
            get { throw new ManagementException("Not found"); }
        }
    }

    /// <summary>An instance of a WMI class with its properties.</summary>
    public class ManagementBaseObject : Component
    {
        internal string ClassName;
        internal Dictionary<string, object> Values;

        internal ManagementBaseObject()
        {
        }

        /// <summary>Gets a property value; throws ManagementException for a property the instance does not have.</summary>
        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        /// <summary>The instance's properties.</summary>
        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(Bound().Select(p => new PropertyData(p.Key, p.Value))); }
        }

        /// <summary>The instance's qualifiers.</summary>
        public QualifierDataCollection Qualifiers
        {
            get { return new QualifierDataCollection(); }
        }

        /// <summary>Gets a property value; throws ManagementException for a property the instance does not have.</summary>
        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!Bound().TryGetValue(propertyName, out value))
                throw new ManagementException("Not found");
            return value;
        }

        internal virtual Dictionary<string, object> Bound()
        {
            return Values ?? new Dictionary<string, object>();
        }
    }

    /// <summary>An instance of a WMI class, found by a query or bound from an object path.</summary>
    public class ManagementObject : ManagementBaseObject
    {
        private readonly string path;

        /// <summary>An unbound object with no properties.</summary>
        public ManagementObject()
        {
        }

        /// <summary>An object bound to an instance path such as Win32_ComputerSystem.Name='HOST'.</summary>
        public ManagementObject(string path)
        {
            this.path = path;
        }

        /// <summary>An object bound to an instance path.</summary>
        public ManagementObject(ManagementPath path) : this(path.Path)
        {
        }

        /// <summary>Reads the instance the path names; throws ManagementException when there is none.</summary>
        public void Get()
        {
            if (path == null)
                return;
            ManagementObject found = Win32Classes.FindByPath(path);
            if (found == null)
                throw new ManagementException("Not found");
            ClassName = found.ClassName;
            Values = found.Values;
        }

        /// <summary>Deletes the instance (a Win32_Service instance deletes the service).</summary>
        public void Delete()
        {
            Bound();
            Win32Classes.Delete(this);
        }

        /// <summary>Runs a method of the instance (Win32_Service.ChangeStartMode); returns its result code.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            Bound();
            return Win32Classes.Invoke(this, methodName, args);
        }

        internal override Dictionary<string, object> Bound()
        {
            if (Values == null && path != null)
                Get();
            return base.Bound();
        }
    }

    /// <summary>A WMI class, whose instances can be listed.</summary>
    public class ManagementClass : ManagementObject
    {
        private readonly string className;

        /// <summary>Names the class, e.g. Win32_Processor.</summary>
        public ManagementClass(string path)
        {
            className = path;
        }

        /// <summary>Lists the instances of the class.</summary>
        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Win32Classes.Query("SELECT * FROM " + className));
        }
    }

    /// <summary>The instances a query or class listing returned.</summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> items)
        {
            this.items = items.ToList();
        }

        /// <summary>The number of instances.</summary>
        public int Count
        {
            get { return items.Count; }
        }

        /// <summary>Enumerates the instances.</summary>
        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(items.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>Releases the collection.</summary>
        public void Dispose()
        {
        }

        /// <summary>Enumerates the instances of a collection.</summary>
        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private List<ManagementObject>.Enumerator inner;

            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator inner)
            {
                this.inner = inner;
            }

            /// <summary>The current instance.</summary>
            public ManagementBaseObject Current
            {
                get { return inner.Current; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            /// <summary>Moves to the next instance.</summary>
            public bool MoveNext()
            {
                return inner.MoveNext();
            }

            /// <summary>Not supported, as in WMI's forward-only enumerators.</summary>
            public void Reset()
            {
                throw new NotSupportedException();
            }

            /// <summary>Releases the enumerator.</summary>
            public void Dispose()
            {
            }
        }
    }

    /// <summary>Runs a WQL query against this machine.</summary>
    public class ManagementObjectSearcher : Component
    {
        private readonly string query;

        /// <summary>A query in the default namespace (root\cimv2).</summary>
        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        /// <summary>A query in the given namespace; root\cimv2 is the one the stand-in answers.</summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = queryString;
            if (!string.Equals(scope, @"root\cimv2", StringComparison.OrdinalIgnoreCase))
                query = null;
        }

        /// <summary>A query in the default namespace.</summary>
        public ManagementObjectSearcher(ObjectQuery query) : this(query.QueryString)
        {
        }

        /// <summary>Runs the query; a class the stand-in does not know gives an empty collection.</summary>
        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(query == null ? new ManagementObject[0] : Win32Classes.Query(query));
        }
    }
}
