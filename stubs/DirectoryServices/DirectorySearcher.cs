// Stand-in for System.DirectoryServices.DirectorySearcher and SearchResult (an LDAP search of
// Active Directory), which do not run here: it searches the domains kept by DirectoryStore.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        Secure = 1
    }

    public enum SearchScope
    {
        Subtree = 2
    }

    public class SearchResult
    {
        internal SearchResult(string path)
        {
            this.Path = path;
        }

        public string Path { get; private set; }
    }

    /// <summary>
    /// Runs a filter of equality terms, "(attribute=value)" or "(&amp;(a=x)(b=y))", with the LDAP
    /// escapes, over the subtree of SearchRoot; values compare without case, and objectClass is
    /// the object's schema class.
    /// </summary>
    public class DirectorySearcher : IDisposable
    {
        private DirectoryEntry searchRoot;

        public DirectorySearcher()
        {
            this.SearchScope = SearchScope.Subtree;
        }

        /// <summary>
        /// By default the root of the domain named by USERDNSDOMAIN, else of the one domain the
        /// store holds.
        /// </summary>
        public DirectoryEntry SearchRoot
        {
            get { return this.searchRoot ?? (this.searchRoot = new DirectoryEntry("LDAP://" + DirectoryStore.DomainDn(DirectoryStore.DefaultDomain()))); }
            set { this.searchRoot = value; }
        }

        public SearchScope SearchScope { get; set; }

        public string Filter { get; set; }

        public SearchResult FindOne()
        {
            DirectoryEntry root = this.SearchRoot;
            List<KeyValuePair<string, string>> terms = Regex.Matches(this.Filter, @"\(([^()&|!=]+)=([^()]*)\)").Cast<Match>()
                .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, Regex.Replace(m.Groups[2].Value, @"\\([0-9a-fA-F]{2})", e => ((char)Convert.ToInt32(e.Groups[1].Value, 16)).ToString())))
                .ToList();

            StoredObject found = DirectoryStore.Load(DirectoryStore.Ldap, root.Container)
                .FirstOrDefault(t => (DirectoryStore.Same(t.Key, root.Key) || t.Key.EndsWith("," + root.Key, StringComparison.OrdinalIgnoreCase)) && terms.All(term => DirectoryStore.Same(term.Key, "objectClass")
                    ? DirectoryStore.Same(t.SchemaClassName, term.Value)
                    : t.Properties.Any(p => DirectoryStore.Same(p.Key, term.Key) && DirectoryStore.Same(p.Value, term.Value))));

            return found == null ? null : new SearchResult("LDAP://" + found.Key);
        }

        public void Dispose()
        {
        }
    }
}
