/*
 * Master side of pairing: starts and stops the host, accepts or rejects pending requests by
 * request id, and revokes paired devices by client id. Both lists are ObservableCollections, which
 * raise change notifications.
 */
using System.Collections.ObjectModel;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IMasterHostingService
    {
        bool IsRunning { get; }
        int ActivePort { get; }
        int MaxPairedClients { get; set; }
        ObservableCollection<PendingPairingRequestDto> PendingRequests { get; }
        ObservableCollection<PairedDeviceDto> PairedDevices { get; }

        string Start();
        void Stop();
        void Accept(string requestId);
        void Reject(string requestId);
        void Revoke(string clientId);
    }
}
