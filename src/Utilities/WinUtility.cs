namespace Melnozo.Win.Core.Utilities {
    using System.Linq.Expressions;
    using System.IO;
    using System.Security.Principal;
    using Microsoft.Win32;
    using Shell32;
    using System.Xml.Xsl;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Collections.Generic;
    using Melnozo.Win.Core.Exceptions;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Windows.Forms;
    using System;
    using System.Text;

    #pragma warning disable 1591

    public static class WinUtility {
        private static readonly string REG_PATH_PROFILE_LIST = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList";
        private static readonly string PROFILE_PATH = "ProfileImagePath";

        /// <summary>
        /// Gets the name of the property which the lambda expression is targeted.
        /// </summary>
        /// <typeparam name="T">The type of the property type.</typeparam>
        /// <param name="expression">The expression.</param>
        /// <returns>the name of the property</returns>
        public static string GetPropertyName<T>(Expression<Func<T>> expression) {
            // The lambda body must be a plain member access such as () => obj.Name; any other body
            // makes this cast throw InvalidCastException.
            return ((MemberExpression)expression.Body).Member.Name;
        }

        /// <summary>
        /// Gets the server from the server address.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <returns>The extracted server name from "SERVER:PORT"</returns>
        public static string GetServer(string server) {
            if (server == null)
                server = string.Empty;

            string result;

            if (server.Contains(":")) {
                // Only the text before the first colon is kept: " srv01 :3390" gives "srv01". A
                // null or empty input gives an empty string.
                result = server.Substring(0, server.IndexOf(":"));
                result = result == null ? string.Empty : result.Trim();
            }
            else {
                result = server.Trim();
            }

            return result;
        }

        /// <summary>
        /// Gets the port from the server address.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <returns>The extracted port from "SERVER:PORT else 3389"</returns>
        public static int GetPort(string server) {
            if (server == null)
                server = string.Empty;

            int result;

            if (server.Contains(":")) {
                // Everything after the first colon is taken as the port, so "host:3390" gives
                // 3390, while "host:" or "host:  " falls back to 3389.
                var port = server.Substring(server.IndexOf(":") + 1);

                if (string.IsNullOrWhiteSpace(port)) {
                    result = 3389;
                }
                else {
                    // int.Parse throws FormatException for non-numeric text such as "host:abc" and
                    // OverflowException beyond Int32; the value is not checked against the range 0
                    // to 65535.
                    result = int.Parse(port.Trim());
                }
            }
            else {
                // Input with no colon, including null or empty, returns 3389.
                result = 3389; // default rdp port
            }

            return result;
        }

        /// <summary>
        /// Gets the domain from the username.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns>The extracted domain name from "DOMAIN\\USER"</returns>
        public static string GetDomain(string username) {
            if (username == null)
                username = string.Empty;

            string result;

            if (username.Contains("\\")) {
                // Splits at the first backslash: "CORP\jdoe" gives "CORP". A name with no
                // backslash has no domain and yields an empty string.
                result = username.Substring(0, username.IndexOf("\\"));
                result = result == null ? string.Empty : result.Trim();
            }
            else {
                result = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Gets the user from the username.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns>The extracted user name from "DOMAIN\\USER"</returns>
        public static string GetUser(string username) {
            if (username == null)
                username = string.Empty;

            string result;

            if (username.Contains("\\")) {
                // Everything after the first backslash is the user, so "CORP\jdoe" gives "jdoe";
                // without a backslash the whole trimmed name is returned.
                result = username.Substring(username.IndexOf("\\") + 1);
                result = result == null ? string.Empty : result.Trim();
            }
            else {
                result = username.Trim();
            }

            return result;
        }

        /// <summary>
        /// Gets the username.
        /// </summary>
        /// <param name="domain">The domain.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public static string GetUsername(string domain, string user) {
            string result;

            if (string.IsNullOrWhiteSpace(domain)) {
                result = user.Trim();
            }
            else {
                result = string.Format(@"{0}\{1}", domain.Trim(), user.Trim());
            }

            return result;
        }

        /// <summary>
        /// Returns the Security Identifier (SID) for the given domain and username.
        /// </summary>
        /// <param name="domainName">The domain of the user.</param>
        /// <param name="accountName">The name of the user.</param>
        /// <returns>The user SID.</returns>
        public static string GetUserSID(string domainName, string accountName) {
            // An empty account returns an empty SID without a lookup.
            if (string.IsNullOrEmpty(accountName))
                return string.Empty;

            var account = new NTAccount(domainName, accountName);
            // Translate throws IdentityNotMappedException when the account cannot be resolved.
            var sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));

            return sid.ToString();
        }

        /// <summary>
        /// Gets the profile folder path for the specified user.
        /// </summary>
        /// <param name="domainName">The domain of the user.</param>
        /// <param name="accountName">The name of the user.</param>
        /// <returns>The user profile folder path.</returns>
        public static string GetUserProfileFolderPath(string domainName, string accountName) {
            // This call sits outside the try, so an unknown account throws here instead of
            // returning an empty path.
            string userSid = GetUserSID(domainName, accountName);
            string regPath = string.Format(@"{0}\{1}", REG_PATH_PROFILE_LIST, userSid);

            try {
                // Reads ProfileList\<SID>\ProfileImagePath; any registry failure, including a
                // missing key under the default throwOnError, is turned into an empty string.
                return ReadRegistry(Registry.LocalMachine, regPath, PROFILE_PATH);
            }
            catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the profile folder name for the specified user.
        /// </summary>
        /// <param name="domainName">The domain of the user.</param>
        /// <param name="accountName">The name of the user.</param>
        /// <returns>The user profile folder name.</returns>
        public static string GetUserProfileFolderName(string domainName, string accountName) {
            // An empty profile path gives an empty folder name.
            return Path.GetFileName(GetUserProfileFolderPath(domainName, accountName));
        }

        /// <summary>
        /// Parses the enum.
        /// </summary>
        /// <typeparam name="T">The type of the enum.</typeparam>
        /// <param name="member">The member.</param>
        /// <returns></returns>
        public static T ParseEnum<T>(object member) {
            return ParseEnum<T>(member.ToString());
        }

        /// <summary>
        /// Parses the enum.
        /// </summary>
        /// <typeparam name="T">The type of the enum.</typeparam>
        /// <param name="member">The member.</param>
        /// <returns></returns>
        public static T ParseEnum<T>(string member) {
            // Matching ignores case, so "red" parses to Red; an unknown name throws
            // ArgumentException.
            return (T)Enum.Parse(typeof(T), member, true);
        }

        /// <summary>
        /// Determines whether the registry exists.
        /// </summary>
        /// <param name="rootKey">The root key.</param>
        /// <param name="subKey">The sub key.</param>
        /// <returns>
        /// 	<c>true</c> if [is registry exists in the specified sub key]; otherwise, <c>false</c>.
        /// </returns>
        public static bool CheckRegistry(RegistryKey rootKey, string subKey) {
            var result = false;
            RegistryKey registry = null;

            try {
                registry = rootKey.OpenSubKey(subKey);
                result = registry != null;
            }
            finally {
                if (registry != null) {
                    registry.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Determines whether the registry exists.
        /// </summary>
        /// <param name="rootKey">The root key.</param>
        /// <param name="subKey">The sub key.</param>
        /// <param name="keyName">The key name.</param>
        /// <returns>
        /// 	<c>true</c> if [is registry exists in the specified sub key]; otherwise, <c>false</c>.
        /// </returns>
        public static bool CheckRegistry(RegistryKey rootKey, string subKey, string keyName) {
            var result = false;
            RegistryKey registry = null;

            try {
                registry = rootKey.OpenSubKey(subKey);

                if (registry == null)
                    return result;

                result = registry.GetValue(keyName) != null;
            }
            finally {
                if (registry != null) {
                    registry.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the registry with the specified key.
        /// </summary>
        /// <param name="rootKey">The root key.</param>
        /// <param name="subKey">The sub key.</param>
        public static IDictionary<string, object> ListRegistry(RegistryKey rootKey, string subKey) {
            return ListRegistry(rootKey, subKey, true);
        }

        /// <summary>
        /// Lists the registry with the specified key.
        /// </summary>
        /// <param name="rootKey">The root key.</param>
        /// <param name="subKey">The sub key.</param>
        public static IDictionary<string, object> ListRegistry(RegistryKey rootKey, string subKey, bool throwOnError) {
            IDictionary<string, object> result = null;
            RegistryKey registry = null;

            try {
                result = new Dictionary<string, object>();
                // KEY_READ
                registry = rootKey.OpenSubKey(subKey);

                // With throwOnError set, a missing key is not returned early; GetValueNames then
                // runs on null and throws NullReferenceException.
                if (registry == null && !throwOnError)
                    return result;

                foreach (var name in registry.GetValueNames()) {
                    var keyValue = registry.GetValue(name);
                    // Value names within one key are unique, so Add cannot see a duplicate.
                    result.Add(name, keyValue);
                }
            }
            finally {
                if (registry != null) {
                    registry.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the registry with the specified key.
        /// </summary>
        /// <param name="subKey">The sub key.</param>
        /// <param name="keyName">The key name.</param>
        public static string ReadRegistry(RegistryKey rootKey, string subKey, string keyName) {
            return ReadRegistry(rootKey, subKey, keyName, true);
        }

        /// <summary>
        /// Reads the registry with the specified key.
        /// </summary>
        /// <param name="subKey">The sub key.</param>
        /// <param name="keyName">The key name.</param>
        public static string ReadRegistry(RegistryKey rootKey, string subKey, string keyName, bool throwOnError) {
            string result = string.Empty;
            RegistryKey registry = null;

            try {
                registry = rootKey.OpenSubKey(subKey);

                // As in ListRegistry, throwOnError only works by letting the null key fail on the
                // next line.
                if (registry == null && !throwOnError)
                    return result;

                // A missing value gives null, which Convert.ToString turns into an empty string.
                result = Convert.ToString(registry.GetValue(keyName));
            }
            finally {
                if (registry != null) {
                    registry.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the registry with the specified key.
        /// </summary>
        /// <param name="rootKey">The root key.</param>
        /// <param name="subKey">The sub key.</param>
        /// <param name="keyName">The key name.</param>
        /// <param name="keyValue">The key value.</param>
        public static void WriteRegistry(RegistryKey rootKey, string subKey, string keyName, object keyValue, RegistryValueKind valueType) {
            RegistryKey registry = null;

            try {
                // CreateSubKey opens the key for writing, creating it if needed, so writes never
                // fail because the key is absent.
                registry = rootKey.CreateSubKey(subKey);
                registry.SetValue(keyName, keyValue, valueType);
            }
            finally {
                if (registry != null) {
                    registry.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates the registry with the specified key.
        /// </summary>
        /// <param name="rootKey">The root key.</param>
        /// <param name="subKey">The sub key.</param>
        public static void CreateRegistry(RegistryKey rootKey, string subKey) {
            RegistryKey registry = null;

            try {
                registry = rootKey.CreateSubKey(subKey);
            }
            finally {
                if (registry != null) {
                    registry.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes the registry with the specified key.
        /// </summary>
        /// <param name="rootKey">The root key.</param>
        /// <param name="subKey">The sub key.</param>
        public static void DeleteRegistry(RegistryKey rootKey, string subKey) {
            // DeleteSubKey throws if the key has subkeys, and also if the key is missing.
            rootKey.DeleteSubKey(subKey);
        }

        /// <summary>
        /// Deletes the registry with specific key.
        /// </summary>
        /// <param name="subKey">The sub key.</param>
        /// <param name="keyName">The key name.</param>
        public static void DeleteRegistry(RegistryKey rootKey, string subKey, string keyName) {
            DeleteRegistry(rootKey, subKey, keyName, true);
        }

        /// <summary>
        /// Deletes the registry with specific key.
        /// </summary>
        /// <param name="subKey">The sub key.</param>
        /// <param name="keyName">The key name.</param>
        public static void DeleteRegistry(RegistryKey rootKey, string subKey, string keyName, bool throwOnError) {
            RegistryKey registry = null;

            try {
                // The key is opened writable because DeleteValue needs write access.
                registry = rootKey.OpenSubKey(subKey, true);

                if (registry == null && !throwOnError)
                    return;

                // DeleteValue throws when the value name does not exist.
                registry.DeleteValue(keyName);
            }
            finally {
                if (registry != null) {
                    registry.Dispose();
                }
            }
        }

        /// <summary>
        /// Read the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <returns>string representation of the stream</returns>
        public static string ReadStream(Stream stream) {
            string result = string.Empty;
            StreamReader sr = null;

            try {
                sr = new StreamReader(stream, Encoding.UTF8);
                // Closing the reader also closes the stream passed in, so the caller cannot reuse
                // it afterwards.
                result = sr.ReadToEnd();
            }
            finally {
                if (sr != null) {
                    sr.Close();
                    sr.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the memory stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <returns>string representation of the stream</returns>
        public static string ReadMemoryStream(MemoryStream stream) {
            string result = string.Empty;
            StreamReader sr = null;

            try {
                sr = new StreamReader(stream, Encoding.UTF8);
                // The stream is read from its current position, so callers must rewind it first.
                result = sr.ReadToEnd();
            }
            finally {
                if (sr != null) {
                    sr.Close();
                    sr.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the memory stream.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <returns>MemoryStream representation of the XML document</returns>
        public static MemoryStream GetMemoryStream(string xml) {
            return new MemoryStream(Encoding.UTF8.GetBytes(xml));
        }

        /// <summary>
        /// Ensures the directory.
        /// </summary>
        /// <param name="file">The file.</param>
        public static void EnsureDirectory(string file) {
            // Creates the folder that will hold the file, not a folder named after the file;
            // CreateDirectory also builds any missing parents. A plain file name has no folder
            // part and lives in the current directory, which exists.
            var path = Path.GetDirectoryName(file);

            if (!string.IsNullOrEmpty(path) && !Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Deletes the directory.
        /// </summary>
        /// <param name="dir">The directory.</param>
        public static void DeleteDirectory(string dir, bool recursive) {
            if (Directory.Exists(dir)) {
                Directory.Delete(dir, recursive);
            }
        }

        /// <summary>
        /// Moves the directory.
        /// </summary>
        /// <param name="sourceDirName">The source dir name.</param>
        /// <param name="destDirName">The dest dir name.</param>
        /// <param name="overwrite">if set to <c>true</c> [overwrite].</param>
        public static void MoveDirectory(string sourceDirName, string destDirName, bool overwrite) {
            // The move is a copy followed by a delete, so it works across volumes, but if the copy
            // throws the source is left untouched, and if the delete fails both copies remain.
            CopyDirectory(sourceDirName, destDirName, true, overwrite);
            // With overwrite off the copy may land in a timestamped folder instead of destDirName,
            // yet the source is still deleted.
            Directory.Delete(sourceDirName, true);
        }

        /// <summary>
        /// Copies the directory.
        /// </summary>
        /// <param name="sourceDirName">The source dir name.</param>
        /// <param name="destDirName">The dest dir name.</param>
        /// <param name="recursive">if set to <c>true</c> [recursive].</param>
        /// <param name="overwrite">if set to <c>true</c> [overwrite].</param>
        public static void CopyDirectory(string sourceDirName, string destDirName, bool recursive, bool overwrite) {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists) {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }
            else {
                if (overwrite) {
                    if (!Directory.Exists(destDirName)) {
                        Directory.CreateDirectory(destDirName);
                    }
                }
                else {
                    if (Directory.Exists(destDirName)) {
                        // Without overwrite, an existing destination is never merged into: a new
                        // sibling is made with a timestamp suffix, e.g. "Backup" becomes "Backup
                        // 2024-05-01 13-07-42"; the hyphens keep the name valid as a folder name.
                        destDirName = destDirName + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
                        Directory.CreateDirectory(destDirName);
                    }
                    else {
                        Directory.CreateDirectory(destDirName);
                    }
                }
            }

            // Files are copied before subfolders, and each subfolder is copied by a recursive call
            // that applies the same overwrite rule on its own, so with overwrite off a clashing
            // subfolder also gets its own timestamped name.
            foreach (FileInfo file in dir.GetFiles()) {
                string tempPath = Path.Combine(destDirName, file.Name);
                // With overwrite off the destination folder was just created, so CopyTo without
                // overwrite succeeds unless two sources share a name.
                file.CopyTo(tempPath, overwrite);
            }

            if (recursive) {
                foreach (DirectoryInfo subdir in dir.GetDirectories()) {
                    string tempPath = Path.Combine(destDirName, subdir.Name);
                    CopyDirectory(subdir.FullName, tempPath, recursive, overwrite);
                }
            }
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="file">The file.</param>
        public static void DeleteFile(string file, bool recursive) {
            // The recursive flag has no effect here, and a missing file is skipped without error.
            if (File.Exists(file)) {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Moves the file.
        /// </summary>
        /// <param name="sourceFileName">The source file name.</param>
        /// <param name="destFileName">The dest file name.</param>
        /// <param name="overwrite">if set to <c>true</c> [overwrite].</param>
        public static void MoveFile(string sourceFileName, string destFileName, bool overwrite) {
            CopyFile(sourceFileName, destFileName, overwrite);
            // The source is deleted only after CopyFile returns; with overwrite off the file may
            // end up under a timestamped name.
            File.Delete(sourceFileName);
        }

        /// <summary>
        /// Copies the file.
        /// </summary>
        /// <param name="sourceFileName">The source file name.</param>
        /// <param name="destFileName">The dest file name.</param>
        /// <param name="overwrite">if set to <c>true</c> [overwrite].</param>
        public static void CopyFile(string sourceFileName, string destFileName, bool overwrite) {
            FileInfo file = new FileInfo(sourceFileName);

            if (!file.Exists) {
                // A missing source file raises DirectoryNotFoundException rather than
                // FileNotFoundException, so callers must catch that type.
                throw new DirectoryNotFoundException("Source file does not exist or could not be found: " + sourceFileName);
            }
            else {
                if (overwrite) {
                    if (File.Exists(destFileName)) {
                        File.Copy(sourceFileName, destFileName, overwrite);
                    }
                    else {
                        File.Copy(sourceFileName, destFileName);
                    }
                }
                else {
                    if (File.Exists(destFileName)) {
                        string dir = Path.GetDirectoryName(destFileName);
                        string name = Path.GetFileNameWithoutExtension(destFileName);
                        string ext = Path.GetExtension(destFileName);
                        // Without overwrite, an existing target keeps its place and the copy gets
                        // the timestamp before the extension, e.g. "log.txt" becomes "log
                        // 2024-05-01 13-07-42.txt"; two copies in the same second still collide
                        // and throw.
                        string newName = name + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ext;
                        destFileName = Path.Combine(dir, newName);
                        File.Copy(sourceFileName, destFileName);
                    }
                    else {
                        File.Copy(sourceFileName, destFileName);
                    }
                }
            }
        }

        /// <summary>
        /// Read the specified file.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns>string representation of the file</returns>
        public static string Read(string file) {
            string result = string.Empty;
            FileStream fs = null;
            StreamReader sr = null;

            try {
                fs = new FileStream(file, FileMode.Open, FileAccess.Read);
                sr = new StreamReader(fs);
                result = sr.ReadToEnd();
            }
            catch (Exception ex) {
                // Only the message and the inner exception are kept; the caught exception's own
                // stack trace is not passed on.
                throw new FileIOException(ex.Message, ex.InnerException);
            }
            finally {
                if (sr != null) {
                    sr.Close();
                    sr.Dispose();
                }

                if (fs != null) {
                    fs.Close();
                    fs.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Writes to the specified file.
        /// </summary>
        /// <param name="file">The file.</param>
        public static void Write(string file, string data) {
            FileStream fs = null;
            StreamWriter sw = null;

            try {
                EnsureDirectory(file);

                // FileMode.Create truncates an existing file, so the old contents are fully
                // replaced.
                fs = new FileStream(file, FileMode.Create, FileAccess.Write);
                sw = new StreamWriter(fs);
                sw.Write(data);
            }
            catch (Exception ex) {
                throw new FileIOException(ex.Message, ex.InnerException);
            }
            finally {
                if (sw != null) {
                    sw.Close();
                    sw.Dispose();
                }

                if (fs != null) {
                    fs.Close();
                    fs.Dispose();
                }
            }
        }

        /// <summary>
        /// Serialize the specified list.
        /// </summary>
        /// <param name="obj">The list.</param>
        /// <returns>XML string representation of the object</returns>
        public static string SerializeList<T>(List<T> obj) {
            string result = string.Empty;

            MemoryStream stream = null;
            XmlTextWriter writer = null;

            try {
                if (obj == null)
                    return result;

                stream = new MemoryStream();
                writer = new XmlTextWriter(stream, Encoding.UTF8);
                // The root element is the item type name plus "s", e.g. List<Server> gives
                // <Servers>; DeserializeList builds the same root, so the two must stay in step.
                var root = new XmlRootAttribute(typeof(T).Name + "s");
                XmlSerializer serializer = new XmlSerializer(typeof(List<T>), root);
                serializer.Serialize(writer, obj);
                // The stream is rewound so the read starts at the XML declaration instead of the
                // end.
                stream.Seek(0, SeekOrigin.Begin);
                // The writer is not flushed before this read, so the result depends on the
                // serializer having already flushed into the stream.
                result = ReadMemoryStream(stream);
            }
            catch (Exception ex) {
                throw new SerializationException(ex.Message, ex.InnerException);
            }
            finally {
                if (writer != null) {
                    writer.Close();
                    writer.Dispose();
                }

                if (stream != null) {
                    stream.Close();
                    stream.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Serialize the specified object.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns>XML string representation of the object</returns>
        public static string Serialize<T>(T obj) {
            string result = string.Empty;

            MemoryStream stream = null;
            XmlTextWriter writer = null;

            try {
                if (obj == null)
                    return result;

                stream = new MemoryStream();
                writer = new XmlTextWriter(stream, Encoding.UTF8);
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                serializer.Serialize(writer, obj);
                stream.Seek(0, SeekOrigin.Begin);
                result = ReadMemoryStream(stream);
            }
            catch (Exception ex) {
                throw new SerializationException(ex.Message, ex.InnerException);
            }
            finally {
                if (writer != null) {
                    writer.Close();
                    writer.Dispose();
                }

                if (stream != null) {
                    stream.Close();
                    stream.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Deserialize the specified XML string.
        /// </summary>
        /// <param name="xml">The XML string.</param>
        /// <returns>List of objects from the XML string</returns>
        public static List<T> DeserializeList<T>(string xml) {
            List<T> result = null;

            MemoryStream stream = null;
            XmlTextReader reader = null;

            try {
                result = new List<T>();

                // Blank input gives an empty list, never null.
                if (string.IsNullOrWhiteSpace(xml))
                    return result;

                stream = GetMemoryStream(xml);
                reader = new XmlTextReader(stream);
                // With no resolver, external entities and DTD references in the input are not
                // fetched.
                reader.XmlResolver = null;
                var root = new XmlRootAttribute(typeof(T).Name + "s");
                XmlSerializer serializer = new XmlSerializer(typeof(List<T>), root);
                result = (List<T>)serializer.Deserialize(reader);
            }
            catch (Exception ex) {
                throw new DeserializationException(ex.Message, ex.InnerException);
            }
            finally {
                if (reader != null) {
                    reader.Close();
                    reader.Dispose();
                }

                if (stream != null) {
                    stream.Close();
                    stream.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Deserialize the specified XML string.
        /// </summary>
        /// <param name="xml">The XML string.</param>
        /// <returns>Object from the XML string</returns>
        public static T Deserialize<T>(string xml) {
            var result = default(T);

            MemoryStream stream = null;
            XmlTextReader reader = null;

            try {
                // Blank input returns default(T), which is null for reference types.
                if (string.IsNullOrWhiteSpace(xml))
                    return result;

                stream = GetMemoryStream(xml);
                reader = new XmlTextReader(stream);
                reader.XmlResolver = null;
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                result = (T)serializer.Deserialize(reader);
            }
            catch (Exception ex) {
                throw new DeserializationException(ex.Message, ex.InnerException);
            }
            finally {
                if (reader != null) {
                    reader.Close();
                    reader.Dispose();
                }

                if (stream != null) {
                    stream.Close();
                    stream.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Deep clone.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns></returns>
        public static T DeepClone<T>(T obj) {
            var result = default(T);

            MemoryStream stream = null;

            try {
                stream = new MemoryStream();
                var formatter = new BinaryFormatter();
                // Every type in the object graph must be marked [Serializable], or Serialize
                // throws SerializationException.
                formatter.Serialize(stream, obj);
                // The stream is rewound so Deserialize reads from the first byte written.
                stream.Position = 0;
                result = (T)formatter.Deserialize(stream);
            }
            finally {
                if (stream != null) {
                    stream.Close();
                    stream.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Determines whether [is shortcut exists] [the specified shortcut].
        /// </summary>
        /// <param name="shortcutFile">The shortcut.</param>
        /// <returns>
        /// 	<c>true</c> if [is shortcut exists] [the specified shortcut]; otherwise, <c>false</c>.
        /// </returns>
        public static bool CheckShortcut(string shortcutFile) {
            return File.Exists(shortcutFile);
        }

        /// <summary>
        /// Determines whether [is shortcut exists deeply] [the specified shortcut file].
        /// </summary>
        /// <param name="shortcutFile">The shortcut.</param>
        /// <param name="executableFile">The executable file.</param>
        /// <returns>
        /// 	<c>true</c> if [is shortcut exists deeply] [the specified shortcut file]; otherwise, <c>false</c>.
        /// </returns>
        public static bool CheckShortcutDeep(string shortcutFile, string executableFile) {
            var shortcut = LoadShortcut(shortcutFile);

            if (shortcut == null)
                return false;

            return CheckShortcutDeep(shortcut, executableFile);
        }

        /// <summary>
        /// Determines whether [is shortcut exists deeply] [the specified shortcut].
        /// </summary>
        /// <param name="shortcut">The shortcut.</param>
        /// <param name="executableFile">The executable file.</param>
        /// <returns>
        /// 	<c>true</c> if [is shortcut exists deeply] [the specified shortcut]; otherwise, <c>false</c>.
        /// </returns>
        public static bool CheckShortcutDeep(object shortcut, string executableFile) {
            // The stored target path is compared by file name only, case-insensitively, so
            // "C:\a\app.exe" and "D:\b\APP.EXE" count as a match; the folders are ignored.
            var targetShortcut = Path.GetFileName(((ShellLinkObject)shortcut).Path);
            var targetExecutable = Path.GetFileName(executableFile);
            return targetShortcut.Equals(targetExecutable, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Loads the shortcut.
        /// </summary>
        /// <param name="shortcutFile">The shortcut.</param>
        /// <returns></returns>
        public static ShellLinkObject LoadShortcut(string shortcutFile) {
            var shell = new Shell32.Shell();
            // NameSpace gives null for a folder that does not exist, such as the null or empty
            // folder name of a shortcut path with no directory part.
            var dir = shell.NameSpace(Path.GetDirectoryName(shortcutFile));
            var fileName = Path.GetFileName(shortcutFile);

            // Item returns null when the file name is not in the folder, and then so does this
            // method, as it does for a missing folder; the callers' null checks expect that.
            FolderItem folderItem = dir == null ? null : dir.Items().Item(fileName);
            return folderItem == null ? null : (ShellLinkObject)folderItem.GetLink;
        }

        /// <summary>
        /// Creates the shortcut.
        /// </summary>
        /// <param name="shortcutFile">The shortcut.</param>
        /// <param name="executableFile">The executable file.</param>
        public static void CreateShortcut(string shortcutFile, string executableFile) {
            CreateShortcut(shortcutFile, executableFile, string.Empty);
        }

        /// <summary>
        /// Creates the shortcut.
        /// </summary>
        /// <param name="shortcutFile">The shortcut.</param>
        /// <param name="executableFile">The executable file.</param>
        /// <param name="iconFile">The icon file.</param>
        public static void CreateShortcut(string shortcutFile, string executableFile, string iconFile) {
            var shell = new IWshRuntimeLibrary.WshShell();
            IWshRuntimeLibrary.WshShortcut wshShortcut = (IWshRuntimeLibrary.WshShortcut)shell.CreateShortcut(shortcutFile);
            wshShortcut.TargetPath = executableFile;
            // The working directory is the executable's own folder, so relative paths the program
            // opens resolve next to it.
            wshShortcut.WorkingDirectory = Path.GetDirectoryName(executableFile);

            if (string.IsNullOrWhiteSpace(iconFile)) {
                // The ",0" suffix selects the first icon resource embedded in the executable, for
                // example "C:\app\client.exe,0".
                wshShortcut.IconLocation = executableFile + ",0";
            }
            else {
                wshShortcut.IconLocation = iconFile;
            }

            wshShortcut.Arguments = string.Empty;
            // Nothing reaches disk until Save; an existing shortcut at the same path is replaced
            // with these settings.
            wshShortcut.Save();
        }

        /// <summary>
        /// Changes the shortcut.
        /// </summary>
        /// <param name="shortcutFile">The shortcut.</param>
        /// <param name="newTarget">The new target.</param>
        public static void ChangeShortcut(string shortcutFile, string newTarget) {
            var shortcut = LoadShortcut(shortcutFile);

            if (shortcut == null)
                return;

            ChangeShortcut(shortcut, newTarget);
        }

        /// <summary>
        /// Changes the shortcut.
        /// </summary>
        /// <param name="shortcut">The shortcut.</param>
        /// <param name="newTarget">The new target.</param>
        public static void ChangeShortcut(object shortcut, string newTarget) {
            // The object must be a ShellLinkObject loaded from a shell folder item; any other
            // object fails this cast with an InvalidCastException.
            var link = (ShellLinkObject)shortcut;
            link.Path = newTarget;
            // Type.Missing makes the link save back to the file it was loaded from.
            link.Save(Type.Missing);
        }

        /// <summary>
        /// Deletes the shortcut.
        /// </summary>
        /// <param name="shortcutFile">The shortcut.</param>
        public static void DeleteShortcut(string shortcutFile) {
            if (File.Exists(shortcutFile)) {
                File.Delete(shortcutFile);
            }
        }
    }
}
