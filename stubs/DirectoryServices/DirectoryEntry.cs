// Stand-in for System.DirectoryServices.DirectoryEntry and DirectoryEntries (ADSI's WinNT and
// LDAP providers), which do not run here: the objects live in the files of DirectoryStore.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace System.DirectoryServices
{
    /// <summary>
    /// A computer (WinNT://NAME,computer), a domain (LDAP://corp.example or LDAP://DC=corp,DC=example)
    /// or an object in one (WinNT://NAME/alice, LDAP://CN=alice,OU=Staff,DC=corp,DC=example).
    /// Changes reach the store only through CommitChanges.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        internal readonly string Provider;
        internal readonly string Container;

        /// <summary>
        /// The object's name (WinNT) or distinguished name (LDAP); null for a WinNT computer.
        /// </summary>
        internal readonly string Key;

        internal readonly StringCollection SchemaFilter = new StringCollection();

        private StoredObject stored;
        private PropertyCollection properties;
        private ActiveDirectorySecurity security;

        public DirectoryEntry(string path)
        {
            this.Path = path;
            int start = path.IndexOf("://", StringComparison.Ordinal) + 3;
            this.Provider = path.StartsWith(DirectoryStore.Ldap, StringComparison.OrdinalIgnoreCase) ? DirectoryStore.Ldap : DirectoryStore.WinNT;
            if (this.Provider == DirectoryStore.WinNT)
            {
                string[] parts = path.Substring(start).Split(',')[0].Split('/');
                this.Container = parts[parts.Length > 1 ? parts.Length - 2 : 0];
                this.Key = parts.Length > 1 ? parts[parts.Length - 1] : null;
            }
            else
            {
                string rest = path.Substring(start);
                rest = rest.Substring(rest.IndexOf('/') + 1);
                this.Container = rest.Contains("=") ? DirectoryStore.DomainOf(rest) : rest;
                this.Key = rest.Contains("=") ? rest : DirectoryStore.DomainDn(rest);
            }
        }

        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
            : this(path)
        {
        }

        /// <summary>
        /// Wraps a member object that Invoke("Members") gave.
        /// </summary>
        public DirectoryEntry(object adsObject)
            : this(((DirectoryEntry)adsObject).Path)
        {
        }

        internal DirectoryEntry(DirectoryEntry parent, StoredObject stored)
            : this(parent.Provider == DirectoryStore.WinNT ? "WinNT://" + parent.Container + "/" + stored.Key : "LDAP://" + stored.Key)
        {
            this.stored = stored;
        }

        public string Path { get; private set; }

        public string Name
        {
            get { return this.Key == null ? this.Container : this.Provider == DirectoryStore.WinNT ? this.Key : this.Key.Split(',')[0]; }
        }

        public string SchemaClassName
        {
            get { return this.Stored.SchemaClassName; }
        }

        public PropertyCollection Properties
        {
            get { return this.properties ?? (this.properties = new PropertyCollection(this.Provider == DirectoryStore.WinNT, this.Stored.Properties)); }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        public ActiveDirectorySecurity ObjectSecurity
        {
            get
            {
                if (this.security == null)
                {
                    this.security = new ActiveDirectorySecurity();
                    if (this.Stored.Security != null)
                    {
                        this.security.SetSecurityDescriptorSddlForm(this.Stored.Security);
                    }
                }

                return this.security;
            }
        }

        /// <summary>
        /// The computer or the domain root itself, which the store keeps no object for.
        /// </summary>
        private bool IsRoot
        {
            get { return this.Key == null || (this.Provider == DirectoryStore.Ldap && DirectoryStore.Same(this.Key, DirectoryStore.DomainDn(this.Container))); }
        }

        private StoredObject Stored
        {
            get
            {
                if (this.stored == null)
                {
                    this.stored = this.IsRoot
                        ? new StoredObject { Key = this.Key, SchemaClassName = this.Provider == DirectoryStore.WinNT ? "Computer" : "domainDNS" }
                        : DirectoryStore.Load(this.Provider, this.Container).FirstOrDefault(t => DirectoryStore.Same(t.Key, this.Key));
                    if (this.stored == null)
                    {
                        throw NoSuchObject();
                    }
                }

                return this.stored;
            }
        }

        /// <summary>
        /// Method names are matched without case, as IDispatch does; a failure comes wrapped in a
        /// TargetInvocationException.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            switch (methodName.ToLowerInvariant())
            {
                case "setpassword":
                    if (string.IsNullOrWhiteSpace((string)args[0]))
                    {
                        throw new TargetInvocationException(new COMException("The password does not meet the password policy requirements. Check the minimum password length, password complexity and password history requirements.", unchecked((int)0x800708C5)));
                    }
                    this.Stored.Password = (string)args[0];
                    return null;
                case "put":
                    this.Properties[(string)args[0]].Value = args[1];
                    return null;
                case "members":
                    return this.Stored.Members.Select(t => new DirectoryEntry(t)).ToArray();
                case "add":
                    this.Stored.Members.Add((string)args[0]);
                    return null;
                default:
                    throw new TargetInvocationException(new COMException("Unknown name.", unchecked((int)0x80020006)));
            }
        }

        /// <summary>
        /// Writes the object, its properties and its security to the store; an LDAP object's
        /// missing containers are created with it.
        /// </summary>
        public void CommitChanges()
        {
            StoredObject current = this.Stored;
            if (this.properties != null)
            {
                current.Properties = this.properties.ToStored();
            }
            if (this.security != null)
            {
                current.Security = this.security.GetSecurityDescriptorSddlForm(AccessControlSections.Access);
            }

            List<StoredObject> objects = DirectoryStore.Load(this.Provider, this.Container);
            int index = objects.FindIndex(t => DirectoryStore.Same(t.Key, current.Key));
            if (index < 0)
            {
                objects.Add(current);
            }
            else
            {
                objects[index] = current;
            }

            for (string dn = DirectoryStore.Parent(current.Key); this.Provider == DirectoryStore.Ldap && !DirectoryStore.Same(dn, DirectoryStore.DomainDn(this.Container)); dn = DirectoryStore.Parent(dn))
            {
                if (!objects.Any(t => DirectoryStore.Same(t.Key, dn)))
                {
                    objects.Add(DirectoryStore.NewLdapObject(dn, dn.StartsWith("OU=", StringComparison.OrdinalIgnoreCase) ? "organizationalUnit" : "container"));
                }
            }

            DirectoryStore.Save(this.Provider, this.Container, objects);
        }

        public void Dispose()
        {
        }

        internal static COMException NoSuchObject()
        {
            return new COMException("There is no such object on the server.", unchecked((int)0x80072030));
        }
    }

    /// <summary>
    /// The children of a computer (all its users and groups) or of an LDAP container (the objects
    /// one level under it).
    /// </summary>
    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Kept by the parent entry, as ADSI keeps the filter on the container object.
        /// </summary>
        public StringCollection SchemaFilter
        {
            get { return this.parent.SchemaFilter; }
        }

        /// <summary>
        /// An LDAP child is named by its RDN (CN=alice); a bare name is not a valid one.
        /// </summary>
        public DirectoryEntry Find(string name, string schemaClassName)
        {
            if (this.parent.Provider == DirectoryStore.Ldap && !name.Contains("="))
            {
                throw new COMException("An invalid dn syntax has been specified.", unchecked((int)0x80072032));
            }

            string key = this.ChildKey(name);
            StoredObject found = DirectoryStore.Load(this.parent.Provider, this.parent.Container)
                .FirstOrDefault(t => DirectoryStore.Same(t.Key, key) && (schemaClassName == null || DirectoryStore.Same(t.SchemaClassName, schemaClassName)));
            if (found == null)
            {
                throw DirectoryEntry.NoSuchObject();
            }

            return new DirectoryEntry(this.parent, found);
        }

        /// <summary>
        /// A new child that reaches the store on its CommitChanges. A local user starts with
        /// UserFlags 513; an LDAP child with its naming attribute and name.
        /// </summary>
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            string key = this.ChildKey(name);
            StoredObject stored;
            if (this.parent.Provider == DirectoryStore.WinNT)
            {
                stored = DirectoryStore.Same(schemaClassName, "User")
                    ? DirectoryStore.NewObject(key, schemaClassName, "Name", name, "UserFlags", "513")
                    : DirectoryStore.NewObject(key, schemaClassName, "Name", name);
            }
            else
            {
                stored = DirectoryStore.NewLdapObject(key, schemaClassName);
            }

            return new DirectoryEntry(this.parent, stored);
        }

        public IEnumerator GetEnumerator()
        {
            return DirectoryStore.Load(this.parent.Provider, this.parent.Container)
                .Where(t => this.parent.Provider == DirectoryStore.WinNT ? this.parent.Key == null : DirectoryStore.Same(DirectoryStore.Parent(t.Key), this.parent.Key))
                .Where(t => this.SchemaFilter.Count == 0 || this.SchemaFilter.Cast<string>().Any(c => DirectoryStore.Same(c, t.SchemaClassName)))
                .Select(t => new DirectoryEntry(this.parent, t))
                .ToList()
                .GetEnumerator();
        }

        private string ChildKey(string name)
        {
            if (this.parent.Provider == DirectoryStore.WinNT)
            {
                return name;
            }

            return (name.Contains("=") ? name : "CN=" + name) + "," + this.parent.Key;
        }
    }
}
