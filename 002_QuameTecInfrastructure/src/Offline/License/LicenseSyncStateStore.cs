using System;
using System.IO;
using System.Web.Script.Serialization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Offline.License
{
    /// <summary>
    /// Plain JSON file holding the one tracked request code and its sync times (see
    /// <see cref="ILicenseSyncStateStore"/>). Load returns null when the file is absent or
    /// unreadable.
    /// </summary>
    public sealed class LicenseSyncStateStore : ILicenseSyncStateStore
    {
        private readonly string _stateFilePath;

        public LicenseSyncStateStore(string stateFilePath)
        {
            if (string.IsNullOrEmpty(stateFilePath)) throw new ArgumentException("stateFilePath");
            _stateFilePath = stateFilePath;
        }

        public LicenseSyncStateDto Load()
        {
            if (!File.Exists(_stateFilePath))
            {
                return null;
            }

            try
            {
                return new JavaScriptSerializer().Deserialize<LicenseSyncStateDto>(File.ReadAllText(_stateFilePath));
            }
            catch (Exception)
            {
                // An unreadable state file counts as "nothing tracked".
                return null;
            }
        }

        public void Save(LicenseSyncStateDto state)
        {
            if (state == null) throw new ArgumentNullException("state");

            string directory = Path.GetDirectoryName(_stateFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(_stateFilePath, new JavaScriptSerializer().Serialize(state));
        }

        public void Clear()
        {
            if (File.Exists(_stateFilePath))
            {
                File.Delete(_stateFilePath);
            }
        }
    }
}
