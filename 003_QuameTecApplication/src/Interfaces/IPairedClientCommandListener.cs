using System;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// Paired-client side of the command channel -  the client's local TCP listener
    /// is how the master pushes Force Disconnect / Master Offline, since the once-
    /// per-client inbound firewall carve-out covers
    /// the MANIAC host process only, not every connecting client -- each paired
    /// client must open its own dedicated TCP port at pairing time for the master
    /// to connect back to. Supervisory/administrative only, never content delivery.
    /// </summary>
    public interface IPairedClientCommandListener
    {
        bool IsRunning { get; }
        /// <summary>
        /// Meaningful only while IsRunning is true.
        /// </summary>
        int ActivePort { get; }

        /// <param name="onForceDisconnect">Called (clientId) when the master
        ///     disconnects this specific device silently -- caller is expected to
        ///     hand this off to ILicenseSyncService-equivalent client teardown
        ///     without marshalling across threads itself (this already runs off the
        ///     UI thread; the caller must marshal).</param>
        /// <param name="onMasterOffline">Called when the master sends an explicit
        ///     shutdown notification -- play out the standard offline message.</param>
        /// <returns>The actual bound port.</returns>
        int Start(Action<string> onForceDisconnect, Action<string> onMasterOffline);
        /// <summary>
        /// Stops the listener, after which the master can no longer push Force Disconnect or Master
        /// Offline commands.
        /// </summary>
        void Stop();
    }
}
