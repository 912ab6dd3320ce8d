using System;
using QuameTec.Infrastructure.Media;
using QuameTec.Infrastructure.Offline.Pairing;
using LibVLCSharp.Shared;

namespace QuameTec.Desktop.Wpf.Media;

/// <summary>
/// Owns one LibVLC/MediaPlayer pair and forwards LibVLC log output to the diagnostics log.
/// </summary>
internal sealed class VlcEngine : IDisposable
{
    private LibVLC? _libVlc;
    private MediaPlayer? _player;
    /// <summary>
    /// Volatile because LibVLC raises log callbacks on its own threads while the UI thread may read
    /// ActiveVoutModule.
    /// </summary>
    private volatile string? _activeVoutModule;

    public event Action<string>? VoutErrorLogged;

    public MediaPlayer? Player => _player;
    public LibVLC? LibVlc => _libVlc;
    public string? ActiveVoutModule => _activeVoutModule;

    public VlcEngine(string[] args)
    {
        _libVlc = new LibVLC(args);
        _libVlc.Log += OnLog;
        _player = new MediaPlayer(_libVlc);
    }

    /// <summary>
    /// Runs on LibVLC threads; the vout module name is tracked for every level, while only
    /// non-benign errors reach the log.
    /// </summary>
    private void OnLog(object? sender, LogEventArgs e)
    {
        try
        {
            var moduleName = VlcLogClassifier.TryParseVoutModule(e.Message);
            // Logs a module only when it changes, so repeated lines naming the same module do not
            // flood the diagnostics log.
            if (moduleName != null && !string.Equals(moduleName, _activeVoutModule, StringComparison.Ordinal))
            {
                _activeVoutModule = moduleName;
                PairingDiagnosticsLog.Log($"libvlc: using vout display module \"{moduleName}\"");
            }

            if (e.Level != LogLevel.Error) return;
            if (VlcLogClassifier.IsBenignPlaybackNoise(e.Module, e.Message)) return;

            // The message is passed through RedactPlaybackToken before it is written or raised to
            // subscribers.
            var line = $"libvlc [{e.Level}] {e.Module}: {VlcLogClassifier.RedactPlaybackToken(e.Message)}";
            PairingDiagnosticsLog.Log(line);
            if (VlcLogClassifier.IsVoutError(e.Module, e.Message))
            {
                VoutErrorLogged?.Invoke(line);
            }
        }
        catch (Exception)
        {
            // Never let logging break playback.
        }
    }

    /// <summary>
    /// Stops playback, releases native objects, and clears the references so
    /// <see cref="Player"/>/<see cref="LibVlc"/> no longer expose disposed native objects.
    /// The player is stopped and disposed before LibVLC itself is disposed.
    /// </summary>
    public void Dispose()
    {
        // References are cleared before any native call, so a Stop or Dispose that throws still
        // leaves Player and LibVlc returning null.
        var player = _player;
        var libVlc = _libVlc;
        _player = null;
        _libVlc = null;

        if (player != null)
        {
            try { player.Stop(); }
            catch (Exception ex) { PairingDiagnosticsLog.Log($"VlcEngine: Stop threw: {ex}"); }
            try { player.Dispose(); }
            catch (Exception ex) { PairingDiagnosticsLog.Log($"VlcEngine: player Dispose threw: {ex}"); }
        }

        if (libVlc != null)
        {
            // Unhooks the log handler before LibVLC is disposed so no callback arrives on a
            // half-released engine.
            try { libVlc.Log -= OnLog; }
            catch (Exception) { }
            try { libVlc.Dispose(); }
            catch (Exception ex) { PairingDiagnosticsLog.Log($"VlcEngine: LibVLC Dispose threw: {ex}"); }
        }
    }
}
