/*
 * Tests WinUtility: shortcut files, parsing server and user text, account SIDs and profile
 * folders, registry keys and values, file and folder operations, and XML serialization and
 * cloning. Server is the sample type for the serialization test and the property-name lookup. File
 * tests work inside the folder StoreTest creates, and registry tests remove what they wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Melnozo.Win.Core.Exceptions;
using Melnozo.Win.Core.Utilities;
using Microsoft.Win32;
using Xunit;

namespace Melnozo.Win.Core.Tests
{
    /// <summary>
    /// A string, a number and a list give the serialization test three kinds of value to
    /// round-trip.
    /// </summary>
    [Serializable]
    public class Server
    {
        public string Name { get; set; }

        public int Port { get; set; }

        public List<string> Aliases { get; set; }
    }

    public class WinUtilityTests : StoreTest
    {
        [Fact]
        public void ShortcutsAreCreatedLoadedCheckedChangedAndDeleted()
        {
            string shortcut = Path.Combine(this.Folder, "Client.lnk");
            string plain = Path.Combine(this.Folder, "Plain.lnk");
            string executable = Path.Combine(this.Folder, "app", "client.exe");

            // Without an icon argument the shortcut uses the executable's first icon, written as
            // path,0.
            WinUtility.CreateShortcut(plain, executable);
            WinUtility.CreateShortcut(shortcut, executable, "/icons/client.ico");

            // The shortcut is read as text lines, so its fields are checked as key=value entries.
            Assert.Contains("IconLocation=" + executable + ",0", File.ReadAllLines(plain));
            Assert.Contains("IconLocation=/icons/client.ico", File.ReadAllLines(shortcut));
            Assert.True(WinUtility.CheckShortcut(shortcut));
            Assert.Equal(executable, WinUtility.LoadShortcut(shortcut).Path);
            // The deep check compares only the file name, ignoring case and folder, so another
            // folder matches while client.exe.old does not.
            Assert.True(WinUtility.CheckShortcutDeep(shortcut, "/elsewhere/CLIENT.EXE"));
            Assert.False(WinUtility.CheckShortcutDeep(shortcut, executable + ".old"));

            string moved = Path.Combine(this.Folder, "new", "client2.exe");
            // The target changes, but the working directory still names the original executable's
            // folder.
            WinUtility.ChangeShortcut(shortcut, moved);
            Assert.Equal(moved, WinUtility.LoadShortcut(shortcut).Path);
            Assert.Contains("WorkingDirectory=" + Path.GetDirectoryName(executable), File.ReadAllLines(shortcut));

            WinUtility.DeleteShortcut(shortcut);
            // Deleting an absent shortcut does not throw.
            WinUtility.DeleteShortcut(shortcut);
            Assert.False(WinUtility.CheckShortcut(shortcut));
            // Once the file is gone, loading gives null and both checks give false, also for a
            // folder that does not exist.
            Assert.Null(WinUtility.LoadShortcut(shortcut));
            Assert.False(WinUtility.CheckShortcutDeep(shortcut, executable));
            Assert.False(WinUtility.CheckShortcutDeep(Path.Combine(this.Folder, "gone", "Client.lnk"), executable));
            // Changing a missing shortcut does not create it.
            WinUtility.ChangeShortcut(shortcut, moved);
            Assert.False(File.Exists(shortcut));
        }

        [Fact]
        public void NamesArePickedFromServerAndUserText()
        {
            // GetServer trims and drops any :port part; null gives an empty string.
            Assert.Equal(new[] { "srv01", "srv02", string.Empty }, new[] { WinUtility.GetServer(" srv01 :3390"), WinUtility.GetServer(" srv02 "), WinUtility.GetServer(null) });
            // The text after the colon is trimmed and parsed; blank, absent or null falls back to
            // 3389, while text that is not a number throws.
            Assert.Equal(new[] { 3390, 3389, 3389, 3389 }, new[] { WinUtility.GetPort("srv01: 3390 "), WinUtility.GetPort("srv01:  "), WinUtility.GetPort("srv01"), WinUtility.GetPort(null) });
            Assert.Throws<FormatException>(() => WinUtility.GetPort("srv01:rdp"));

            // The domain is the trimmed part before the backslash, empty without one; the user is
            // the trimmed part after it, or the whole trimmed text.
            Assert.Equal(new[] { "CORP", string.Empty }, new[] { WinUtility.GetDomain(@" CORP \jdoe"), WinUtility.GetDomain("jdoe") });
            Assert.Equal(new[] { "jdoe", "jdoe", string.Empty }, new[] { WinUtility.GetUser(@"CORP\ jdoe "), WinUtility.GetUser(" jdoe "), WinUtility.GetUser(null) });
            // The two are joined with a backslash, or the user stands alone when the domain is
            // blank.
            Assert.Equal(new[] { @"CORP\jdoe", "jdoe" }, new[] { WinUtility.GetUsername(" CORP ", " jdoe "), WinUtility.GetUsername(" ", " jdoe ") });

            var server = new Server();
            // The name comes from the member the lambda reads, not from its value.
            Assert.Equal("Port", WinUtility.GetPropertyName(() => server.Port));
            // Strings parse without regard to case, and a number object gives the member with that
            // value, 1 being Monday.
            Assert.Equal(DayOfWeek.Friday, WinUtility.ParseEnum<DayOfWeek>("friday"));
            Assert.Equal(DayOfWeek.Monday, WinUtility.ParseEnum<DayOfWeek>((object)1));
            Assert.Throws<ArgumentException>(() => WinUtility.ParseEnum<DayOfWeek>("someday"));
        }

        [Fact]
        public void AnAccountsSidAndProfileFolderAreFound()
        {
            string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\S-1-5-18";
            string profile = Path.Combine(this.Folder, "systemprofile");
            // S-1-5-18 is the well-known SID of the local system account; an empty user name gives
            // an empty SID instead of an error.
            Assert.Equal("S-1-5-18", WinUtility.GetUserSID("NT AUTHORITY", "SYSTEM"));
            Assert.Equal(string.Empty, WinUtility.GetUserSID("NT AUTHORITY", string.Empty));
            Assert.Throws<IdentityNotMappedException>(() => WinUtility.GetUserProfileFolderPath("NOWHERE", "nobody"));

            // A Windows machine keeps this key itself; it is written only where it is missing.
            bool written = !WinUtility.CheckRegistry(Registry.LocalMachine, key);
            // written records whether the test created the key, so the finally deletes it only
            // then.
            if (written)
            {
                WinUtility.WriteRegistry(Registry.LocalMachine, key, "ProfileImagePath", profile, RegistryValueKind.String);
            }

            try
            {
                // The path is read back instead of reusing profile, since an existing key may
                // point elsewhere.
                profile = WinUtility.ReadRegistry(Registry.LocalMachine, key, "ProfileImagePath");
                Assert.Equal(profile, WinUtility.GetUserProfileFolderPath("NT AUTHORITY", "SYSTEM"));
                // The folder name is the last segment of that path.
                Assert.Equal(Path.GetFileName(profile), WinUtility.GetUserProfileFolderName("NT AUTHORITY", "SYSTEM"));
            }
            finally
            {
                if (written)
                {
                    WinUtility.DeleteRegistry(Registry.LocalMachine, key);
                }
            }

            // A null domain with Everyone gives an empty path rather than an exception.
            Assert.Equal(string.Empty, WinUtility.GetUserProfileFolderPath(null, "Everyone"));
        }

        [Fact]
        public void RegistryKeysAndValuesAreWrittenReadListedAndDeleted()
        {
            // A fresh key per run keeps runs apart; the finally removes the whole tree without
            // failing if it is already gone.
            string key = @"Software\MelnozoTests\" + Guid.NewGuid().ToString("N");
            try
            {
                Assert.False(WinUtility.CheckRegistry(Registry.CurrentUser, key));
                WinUtility.CreateRegistry(Registry.CurrentUser, key);
                Assert.True(WinUtility.CheckRegistry(Registry.CurrentUser, key));

                WinUtility.WriteRegistry(Registry.CurrentUser, key, "Server", "srv01", RegistryValueKind.String);
                WinUtility.WriteRegistry(Registry.CurrentUser, key, "Port", 3390, RegistryValueKind.DWord);
                // Writing under a missing subkey creates it, without a CreateRegistry call first.
                WinUtility.WriteRegistry(Registry.CurrentUser, key + @"\Sub", "Name", "x", RegistryValueKind.String);

                Assert.True(WinUtility.CheckRegistry(Registry.CurrentUser, key, "Port"));
                Assert.False(WinUtility.CheckRegistry(Registry.CurrentUser, key, "Missing"));
                // A missing key gives false instead of throwing.
                Assert.False(WinUtility.CheckRegistry(Registry.CurrentUser, key + @"\Missing", "Port"));
                // Only the key's own values are listed, not those under Sub, and the DWord comes
                // back as an int.
                Assert.Equal(new Dictionary<string, object> { { "Server", "srv01" }, { "Port", 3390 } }, WinUtility.ListRegistry(Registry.CurrentUser, key));
                // Values are read as strings; a missing value reads as empty.
                Assert.Equal(new[] { "3390", string.Empty }, new[] { WinUtility.ReadRegistry(Registry.CurrentUser, key, "Port"), WinUtility.ReadRegistry(Registry.CurrentUser, key, "Missing") });

                // A missing key gives an empty result, or throws when asked to.
                Assert.Empty(WinUtility.ListRegistry(Registry.CurrentUser, key + @"\Missing", false));
                // Passing false gives the empty result; leaving the argument out ends in
                // NullReferenceException, and a delete with false on a missing key does nothing.
                Assert.Equal(string.Empty, WinUtility.ReadRegistry(Registry.CurrentUser, key + @"\Missing", "Port", false));
                Assert.Throws<NullReferenceException>(() => WinUtility.ListRegistry(Registry.CurrentUser, key + @"\Missing"));
                Assert.Throws<NullReferenceException>(() => WinUtility.ReadRegistry(Registry.CurrentUser, key + @"\Missing", "Port"));
                WinUtility.DeleteRegistry(Registry.CurrentUser, key + @"\Missing", "Port", false);

                WinUtility.DeleteRegistry(Registry.CurrentUser, key, "Port");
                Assert.False(WinUtility.CheckRegistry(Registry.CurrentUser, key, "Port"));
                // Deleting a value that is already gone throws.
                Assert.Throws<ArgumentException>(() => WinUtility.DeleteRegistry(Registry.CurrentUser, key, "Port"));

                // A key that still has a subkey cannot be deleted, so Sub is removed first.
                Assert.Throws<InvalidOperationException>(() => WinUtility.DeleteRegistry(Registry.CurrentUser, key));
                WinUtility.DeleteRegistry(Registry.CurrentUser, key + @"\Sub");
                WinUtility.DeleteRegistry(Registry.CurrentUser, key);
                Assert.False(WinUtility.CheckRegistry(Registry.CurrentUser, key));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void FilesAndFoldersAreWrittenReadCopiedMovedAndDeleted()
        {
            string file = Path.Combine(this.Folder, "a", "b", "log.txt");
            // Write creates the missing a and b folders and replaces earlier content.
            WinUtility.Write(file, "first");
            WinUtility.Write(file, "second");
            Assert.Equal("second", WinUtility.Read(file));
            // IsType requires exactly FileIOException, not a subclass.
            Assert.IsType<FileIOException>(Record.Exception(() => WinUtility.Read(file + ".missing")));

            // A plain file name is written in the current directory.
            string current = Environment.CurrentDirectory;
            // The current directory is process-wide, so it is changed only for the call and
            // restored in the finally.
            Environment.CurrentDirectory = this.Folder;
            try
            {
                WinUtility.Write("plain.txt", "plain");
                Assert.Equal("plain", File.ReadAllText(Path.Combine(this.Folder, "plain.txt")));
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }

            // Given a file path, EnsureDirectory creates its folder c/d, not a folder named x.txt.
            WinUtility.EnsureDirectory(Path.Combine(this.Folder, "c", "d", "x.txt"));
            Assert.True(Directory.Exists(Path.Combine(this.Folder, "c", "d")));

            string copy = Path.Combine(this.Folder, "c", "log.txt");
            WinUtility.CopyFile(file, copy, true);
            WinUtility.Write(file, "third");
            // With overwrite true the second copy replaces the first.
            WinUtility.CopyFile(file, copy, true);
            Assert.Equal("third", WinUtility.Read(copy));

            // Without overwrite, the copy beside an existing file gets a timestamp.
            WinUtility.Write(file, "fourth");
            // The target exists and overwrite is false, so the moved file is written beside it
            // under a name starting log 2, and the old copy keeps third.
            WinUtility.MoveFile(file, copy, false);
            Assert.False(File.Exists(file));
            Assert.Equal("third", WinUtility.Read(copy));
            Assert.Equal("fourth", WinUtility.Read(Directory.GetFiles(Path.Combine(this.Folder, "c"), "log 2*.txt").Single()));
            Assert.Throws<DirectoryNotFoundException>(() => WinUtility.CopyFile(file, copy, true));

            string source = Path.Combine(this.Folder, "c");
            string target = Path.Combine(this.Folder, "e");
            // The first copy, with both flags true, brings subfolder d; the second, with both
            // false, finds e already there and lands in a sibling whose name starts e 2.
            WinUtility.CopyDirectory(source, target, true, true);
            WinUtility.CopyDirectory(source, target, false, false);
            Assert.True(File.Exists(Path.Combine(target, "log.txt")));
            Assert.True(Directory.Exists(Path.Combine(target, "d")));
            Assert.Single(Directory.GetDirectories(this.Folder, "e 2*"));

            // After the move the source is gone, so copying from it below throws.
            WinUtility.MoveDirectory(target, Path.Combine(this.Folder, "f"), true);
            Assert.False(Directory.Exists(target));
            Assert.Equal("third", WinUtility.Read(Path.Combine(this.Folder, "f", "log.txt")));
            Assert.Throws<DirectoryNotFoundException>(() => WinUtility.CopyDirectory(target, source, true, true));

            WinUtility.DeleteFile(Path.Combine(this.Folder, "f", "log.txt"), false);
            // Deleting a file or folder that is already gone does not throw.
            WinUtility.DeleteFile(Path.Combine(this.Folder, "f", "log.txt"), false);
            Assert.False(File.Exists(Path.Combine(this.Folder, "f", "log.txt")));
            WinUtility.DeleteDirectory(Path.Combine(this.Folder, "f"), true);
            WinUtility.DeleteDirectory(Path.Combine(this.Folder, "f"), true);
            Assert.False(Directory.Exists(Path.Combine(this.Folder, "f")));

            // The non-ASCII character checks that writing to and reading from the memory stream
            // agree on the encoding.
            Assert.Equal("äbc", WinUtility.ReadStream(WinUtility.GetMemoryStream("äbc")));
            Assert.Equal("äbc", WinUtility.ReadMemoryStream(WinUtility.GetMemoryStream("äbc")));
        }

        [Fact]
        public void ObjectsAreSerializedDeserializedAndCloned()
        {
            var server = new Server { Name = "srv01", Port = 3390, Aliases = new List<string> { "a", "b" } };

            // The round trip keeps all three properties, including the list.
            string xml = WinUtility.Serialize(server);
            Server back = WinUtility.Deserialize<Server>(xml);
            Assert.Equal(new object[] { "srv01", 3390, "a,b" }, new object[] { back.Name, back.Port, string.Join(",", back.Aliases) });

            string list = WinUtility.SerializeList(new List<Server> { server, new Server { Name = "srv02" } });
            // The list's root element is named after the type in the plural.
            Assert.Contains("<Servers", list);
            Assert.Equal(new[] { "srv01", "srv02" }, WinUtility.DeserializeList<Server>(list).Select(t => t.Name));

            // Null input serializes to an empty string, and blank text deserializes to null or an
            // empty list.
            Assert.Equal(string.Empty, WinUtility.Serialize<Server>(null));
            Assert.Equal(string.Empty, WinUtility.SerializeList<Server>(null));
            Assert.Null(WinUtility.Deserialize<Server>(" "));
            Assert.Empty(WinUtility.DeserializeList<Server>(string.Empty));
            // Malformed XML, or a list under an unexpected root, throws DeserializationException.
            Assert.Throws<DeserializationException>(() => WinUtility.Deserialize<Server>("<Server><Name>srv01</Server>"));
            Assert.Throws<DeserializationException>(() => WinUtility.DeserializeList<Server>("<Items><Server /></Items>"));

            Server clone = WinUtility.DeepClone(server);
            // The clone holds its own list, not the original's.
            Assert.NotSame(server.Aliases, clone.Aliases);
            Assert.Equal(new object[] { "srv01", 3390, "a,b" }, new object[] { clone.Name, clone.Port, string.Join(",", clone.Aliases) });
        }
    }
}
