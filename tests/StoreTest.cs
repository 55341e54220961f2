using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melnozo.Win.Core.Tests
{
    /// <summary>
    /// Points the directory, logon and terminal server stand-ins at a fresh folder for each test,
    /// and removes it afterwards.
    /// </summary>
    public abstract class StoreTest : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "melnozo-tests", Guid.NewGuid().ToString("N"));

        protected StoreTest()
        {
            Directory.CreateDirectory(this.Folder);
            Environment.SetEnvironmentVariable("MELNOZO_DIRECTORY_STORE", Path.Combine(this.Folder, "directory"));
            Environment.SetEnvironmentVariable("MELNOZO_SESSIONS_FILE", Path.Combine(this.Folder, "sessions.txt"));
        }

        public void Dispose()
        {
            Directory.Delete(this.Folder, true);
        }
    }
}
