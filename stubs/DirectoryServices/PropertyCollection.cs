// Stand-in for System.DirectoryServices.PropertyCollection and PropertyValueCollection (ADSI's
// property cache), which do not run here: the values come from and go to DirectoryStore.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace System.DirectoryServices
{
    /// <summary>
    /// An object's properties. Names match without case and come back in the schema's spelling.
    /// </summary>
    public class PropertyCollection
    {
        private static readonly string[] WinNTSchema = { "Name", "FullName", "Description", "UserFlags", "LastLogin" };

        private static readonly string[] LdapSchema = { "cn", "name", "sAMAccountName", "userPrincipalName", "displayName", "description", "givenName", "sn", "userAccountControl", "lastLogon" };

        private readonly bool winNT;
        private readonly List<PropertyValueCollection> values = new List<PropertyValueCollection>();

        internal PropertyCollection(bool winNT, IEnumerable<KeyValuePair<string, string>> stored)
        {
            this.winNT = winNT;
            foreach (KeyValuePair<string, string> property in stored)
            {
                this[property.Key].Add(property.Value);
            }
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection found = this.values.FirstOrDefault(t => DirectoryStore.Same(t.PropertyName, propertyName));
                if (found == null)
                {
                    string schemaName = (this.winNT ? WinNTSchema : LdapSchema).FirstOrDefault(t => DirectoryStore.Same(t, propertyName));
                    found = new PropertyValueCollection(schemaName ?? propertyName);
                    this.values.Add(found);
                }

                return found;
            }
        }

        public ICollection PropertyNames
        {
            get { return this.values.Where(t => t.Count > 0).Select(t => t.PropertyName).ToList(); }
        }

        public bool Contains(string propertyName)
        {
            return this.values.Any(t => DirectoryStore.Same(t.PropertyName, propertyName) && t.Count > 0);
        }

        /// <summary>
        /// A WinNT property holds one value, so one with more fails the commit.
        /// </summary>
        internal List<KeyValuePair<string, string>> ToStored()
        {
            if (this.winNT && this.values.Any(t => t.Count > 1))
            {
                throw new System.Runtime.InteropServices.COMException("The directory datatype cannot be converted to/from a native DS datatype.", unchecked((int)0x8000500C));
            }

            return this.values.SelectMany(p => p.Cast<object>().Select(v => new KeyValuePair<string, string>(p.PropertyName, Convert.ToString(v, CultureInfo.InvariantCulture)))).ToList();
        }
    }

    /// <summary>
    /// The values of one property. An enum is kept as its number, as COM passes it; Add adds a
    /// value beside those there.
    /// </summary>
    public class PropertyValueCollection : IEnumerable
    {
        private readonly List<object> values = new List<object>();

        internal PropertyValueCollection(string propertyName)
        {
            this.PropertyName = propertyName;
        }

        public string PropertyName { get; private set; }

        public int Count
        {
            get { return this.values.Count; }
        }

        /// <summary>
        /// The one value, an object[] for several, null for none; setting replaces them with one
        /// value, or with none for null.
        /// </summary>
        public object Value
        {
            get { return this.values.Count == 0 ? null : this.values.Count == 1 ? this.values[0] : this.values.ToArray(); }
            set
            {
                this.values.Clear();
                if (value != null)
                {
                    this.values.Add(AsStored(value));
                }
            }
        }

        public object this[int index]
        {
            get { return this.values[index]; }
            set { this.values[index] = AsStored(value); }
        }

        public int Add(object value)
        {
            this.values.Add(AsStored(value));
            return this.values.Count - 1;
        }

        public IEnumerator GetEnumerator()
        {
            return this.values.GetEnumerator();
        }

        private static object AsStored(object value)
        {
            return value is Enum ? Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture) : value;
        }
    }
}
