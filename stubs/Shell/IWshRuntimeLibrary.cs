// Stand-in for the Windows Script Host's COM types of IWshRuntimeLibrary (WshShell, WshShortcut),
// which Mono does not have: a shortcut is written as a plain text file of its own, one
// "Name=value" line for each of TargetPath, WorkingDirectory, IconLocation and Arguments.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    public class WshShortcut
    {
        private readonly string fullName;

        internal WshShortcut(string fullName)
        {
            this.fullName = fullName;
        }

        public string TargetPath { get; set; }

        public string WorkingDirectory { get; set; }

        public string IconLocation { get; set; }

        public string Arguments { get; set; }

        public void Save()
        {
            ShortcutFile.Write(this.fullName, new Dictionary<string, string>
            {
                { "TargetPath", this.TargetPath },
                { "WorkingDirectory", this.WorkingDirectory },
                { "IconLocation", this.IconLocation },
                { "Arguments", this.Arguments }
            });
        }
    }

    /// <summary>
    /// The stand-ins' shortcut file, shared with Shell32's ShellLinkObject.
    /// </summary>
    internal static class ShortcutFile
    {
        public static IDictionary<string, string> Read(string file)
        {
            return File.ReadAllLines(file).Where(t => t.Contains("=")).ToDictionary(t => t.Substring(0, t.IndexOf('=')), t => t.Substring(t.IndexOf('=') + 1));
        }

        public static void Write(string file, IDictionary<string, string> fields)
        {
            File.WriteAllLines(file, fields.Select(t => t.Key + "=" + t.Value));
        }
    }
}
