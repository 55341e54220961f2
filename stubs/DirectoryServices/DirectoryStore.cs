// Stand-in for the Windows account directory behind ADSI (the WinNT and LDAP providers), which
// this machine lacks: the directory is kept in plain files, one for each computer or domain.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace System.DirectoryServices
{
    /// <summary>
    /// One object of the directory: its key (a WinNT name or an LDAP distinguished name), its
    /// schema class, what the directory keeps of it beside its properties, and the properties.
    /// </summary>
    internal sealed class StoredObject
    {
        public string Key;
        public string SchemaClassName;
        public string Password;
        public string Security;
        public List<string> Members = new List<string>();
        public List<KeyValuePair<string, string>> Properties = new List<KeyValuePair<string, string>>();
    }

    /// <summary>
    /// The store: under the folder named by MELNOZO_DIRECTORY_STORE (by default directory-store
    /// in the current directory), winnt/NAME holds a computer and ldap/DNS.NAME a domain, both
    /// names in lower case. Each object is a "[key]" line followed by "@class=", "@password=",
    /// "@security=" (SDDL) and "@member=" (a member's path) lines and one "Name=value" line for
    /// each property value. The logon stand-in (logon/logon.c) reads the same files.
    /// </summary>
    internal static class DirectoryStore
    {
        public const string WinNT = "WinNT";
        public const string Ldap = "LDAP";

        private static string Folder
        {
            get
            {
                return Environment.GetEnvironmentVariable("MELNOZO_DIRECTORY_STORE")
                    ?? Path.Combine(Environment.CurrentDirectory, "directory-store");
            }
        }

        public static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static string DomainDn(string domain)
        {
            return "DC=" + string.Join(",DC=", domain.Split('.'));
        }

        public static string DomainOf(string dn)
        {
            return string.Join(".", dn.Split(',').Where(t => t.Trim().StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(t => t.Trim().Substring(3)));
        }

        public static string Parent(string dn)
        {
            return dn.Substring(dn.IndexOf(',') + 1);
        }

        /// <summary>
        /// The domain a new DirectorySearcher searches: USERDNSDOMAIN, which Windows sets for a
        /// domain logon, else the one domain the store holds.
        /// </summary>
        public static string DefaultDomain()
        {
            string domain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            if (!string.IsNullOrEmpty(domain))
            {
                return domain;
            }

            string folder = Path.Combine(Folder, "ldap");
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            if (files.Length != 1)
            {
                throw new COMException("The specified domain either does not exist or could not be contacted.", unchecked((int)0x8007054B));
            }

            return Path.GetFileName(files[0]);
        }

        /// <summary>
        /// Reads a computer or a domain; one that is asked for the first time is created as a new
        /// one starts.
        /// </summary>
        public static List<StoredObject> Load(string provider, string container)
        {
            string file = FileOf(provider, container);
            if (!File.Exists(file))
            {
                List<StoredObject> created = provider == WinNT
                    ? new[] { "Administrators", "Users", "Guests", "Remote Desktop Users" }.Select(t => NewObject(t, "Group", "Name", t)).ToList()
                    : new List<StoredObject> { NewObject("CN=Domain Users," + DomainDn(container), "group", "cn", "Domain Users", "name", "Domain Users", "sAMAccountName", "Domain Users") };
                Save(provider, container, created);
                return created;
            }

            var objects = new List<StoredObject>();
            foreach (string line in File.ReadAllLines(file))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("["))
                {
                    objects.Add(new StoredObject { Key = line.Substring(1, line.LastIndexOf(']') - 1) });
                }
                else if (equals > 0)
                {
                    StoredObject current = objects[objects.Count - 1];
                    string name = line.Substring(0, equals);
                    string value = line.Substring(equals + 1);
                    switch (name)
                    {
                        case "@class": current.SchemaClassName = value; break;
                        case "@password": current.Password = value; break;
                        case "@security": current.Security = value; break;
                        case "@member": current.Members.Add(value); break;
                        default: current.Properties.Add(new KeyValuePair<string, string>(name, value)); break;
                    }
                }
            }

            return objects;
        }

        public static void Save(string provider, string container, List<StoredObject> objects)
        {
            var text = new StringBuilder();
            foreach (StoredObject stored in objects)
            {
                text.Append('[').Append(stored.Key).Append("]\n").Append("@class=").Append(stored.SchemaClassName).Append('\n');
                if (stored.Password != null)
                {
                    text.Append("@password=").Append(stored.Password).Append('\n');
                }
                if (stored.Security != null)
                {
                    text.Append("@security=").Append(stored.Security).Append('\n');
                }
                foreach (string member in stored.Members)
                {
                    text.Append("@member=").Append(member).Append('\n');
                }
                foreach (KeyValuePair<string, string> property in stored.Properties)
                {
                    text.Append(property.Key).Append('=').Append(property.Value).Append('\n');
                }
            }

            string file = FileOf(provider, container);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text.ToString());
        }

        /// <summary>
        /// An object with its key, class and properties given as name, value pairs.
        /// </summary>
        public static StoredObject NewObject(string key, string schemaClassName, params string[] properties)
        {
            var stored = new StoredObject { Key = key, SchemaClassName = schemaClassName };
            for (int i = 0; i < properties.Length; i += 2)
            {
                stored.Properties.Add(new KeyValuePair<string, string>(properties[i], properties[i + 1]));
            }

            return stored;
        }

        /// <summary>
        /// An LDAP object with its naming attribute and name taken from its RDN: CN=alice gives
        /// cn=alice and name=alice.
        /// </summary>
        public static StoredObject NewLdapObject(string dn, string schemaClassName)
        {
            string[] rdn = dn.Split(',')[0].Split('=');
            return NewObject(dn, schemaClassName, rdn[0].ToLowerInvariant(), rdn[1], "name", rdn[1]);
        }

        private static string FileOf(string provider, string container)
        {
            return Path.Combine(Folder, provider.ToLowerInvariant(), container.ToLowerInvariant());
        }
    }
}
