// Stand-in for the Windows shell's COM types of Shell32 (Shell, Folder, FolderItems, FolderItem,
// ShellLinkObject), which Mono does not have: a shortcut is the plain text file that
// IWshRuntimeLibrary's WshShortcut writes.
using System.IO;

namespace Shell32
{
    public class Shell
    {
        /// <summary>
        /// The folder, or null when there is no such folder.
        /// </summary>
        public Folder NameSpace(object vDir)
        {
            return Directory.Exists((string)vDir) ? new Folder((string)vDir) : null;
        }
    }

    public class Folder
    {
        private readonly string path;

        internal Folder(string path)
        {
            this.path = path;
        }

        public FolderItems Items()
        {
            return new FolderItems(this.path);
        }
    }

    public class FolderItems
    {
        private readonly string folder;

        internal FolderItems(string folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// The folder's file of that name, or null when the folder has none.
        /// </summary>
        public FolderItem Item(object index)
        {
            string file = Path.Combine(this.folder, (string)index);
            return File.Exists(file) ? new FolderItem(file) : null;
        }
    }

    public class FolderItem
    {
        private readonly string file;

        internal FolderItem(string file)
        {
            this.file = file;
        }

        /// <summary>
        /// The shortcut read from the file.
        /// </summary>
        public object GetLink
        {
            get { return new ShellLinkObject(this.file); }
        }
    }

    public interface IShellLinkDual2
    {
        string Path { get; set; }

        void Save(object vWhere);
    }

    public class ShellLinkObject : IShellLinkDual2
    {
        private readonly string file;
        private readonly System.Collections.Generic.IDictionary<string, string> fields;

        internal ShellLinkObject(string file)
        {
            this.file = file;
            this.fields = IWshRuntimeLibrary.ShortcutFile.Read(file);
        }

        /// <summary>
        /// The shortcut's target.
        /// </summary>
        public string Path
        {
            get { return this.fields["TargetPath"]; }
            set { this.fields["TargetPath"] = value; }
        }

        /// <summary>
        /// Writes the shortcut to vWhere, or back to the file it was read from when vWhere is not
        /// a file name (Type.Missing).
        /// </summary>
        public void Save(object vWhere)
        {
            IWshRuntimeLibrary.ShortcutFile.Write(vWhere as string ?? this.file, this.fields);
        }
    }
}
