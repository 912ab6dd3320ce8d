using System;
using System.Data.SQLite;
using System.IO;
using QuameTec.Application.Interfaces;
using QuameTec.Infrastructure.Offline.Storage;

namespace QuameTec.Tests
{
    /// <summary>
    /// OfflineStoragePaths takes its base root from the per-user pointer file
    /// (LocalApplicationData\QuameTec\offline-storage-location.txt); each test points it at a temp
    /// store folder and puts the previous pointer back afterwards. Test classes deriving from it
    /// join the "OfflineStorageLocation" collection so they never run at once.
    /// </summary>
    public abstract class OfflineStoreTestBase : IDisposable
    {
        protected readonly string _root = Path.Combine(Path.GetTempPath(), "qt-offline-" + Guid.NewGuid().ToString("N"));
        protected readonly string _store;
        protected readonly IOfflineCatalogRepository _catalog = new OfflineCatalogRepository();
        protected readonly string _pointer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuameTec", "offline-storage-location.txt");
        private readonly string _previousPointer;

        protected OfflineStoreTestBase()
        {
            _previousPointer = File.Exists(_pointer) ? File.ReadAllText(_pointer) : null;
            _store = Path.Combine(_root, "store");
            Directory.CreateDirectory(Path.GetDirectoryName(_pointer));
            File.WriteAllText(_pointer, _store);
            _catalog.EnsureCreated();
        }

        public virtual void Dispose()
        {
            if (_previousPointer != null) File.WriteAllText(_pointer, _previousPointer);
            else File.Delete(_pointer);
            SQLiteConnection.ClearAllPools();
            Directory.Delete(_root, true);
        }
    }
}
