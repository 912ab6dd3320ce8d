using QuameTec.Infrastructure.Diagnostics;

namespace QuameTec.Infrastructure.Offline.Pairing
{
    /// <summary>
    /// Diagnostic trace of pairing, LAN content and playback steps; lines go to the app's
    /// diagnostic log (AppErrorLog) under the "Pairing" category.
    /// </summary>
    public static class PairingDiagnosticsLog
    {
        public static void Log(string message)
        {
            AppErrorLog.Log("Pairing", message);
        }
    }
}
