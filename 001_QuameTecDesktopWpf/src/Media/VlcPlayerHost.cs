using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuameTec.Infrastructure.Media;
using QuameTec.Infrastructure.Offline.Playback;
using QuameTec.Infrastructure.Offline.Pairing;
using LibVLCSharp.Shared;

namespace QuameTec.Desktop.Wpf.Media
{
    /// <summary>
    /// VLC player wrapper backed by LibVLCSharp.
    ///
    /// Supports:
    ///      - Online playback via http:// URL
    ///      - Offline stream playback: decrypted bytes served to VLC through a loopback HTTP server
    ///
    /// Every play and stop is enqueued into <see cref="MediaSwitchQueue"/> and executed one at a time
    /// on its thread, so a switch and a stop never overlap. A sampler watches running playback for
    /// lost pictures and restarts the current video (at most twice), optionally with a fallback vout.
    /// The switch path takes <see cref="_engineLock"/> while it replaces media or the engine.
    /// <see cref="Dispose"/> should be called when the owning window closes.
    /// </summary>
    public sealed class VlcPlayerHost : IDisposable
    {
        #region Repro switches

        private static readonly string ReproSwitch = (Environment.GetEnvironmentVariable("QUAMETEC_PLAYER_REPRO") ?? string.Empty).Trim().ToLowerInvariant();
        // QUAMETEC_PLAYER_REPRO - diagnostic switches, read once at startup.
        static readonly bool ReproNoStop = ReproSwitch == "nostop";
        static int _dummyVoutPending = ReproSwitch == "dummyvout" ? 1 : 0;
        static volatile bool _dummyEngineLive;

        // Set once the loopback server has been used, so unpublishing never creates it.
        static volatile bool _loopbackServerUsed;
        const int StopTimeoutMs = 5000;

        #endregion
        readonly object _engineLock = new object();
        VlcEngine _engine;
        VoutChoice _vout;
        MediaPlayer _player { get { var engine = _engine; return engine != null ? engine.Player : null; } }

        readonly MediaSwitchQueue _switchQueue;
        int _switchGeneration;
        readonly object _seekLock = new object();
        int _pendingSeekGeneration;
        long _pendingSeekMs;

        // Current media; disposed on the next switch, on an engine rebuild or on Dispose.
        LibVLCSharp.Shared.Media _currentMedia;

        #region Health signals

        public const string PlaybackFailedMessage = "Video could not be displayed on this PC.";
        const int MaxRecoveriesPerVideo = 2;
        const int SampleIntervalMs = 1000;
        const int FirstPictureIntervalMs = 250;
        readonly object _sessionLock = new object();
        readonly object _sampleLock = new object();
        readonly PictureLossDetector _detector = new PictureLossDetector();
        PlaybackSession _latestSession;
        volatile PlaybackSession _activeSession;
        Timer _sampleTimer;
        // Always accessed under _sampleLock.
        int _sampleTimerPeriod = -1;
        int _sampling;
        int _seeking;
        int _switching;
        const int InFlightWaitMs = 1000;
        volatile string _lastVoutError;
        volatile bool _stateIsPlaying;
        volatile bool _isBuffering;

        #endregion

        #region State + render

        nint _hwnd;
        int? _volume;
        volatile bool _disposed;

        public MediaPlayer Player => _player;
        public long Length { get { var p = _player; return p != null ? p.Length : 0; } }
        public long Time { get { var p = _player; return p != null ? p.Time : 0; } }
        public float Position { get { var p = _player; return p != null ? p.Position : 0; } }
        public bool IsPlaying { get { var p = _player; return p != null ? p.IsPlaying : false; } }

        public event Action<float> PositionChanged;
        public event Action<long> TimeChanged;
        public event Action<long> LengthChanged;
        public event Action<VlcPlayerState> StateChanged;
        public event Action<float> Buffering;
        public event Action EndReached;
        public event Action<string> PlaybackFailed;

        #endregion

        #region Watermark
        Timer _marqueeTimer;

        const int MarqueeMinDwellMs = 3500;
        const int MarqueeMaxDwellMs = 6500;
        static readonly int[] _marqueePosValues = { 1, 6, 9, 10, 5 };

        string _marqueeText;
        int _marqueeSize = 28;

        // Random position picker - avoids the same cell twice in a row.
        // DVD-player feel.
        readonly Random _rng = new Random();
        int _lastMarqueePosValue = -1;

        #endregion

        public VlcPlayerHost()
        {
            Core.Initialize(ResolveLibVlcDirectory());

            // Older releases staged PlaybackTemp decrypt copies here.
            CleanupLegacyTempDirectory();

            VoutChoice initialVout;
            try { initialVout = new PlaybackSettingsStore().LoadSavedVout(); }
            catch (Exception ex) { PairingDiagnosticsLog.Log("VlcPlayerHost: LoadSavedVout threw, using Default: " + ex); initialVout = VoutChoice.Default; }
            _vout = initialVout;
            _engine = CreateEngine(initialVout);

            AttachEvents(_engine.Player);
            _engine.VoutErrorLogged += OnVoutErrorLogged;

            _sampleTimer = new Timer(OnSampleTimer, null, Timeout.Infinite, Timeout.Infinite);
            _switchQueue = new MediaSwitchQueue(ExecuteSwitch);
        }

        static VlcEngine CreateEngine(VoutChoice vout)
        {
            string logoPath = ResolveLogoFilePath();
            PlaybackMachineClass machine = PlaybackHardwareProfile.Current;
            string[] startupArgs = VlcStartupArgs.Build(machine, vout, logoPath);
            _dummyEngineLive = false;
            // Exchange makes the dummy vout one-shot: only the first engine built after startup
            // gets it.
            if (Interlocked.Exchange(ref _dummyVoutPending, 0) != 0)
            {
                _dummyEngineLive = true;
                var withDummy = new string[startupArgs.Length + 1];
                Array.Copy(startupArgs, withDummy, startupArgs.Length);
                withDummy[startupArgs.Length] = "--vout=dummy";
                startupArgs = withDummy;
                PairingDiagnosticsLog.Log("VlcPlayerHost: QUAMETEC_PLAYER_REPRO=dummyvout - first engine uses --vout=dummy.");
            }
            PairingDiagnosticsLog.Log("VlcPlayerHost startup args: " + string.Join(" ", startupArgs) + " | machine=" + machine + " vout=" + vout + " | logoPath=" + (logoPath ?? "(null - resource extraction failed, see prior log lines)"));
            return new VlcEngine(startupArgs);
        }

        void AttachEvents(MediaPlayer p)
        {
            p.PositionChanged += OnPositionChanged;
            p.TimeChanged += OnTimeChanged;
            p.LengthChanged += OnLengthChanged;
            p.Buffering += OnBuffering;
            p.EndReached += OnEndReached;
            p.Playing += OnPlaying;
            p.Paused += OnPaused;
            p.Stopped += OnStopped;
            p.EncounteredError += OnError;
        }

        void DetachEvents(MediaPlayer p)
        {
            p.PositionChanged -= OnPositionChanged;
            p.TimeChanged -= OnTimeChanged;
            p.LengthChanged -= OnLengthChanged;
            p.Buffering -= OnBuffering;
            p.EndReached -= OnEndReached;
            p.Playing -= OnPlaying;
            p.Paused -= OnPaused;
            p.Stopped -= OnStopped;
            p.EncounteredError -= OnError;
        }

        void OnPositionChanged(object s, MediaPlayerPositionChangedEventArgs e) { var h = PositionChanged; if (h != null) h(e.Position); }
        void OnTimeChanged(object s, MediaPlayerTimeChangedEventArgs e) { var h = TimeChanged; if (h != null) h(e.Time); }
        void OnLengthChanged(object s, MediaPlayerLengthChangedEventArgs e) { var h = LengthChanged; if (h != null) h(e.Length); }
        /// <summary>
        /// Cache is a percentage; below 100 the detector is told playback is buffering, not frozen.
        /// </summary>
        void OnBuffering(object s, MediaPlayerBufferingEventArgs e) { _isBuffering = e.Cache < 100f; var h = Buffering; if (h != null) h(e.Cache); }
        void OnEndReached(object s, EventArgs e) { _stateIsPlaying = false; StopSampling(); var session = _activeSession; if (session != null) { session.Done = true; LogSummary(session); } var h = EndReached; if (h != null) h(); }

        void OnPlaying(object s, EventArgs e)
        {
            _stateIsPlaying = true;
            var session = _activeSession;
            // Recorded once per session: a later Playing event after a pause does not overwrite
            // it.
            if (session != null && session.PlayingMs < 0) session.PlayingMs = session.SinceClick.ElapsedMilliseconds;
            // A session without a first picture yet is polled every 250 ms; after that every 1000
            // ms. StartSampling ignores a repeated period.
            StartSampling(session != null && session.FirstPictureMs < 0 ? FirstPictureIntervalMs : SampleIntervalMs);

            // A start time queued by the switch is applied once playback is actually running.
            long seekMs = 0;
            int gen = 0;
            lock (_seekLock)
            {
                if (_pendingSeekMs > 0)
                {
                    seekMs = _pendingSeekMs;
                    gen = _pendingSeekGeneration;
                    _pendingSeekMs = 0;
                }
            }
            if (seekMs > 0)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        // Raised before the early return so WaitForInFlightPlayerReads sees the seek in flight.
                        Interlocked.Exchange(ref _seeking, 1);
                        // A seek queued by an earlier switch is dropped: the generation changed,
                        // or a switch is replacing the media right now and would seek the wrong
                        // video.
                        if (Volatile.Read(ref _switching) != 0 || gen != Volatile.Read(ref _switchGeneration)) return;
                        SeekToTime(seekMs);
                    }
                    catch (Exception ex)
                    {
                        PairingDiagnosticsLog.Log("VlcPlayerHost: start-time seek threw: " + ex);
                    }
                    finally { Interlocked.Exchange(ref _seeking, 0); }
                });
            }

            RaiseState(VlcPlayerState.Playing);
        }
        void OnPaused(object s, EventArgs e) { _stateIsPlaying = false; StopSampling(); RaiseState(VlcPlayerState.Paused); }
        void OnStopped(object s, EventArgs e) { _stateIsPlaying = false; StopSampling(); RaiseState(VlcPlayerState.Stopped); }
        void OnError(object s, EventArgs e) { _stateIsPlaying = false; StopSampling(); RaiseState(VlcPlayerState.Error); }

        #region Engine rebuild

        /// <summary>
        /// Tears down the current LibVLC instance and builds a fresh one with the given vout module.
        /// Runs on the switch thread (ExecuteSwitch), so no other Play/Stop switch can overlap it.
        /// Volume is carried over - LibVLC resets it to 100 on every new instance.
        /// The OLD instance is disposed off-thread: Player.Stop() can block inside a C++ call,
        /// and blocking here would hold _engineLock and stall the request queue.
        /// </summary>
        internal void RebuildEngine(VoutChoice vout)
        {
            VlcEngine old;
            LibVLCSharp.Shared.Media media;
            lock (_engineLock)
            {
                // A disposed host builds no new engine.
                if (_disposed) return;
                old = _engine;
                if (old != null && old.Player != null)
                {
                    // Without a volume set by SetVolume, the old player's level is carried over,
                    // since a new LibVLC instance starts at 100.
                    if (_volume == null) { try { _volume = old.Player.Volume; } catch (Exception) { } }
                    DetachEvents(old.Player);
                }
                if (old != null) old.VoutErrorLogged -= OnVoutErrorLogged;
                media = _currentMedia;
                // Cleared under the lock so the sampler and DisposeMedia never reach media of the
                // old engine.
                _currentMedia = null;

                _engine = CreateEngine(vout);
                _vout = vout;
                AttachEvents(_engine.Player);
                _engine.VoutErrorLogged += OnVoutErrorLogged;
                if (_hwnd != IntPtr.Zero) _engine.Player.Hwnd = _hwnd;
                if (_volume != null) _engine.Player.Volume = _volume.Value;
                // The new engine has no marquee, so the last text is applied again and a new move
                // timer is scheduled.
                if (!string.IsNullOrEmpty(_marqueeText)) ApplyMarquee(_engine.Player, _marqueeSize);
            }

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (old != null) old.Dispose();
                    // The media belonged to the old engine and is released with it.
                    if (media != null) media.Dispose();
                }
                catch (Exception ex) { PairingDiagnosticsLog.Log("VlcPlayerHost: disposing old engine threw: " + ex); }
            });

            PairingDiagnosticsLog.Log("VlcPlayerHost: engine rebuilt with vout=" + vout);
        }

        // Renders into a child HWND owned by the WPF control.

        public void SetHwnd(nint hwnd) { _hwnd = hwnd; var p = _player; if (p != null) p.Hwnd = hwnd; }

        #endregion

        #region Playback

        public void Play(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                if (!Uri.TryCreate("http://" + url, UriKind.Absolute, out uri)) return;
            }
            if (_disposed) return;
            var session = new PlaybackSession { OnlineUri = () => uri, Source = "online" };
            EnqueueSession(session, new SwitchRequest { ResolveUri = session.OnlineUri, Tag = session });
        }

        /// <summary>
        /// Plays decrypted media. The pool is created here, BEFORE <c>_switchQueue.Enqueue</c>: if creating it
        /// fails, nothing is queued and the caller's stream is disposed. Ownership passes to the request;
        /// a request that never plays releases it in <see cref="SwitchRequest.Dropped"/>.
        /// </summary>
        public void PlayFromStream(Stream decryptedStream, Func<Stream> streamFactory)
        {
            PlayFromStream(decryptedStream, streamFactory, false, false);
        }

        /// <summary>Plays decrypted media, optionally from a paired peer.</summary>
        public void PlayFromStream(Stream decryptedStream, Func<Stream> streamFactory, bool isPairedSource)
        {
            PlayFromStream(decryptedStream, streamFactory, isPairedSource, false);
        }

        /// <summary>
        /// <paramref name="isPairedSource"/>: a paired peer serves the bytes over HTTP, so the loopback
        /// network caching is raised to 1500 ms. <paramref name="isUncSource"/> (checked only when not
        /// paired) only labels the session source in diagnostics. Everything else stays on 300.
        /// </summary>
        public void PlayFromStream(Stream decryptedStream, Func<Stream> streamFactory, bool isPairedSource, bool isUncSource)
        {
            if (decryptedStream == null) return;

            PlaybackStreamPool pool;
            PlaybackSession session;
            try
            {
                // The caller's stream goes in as the first of 3 streams; the factory supplies the
                // rest.
                pool = new PlaybackStreamPool(streamFactory, decryptedStream, 3);
            }
            catch (Exception ex)
            {
                PairingDiagnosticsLog.Log("VlcPlayerHost.PlayFromStream: creating stream pool failed: " + ex);
                // The pool never took the stream, so it is released here.
                try { decryptedStream.Dispose(); } catch (Exception) { }
                RaiseState(VlcPlayerState.Error);
                return;
            }
            // Dispose can run between creating the pool and this check; the pool is released here
            // because no request will own it.
            if (_disposed)
            {
                DisposePool(pool);
                return;
            }
            session = new PlaybackSession { StreamFactory = streamFactory, IsOffline = true, IsPaired = isPairedSource, Source = isPairedSource ? "paired" : isUncSource ? "unc" : "local" };
            EnqueueSession(session, BuildOfflineRequest(session, pool, 0));
        }

        /// <summary>
        /// Builds an offline switch request. The loopback URL is published lazily in ResolveUri, on the
        /// switch thread right before Play, so the route always serves this request's pool. Without a pool
        /// (a recovery restart) a fresh one is created from the session's stream factory.
        /// </summary>
        SwitchRequest BuildOfflineRequest(PlaybackSession session, PlaybackStreamPool poolOrNull, long startTimeMs)
        {
            var pool = poolOrNull;
            // Set once the pool has been handed to the server or disposed; Dropped only disposes a pool nobody took.
            int published = 0;
            return new SwitchRequest
            {
                IsOffline = true,
                IsPairedSource = session.IsPaired,
                StartTimeMs = startTimeMs,
                Tag = session,
                ResolveUri = () =>
                {
                    try
                    {
                        // A recovery restart passes no pool; this one gets a null initial stream
                        // and reads only from the session's factory.
                        if (pool == null) pool = new PlaybackStreamPool(session.StreamFactory, null, 3);
                        PlaybackLoopbackServer server = PlaybackLoopbackServer.Shared;
                        _loopbackServerUsed = true;
                        var uri = server.Publish(pool);
                        // Marked only after Publish returns; from then on the server owns the pool
                        // and Dropped must leave it alone.
                        Interlocked.Exchange(ref published, 1);
                        PairingDiagnosticsLog.Log("VlcPlayerHost.PlayFromStream: playing via loopback " + uri.GetLeftPart(UriPartial.Authority) + " (" + session.Source + ")" + (startTimeMs > 0 ? " from " + startTimeMs + " ms" : ""));
                        return uri;
                    }
                    catch (Exception)
                    {
                        // The pool is disposed here, so mark it handled first; a later Dropped
                        // then skips it instead of disposing it twice.
                        Interlocked.Exchange(ref published, 1);
                        if (pool != null) DisposePool(pool);
                        throw;
                    }
                },
                Dropped = () =>
                {
                    // Exchange makes the release one-shot: if ResolveUri already published or
                    // disposed the pool, published is 1 and Dropped does nothing.
                    if (Interlocked.Exchange(ref published, 1) == 0 && pool != null) DisposePool(pool);
                }
            };
        }

        void EnqueueSession(PlaybackSession session, SwitchRequest req)
        {
            lock (_sessionLock)
            {
                var previous = _latestSession;
                _latestSession = session;
                // The session being replaced is marked Done so its sampler and any late recovery
                // stop acting on it; re-enqueueing the same session leaves it live.
                if (previous != null && !ReferenceEquals(previous, session)) previous.Done = true;
                // Enqueued under _sessionLock so _latestSession and the queue order always agree
                // with TriggerRecovery, which takes the same lock.
                _switchQueue.Enqueue(req);
            }
        }

        static void DisposePool(PlaybackStreamPool pool)
        {
            try { pool.Dispose(); }
            catch (Exception ex) { PairingDiagnosticsLog.Log("VlcPlayerHost: disposing stream pool threw: " + ex); }
        }

        /// <summary>
        /// Runs on the LibVLC log thread, which floods on a wedged vout - exactly when this fires:
        /// the guard is a plain flag check, the detector only records the error.
        /// </summary>
        void OnVoutErrorLogged(string line)
        {
            var session = _activeSession;
            if (session == null || !session.Started || !_stateIsPlaying) return;
            _lastVoutError = line;
            lock (_sampleLock) { _detector.NotifyVoutError(DateTime.UtcNow); }
        }

        void StartSampling(int periodMs)
        {
            lock (_sampleLock)
            {
                if (_sampleTimer == null || _disposed) return;
                // Called on every Playing event; don't re-arm when the period is unchanged.
                if (_sampleTimerPeriod == periodMs) return;
                _sampleTimerPeriod = periodMs;
                _sampleTimer.Change(periodMs, periodMs);
            }
        }

        void ResetDetector()
        {
            // Seek starts a short counter gap; don't ask "is it frozen?" during it.
            lock (_sampleLock) { _detector.Reset(); }
        }

        void StopSampling()
        {
            lock (_sampleLock)
            {
                _detector.Reset();
                _sampleTimerPeriod = -1;
                if (_sampleTimer != null) _sampleTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        void OnSampleTimer(object state)
        {
            // The timer can fire again before a slow sample returns; the flag keeps one sample at
            // a time and also tells WaitForInFlightPlayerReads one is running.
            if (Interlocked.Exchange(ref _sampling, 1) != 0) return;
            try
            {
                var session = _activeSession;
                if (_disposed || session == null || session.Done || session.RecoveryPending) return;
                if (Volatile.Read(ref _switching) != 0) return; // ExecuteSwitch owns the player until new media is up

                VlcEngine engine;
                LibVLCSharp.Shared.Media media;
                // Engine and media are read as a pair under the lock so a rebuild cannot hand over
                // a new engine with the old media.
                lock (_engineLock) { engine = _engine; media = _currentMedia; }
                if (engine == null || engine.Player == null || media == null) return;

                var p = engine.Player;
                var sample = new PlaybackSample
                {
                    At = DateTime.UtcNow,
                    IsPlaying = _stateIsPlaying && p.IsPlaying,
                    IsBuffering = _isBuffering,
                    TimeMs = p.Time,
                    VoutCount = (int)p.VoutCount,
                    DisplayedPictures = media.Statistics.DisplayedPictures
                };
                // A running clock can reset to 0 at a loop restart - never let that clobber the position.
                if (sample.IsPlaying && sample.TimeMs > 0) session.LastTimeMs = sample.TimeMs;

                // The first picture drops the 250 ms polling back to 1000 ms.
                if (session.FirstPictureMs < 0 && sample.DisplayedPictures > 0)
                {
                    session.FirstPictureMs = session.SinceClick.ElapsedMilliseconds;
                    StartSampling(SampleIntervalMs);
                }

                bool stuck;
                lock (_sampleLock) { stuck = _detector.Sample(sample); }
                if (stuck)
                {
                    string detail = _lastVoutError;
                    _lastVoutError = null;
                    TriggerRecovery(session, "picture lost (time=" + sample.TimeMs + " ms, vouts=" + sample.VoutCount + ", displayedPictures=" + sample.DisplayedPictures + ")" + (detail != null ? " after vout error: " + detail : ""));
                }
            }
            catch (Exception ex) { PairingDiagnosticsLog.Log("VlcPlayerHost: playback sample threw: " + ex); }
            finally { Interlocked.Exchange(ref _sampling, 0); }
        }

        void TriggerRecovery(PlaybackSession session, string reason)
        {
            lock (_sessionLock)
            {
                // Only the newest session may recover; a session already replaced, finished or
                // mid-recovery is ignored. RecoveryPending stays set until ExecuteSwitchCore runs
                // the restart.
                if (_disposed || !ReferenceEquals(session, _latestSession) || session.Done || session.RecoveryPending) return;
                // With MaxRecoveriesPerVideo = 2 the third loss ends the session: a stop request
                // tagged with it makes ExecuteSwitchCore raise Error and PlaybackFailed.
                if (session.Recoveries >= MaxRecoveriesPerVideo)
                {
                    // Give up honestly instead of looping on a broken pipeline.
                    session.Done = true;
                    PairingDiagnosticsLog.Log("VlcPlayerHost: " + reason + "; giving up after " + session.Recoveries + " recoveries.");
                    _switchQueue.Enqueue(new SwitchRequest { IsStop = true, Tag = session });
                    return;
                }
                session.Recoveries++;
                session.RecoveryPending = true;
                // Last position seen while playing; 0 if no positive time was sampled yet, which
                // restarts from the beginning.
                long resumeAt = session.LastTimeMs;
                // First recovery on a compatibility-class machine: rebuild with the fallback vout,
                // which ExecuteSwitch also saves so the next launch starts on it.
                VoutChoice? fallbackVout = null;
                // Only the first of the two recoveries switches vout, and only if the fallback is
                // not already in use.
                if (session.Recoveries == 1 && PlaybackHardwareProfile.Current == PlaybackMachineClass.Compatibility && _vout != VoutChoice.WinstoreCompatible)
                {
                    fallbackVout = VoutChoice.WinstoreCompatible;
                }
                PairingDiagnosticsLog.Log("VlcPlayerHost: " + reason + "; recovery " + session.Recoveries + "/" + MaxRecoveriesPerVideo + " restarting " + session.Source + " source at " + resumeAt + " ms" + (fallbackVout.HasValue ? " with vout fallback to " + fallbackVout.Value : ""));
                SwitchRequest req;
                if (!session.IsOffline)
                {
                    req = new SwitchRequest { ResolveUri = session.OnlineUri, StartTimeMs = resumeAt, Tag = session };
                }
                else
                {
                    req = BuildOfflineRequest(session, null, resumeAt);
                }
                req.FallbackVout = fallbackVout;
                _switchQueue.Enqueue(req);
            }
        }

        /// <summary>One grep-able line per video, written once when its session ends.</summary>
        void LogSummary(PlaybackSession session)
        {
            if (session == null || Interlocked.Exchange(ref session.SummaryLogged, 1) != 0) return;
            var engine = _engine;
            string vout = engine != null ? engine.ActiveVoutModule : null;
            PairingDiagnosticsLog.Log("playback-summary profile=" + PlaybackHardwareProfile.Current + " vout=" + (string.IsNullOrEmpty(vout) ? "none" : vout) + " source=" + session.Source + " clickToPlayingMs=" + session.PlayingMs + " clickToFirstPictureMs=" + session.FirstPictureMs + " recoveries=" + session.Recoveries);
        }

        /// <summary>
        /// Executed by <see cref="MediaSwitchQueue"/> on its thread: stop the current playback, dispose the
        /// previous media, then either start the requested media or report a stop.
        /// <see cref="WaitForInFlightPlayerReads"/> first lets a running sample or seek leave the player,
        /// bounded by <see cref="InFlightWaitMs"/>. <see cref="_switching"/> keeps the sampler off the
        /// player until the new media is in.
        /// </summary>
        void ExecuteSwitch(SwitchRequest req)
        {
            // A request reaching a disposed host still has its Dropped callback run, so an offline
            // pool is not left open.
            if (_disposed) { req.NotifyDropped(); return; }
            // Raised before the wait, so no new sample or start-time seek enters the player while
            // the in-flight ones drain.
            Interlocked.Exchange(ref _switching, 1);
            try
            {
                WaitForInFlightPlayerReads();
                ExecuteSwitchCore(req);
            }
            finally
            {
                // After Dispose the flag stays up: no sample poll may run again past that point.
                if (!_disposed) Interlocked.Exchange(ref _switching, 0);
            }
        }

        /// <summary>
        /// A sample or seek that slipped past the _switching check may still be inside LibVLC when we get here.
        /// Waits until both have finished, or gives up after <see cref="InFlightWaitMs"/>.
        /// </summary>
        void WaitForInFlightPlayerReads()
        {
            var sw = Stopwatch.StartNew();
            while (Volatile.Read(ref _sampling) != 0 || Volatile.Read(ref _seeking) != 0)
            {
                if (sw.ElapsedMilliseconds >= InFlightWaitMs)
                {
                    // A wedged vout can keep a read in C++ indefinitely; don't block the switch on it.
                    PairingDiagnosticsLog.Log("VlcPlayerHost: sample/seek still running after " + InFlightWaitMs + " ms; switching anyway.");
                    return;
                }
                Thread.Sleep(5);
            }
        }

        void ExecuteSwitchCore(SwitchRequest req)
        {
            // Invalidate any start-time seek queued by an earlier switch.
            lock (_seekLock) { _switchGeneration++; _pendingSeekMs = 0; }

            var requestSession = req.Tag as PlaybackSession;
            var previousSession = _activeSession;
            // A different session taking over is finished and summarized here; a recovery of the
            // same session keeps it active.
            if (previousSession != null && !ReferenceEquals(previousSession, requestSession))
            {
                previousSession.Done = true;
                LogSummary(previousSession);
            }
            StopSampling();
            _stateIsPlaying = false;
            _isBuffering = false;
            // A stop leaves no active session, so the sampler and vout-error handler stay idle
            // until the next play.
            _activeSession = req.IsStop ? null : requestSession;

            // DIAGNOSTIC ONLY (QUAMETEC_PLAYER_REPRO=nostop): skips Stop() to check whether it is what hangs;
            // the media is disposed directly below.
            if (ReproNoStop) PairingDiagnosticsLog.Log("VlcPlayerHost: QUAMETEC_PLAYER_REPRO=nostop - skipping Stop(), disposing media directly.");
            else StopCurrentPlayback();
            // Saved before the rebuild, so the next launch starts on the fallback vout even if
            // this playback fails again.
            if (req.FallbackVout.HasValue && _vout != req.FallbackVout.Value)
            {
                try { new PlaybackSettingsStore().SaveVout(req.FallbackVout.Value); }
                catch (Exception ex) { PairingDiagnosticsLog.Log("VlcPlayerHost: SaveVout threw: " + ex); }
                RebuildEngine(req.FallbackVout.Value);
            }

            // Replace the dummy-vout probe engine once a recovery is requested for a real session.
            if (_dummyEngineLive && requestSession != null && requestSession.Recoveries > 0 && !req.IsStop) { _dummyEngineLive = false; RebuildEngine(_vout); }

            lock (_engineLock) { DisposeMedia(); }
            // After the media is gone: VLC can still read from the loopback until then.
            // Offline requests publish their own route, so only online plays and stops unpublish here.
            if (!req.IsOffline) UnpublishOfflineVideo();

            if (req.IsStop)
            {
                if (requestSession != null)
                {
                    LogSummary(requestSession);
                    RaiseState(VlcPlayerState.Error);
                    var h = PlaybackFailed;
                    if (h != null) h(PlaybackFailedMessage);
                }
                return;
            }
            // Dispose can run during the stop and rebuild above; the request is dropped here,
            // before ResolveUri publishes anything.
            if (_disposed) { req.NotifyDropped(); return; }

            Uri uri;
            try { uri = req.ResolveUri != null ? req.ResolveUri() : null; }
            catch (Exception ex)
            {
                PairingDiagnosticsLog.Log("VlcPlayerHost: resolving media URI failed: " + ex);
                // Clears the flag so later samples can trigger another recovery; otherwise the
                // session would stay blocked for good.
                if (requestSession != null) requestSession.RecoveryPending = false;
                RaiseState(VlcPlayerState.Error);
                return;
            }
            // A request without a resolver plays nothing; the old media is already stopped and
            // disposed.
            if (uri == null) return;

            bool playFailed = false;
            lock (_engineLock)
            {
                var engine = _engine;
                // A Dispose during resolve ends the switch here; a pool already published is
                // released by Dispose unpublishing the loopback server.
                if (_disposed || engine == null) return;
                try
                {
                    if (_hwnd != IntPtr.Zero) engine.Player.Hwnd = _hwnd;
                    var media = new LibVLCSharp.Shared.Media(engine.LibVlc, uri);
                    if (req.IsOffline)
                    {
                        // Loopback sources get small caching; a paired peer (HTTP) gets 1500.
                        if (req.IsPairedSource) media.AddOption(":network-caching=1500");
                        else { media.AddOption(":file-caching=300"); media.AddOption(":network-caching=300"); }
                    }
                    // Kept until the next switch: the sampler reads its statistics and DisposeMedia releases it.
                    _currentMedia = media;
                    // The seek waits for the Playing event; setting Time before the media runs has
                    // no effect.
                    if (req.StartTimeMs > 0)
                    {
                        lock (_seekLock)
                        {
                            _pendingSeekMs = req.StartTimeMs;
                            // Stamped with this switch's generation so OnPlaying can discard it if
                            // another switch comes first.
                            _pendingSeekGeneration = _switchGeneration;
                        }
                    }
                    // Cleared before Play and not in the finally, so the sampler can poll the new
                    // media as soon as it starts. Play can raise Playing synchronously, and that
                    // callback must see the flag down.
                    Interlocked.Exchange(ref _switching, 0); // new media is in; let the timer poll it again
                    engine.Player.Play(media);
                    if (requestSession != null) requestSession.Started = true;
                }
                catch (Exception ex)
                {
                    PairingDiagnosticsLog.Log("VlcPlayerHost: starting playback failed: " + ex);
                    lock (_seekLock) { _pendingSeekMs = 0; }
                    DisposeMedia();
                    playFailed = true;
                }
            }
            // The recovery pass is over whether or not the new media started.
            if (requestSession != null) requestSession.RecoveryPending = false;
            if (playFailed)
            {
                // Don't strand the player in a "playing" label: the old media is gone, the new one never was.
                if (req.IsOffline) UnpublishOfflineVideo();
                RaiseState(VlcPlayerState.Error);
            }
        }

        /// <summary>
        /// Stops the player on a worker task and waits at most <see cref="StopTimeoutMs"/>: Stop() can hang
        /// inside LibVLC on some machines. On timeout the engine is rebuilt instead of blocking the switch.
        /// </summary>
        void StopCurrentPlayback()
        {
            MediaPlayer p = _player;
            if (p == null) return;
            VLCState state;
            try { state = p.State; }
            catch (Exception ex) { PairingDiagnosticsLog.Log("VlcPlayerHost: reading player state threw: " + ex); state = VLCState.Error; }
            // An idle or finished player is left alone, so the worker task and its timeout only
            // run when there is playback to stop.
            if (state == VLCState.NothingSpecial || state == VLCState.Stopped || state == VLCState.Ended)
                return; // idle/finished: nothing to stop

            // Captures p, so a rebuild on timeout swaps _engine and the hung Stop keeps running
            // against the old player.
            var worker = Task.Run(() => p.Stop());
            bool finished;
            try { finished = worker.Wait(StopTimeoutMs); }
            catch (AggregateException ex) { PairingDiagnosticsLog.Log("VlcPlayerHost: Stop() threw: " + ex.InnerException); finished = true; }
            if (!finished)
            {
                PairingDiagnosticsLog.Log("VlcPlayerHost: Stop() did not return within " + StopTimeoutMs + " ms (state was " + state + "); rebuilding engine with vout=" + _vout);
                // On the switch thread: the rebuild hands the old engine, with the hung Stop, to a
                // pool thread for disposal.
                RebuildEngine(_vout);
            }
        }

        static void UnpublishOfflineVideo()
        {
            // Creating the singleton from here would start a listener on a path that never plays offline video.
            if (!_loopbackServerUsed) return;
            try { PlaybackLoopbackServer.Shared.Unpublish(); }
            catch (Exception ex) { PairingDiagnosticsLog.Log("VlcPlayerHost: Unpublish threw: " + ex); }
        }

        /// <summary>
        /// Removes the leftover <c>%LOCALAPPDATA%\QuameTec\PlaybackTemp</c> directory that older versions used
        /// for decrypted offline copies. Best-effort: a failure is logged and the next launch retries.
        /// </summary>
        static void CleanupLegacyTempDirectory()
        {
            try
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "QuameTec", "PlaybackTemp");
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                    PairingDiagnosticsLog.Log("VlcPlayerHost: deleted legacy PlaybackTemp directory.");
                }
            }
            catch (Exception ex) { PairingDiagnosticsLog.Log("VlcPlayerHost: deleting legacy PlaybackTemp failed: " + ex.Message); }
        }

        public void Pause() { var p = _player; if (p != null && p.CanPause) p.Pause(); }
        public void TogglePause() { var p = _player; if (p == null) return; if (p.IsPlaying) p.Pause(); else p.Play(); }

        /// <summary>
        /// Asynchronous on purpose: it only enqueues. The actual Stop runs on the switch thread,
        /// serialized with Play - see <see cref="MediaSwitchQueue"/>.
        /// </summary>
        public void Stop()
        {
            StopMarqueeTimer();
            if (_disposed) return;
            lock (_sessionLock)
            {
                // Marked Done under _sessionLock so the sampler never recovers it and replaces the
                // stop.
                if (_latestSession != null) _latestSession.Done = true;
                _latestSession = null;
                _switchQueue.Enqueue(new SwitchRequest { IsStop = true });
            }
        }

        /// <summary>Seek to a ratio (0..1).</summary>
        public void SeekTo(float position)
        {
            // A manual seek clears the loss detector, so the gap while it seeks is not counted as
            // a frozen picture.
            ResetDetector();
            var p = _player;
            if (p != null && p.IsSeekable) p.Position = Math.Max(0, Math.Min(1, position));
        }

        /// <summary>Seek to an absolute time in ms.</summary>
        public void SeekToTime(long timeMs)
        {
            ResetDetector();
            var p = _player;
            if (p != null && p.IsSeekable) p.Time = timeMs;
        }

        /// <summary>
        /// Sets the persistent watermark text and size.
        /// Works only while _player != null.
        /// </summary>
        public void SetMarqueeText(string text, int size = 28)
        {
            lock (_engineLock)
            {
                var p = _player;
                // Skipped with no player or after Dispose; text and size are then not stored
                // either.
                if (p == null || _disposed) return;
                _marqueeText = text ?? string.Empty;
                _marqueeSize = size;
                // Empty text stores the change but leaves the marquee already on screen untouched.
                if (string.IsNullOrEmpty(_marqueeText)) return;
                ApplyMarquee(p, size);
            }
        }

        void ApplyMarquee(MediaPlayer p, int size)
        {
            int pos = NextMarqueePosition();
            try
            {
                p.SetMarqueeString(VideoMarqueeOption.Text, _marqueeText);
                p.SetMarqueeInt(VideoMarqueeOption.Position, pos);
                p.SetMarqueeInt(VideoMarqueeOption.Opacity, 180);
                p.SetMarqueeInt(VideoMarqueeOption.Size, size);
                p.SetMarqueeInt(VideoMarqueeOption.Color, 0x00FFFFFF);
                p.SetMarqueeInt(VideoMarqueeOption.Timeout, 0);
            }
            catch (Exception ex)
            {
                PairingDiagnosticsLog.Log("VlcPlayerHost.SetMarqueeText failed: " + ex);
            }
            ScheduleNextMarqueeMove();
        }

        /// <summary>
        /// Finds the bundled LibVLC native folder (libvlc\win-x64 or libvlc\win-x86 under the app base) to pass to
        /// <see cref="Core.Initialize(string)"/>, or returns null - after logging why - to defer to LibVLCSharp's
        /// auto-detection.
        /// </summary>
        static string ResolveLibVlcDirectory()
        {
            try
            {
                string appBase = AppDomain.CurrentDomain.BaseDirectory;
                string arch = IntPtr.Size == 8 ? "win-x64" : "win-x86";
                string candidate = Path.Combine(appBase, "libvlc", arch);
                if (Directory.Exists(candidate))
                {
                    PairingDiagnosticsLog.Log("VlcPlayerHost: using libvlc at " + candidate);
                    return candidate;
                }
                PairingDiagnosticsLog.Log("VlcPlayerHost: expected libvlc folder not found (" + candidate + ") - falling back to LibVLCSharp auto-detection.");
                return null;
            }
            catch (Exception ex)
            {
                PairingDiagnosticsLog.Log("VlcPlayerHost: ResolveLibVlcDirectory threw, falling back to auto-detection: " + ex);
                return null;
            }
        }

        /// <summary>
        /// The logo option wants a real file path, so the embedded resource is extracted to LocalAppData once.
        /// Failures are logged and null is returned; playback is unaffected.
        /// </summary>
        static string ResolveLogoFilePath()
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "QuameTec", "Branding");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "video_watermark_logo.png");
                if (!File.Exists(path))
                {
                    var uri = new Uri("pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Branding/video_watermark_logo.png");
                    var res = System.Windows.Application.GetResourceStream(uri);
                    if (res == null)
                    {
                        PairingDiagnosticsLog.Log("VlcPlayerHost: GetResourceStream returned null for " + uri);
                        return null;
                    }
                    using (res.Stream)
                    using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                    {
                        res.Stream.CopyTo(fs);
                    }
                }
                return File.Exists(path) ? path : null;
            }
            catch (Exception ex)
            {
                PairingDiagnosticsLog.Log("VlcPlayerHost: ResolveLogoFilePath threw: " + ex);
                return null;
            }
        }

        void OnMarqueeTimer(object state)
        {
            if (_player == null || _disposed) return;
            try
            {
                _player.SetMarqueeInt(VideoMarqueeOption.Position, NextMarqueePosition());
            }
            catch (Exception ex)
            {
                PairingDiagnosticsLog.Log("VlcPlayerHost.OnMarqueeTimer failed: " + ex);
            }
            ScheduleNextMarqueeMove();
        }

        /// <summary>
        /// Picks a random position value from the array, avoiding the same value twice in a row.
        /// Returns the only value if the array has one element.
        /// </summary>
        int NextMarqueePosition()
        {
            // With one value the do-while below would never exit, because it always matches the
            // previous pick.
            if (_marqueePosValues.Length <= 1) return _marqueePosValues[0];

            int val;
            do
            {
                val = _marqueePosValues[_rng.Next(_marqueePosValues.Length)];
            }
            while (val == _lastMarqueePosValue);

            _lastMarqueePosValue = val;
            return val;
        }

        void ScheduleNextMarqueeMove()
        {
            StopMarqueeTimer();
            // Upper bound of Next is exclusive, so + 1 keeps 6500 ms reachable: each dwell is 3500
            // to 6500 ms.
            int delayMs = _rng.Next(MarqueeMinDwellMs, MarqueeMaxDwellMs + 1);
            _marqueeTimer = new Timer(OnMarqueeTimer, null, delayMs, Timeout.Infinite);
        }

        void StopMarqueeTimer()
        {
            if (_marqueeTimer != null)
            {
                _marqueeTimer.Dispose();
                _marqueeTimer = null;
            }
        }

        /// <summary>Sets the volume (0-200). Works only while _player != null.</summary>
        public void SetVolume(int volume)
        {
            // Clamped to 0-200; the value is kept even when no player exists and is applied after
            // the next rebuild.
            _volume = Math.Max(0, Math.Min(200, volume));
            var p = _player;
            if (p != null) p.Volume = _volume.Value;
        }

        public int GetVolume() { return _player != null ? _player.Volume : 0; }

        void RaiseState(VlcPlayerState state) { var h = StateChanged; if (h != null) h(state); }

        // Always runs under _engineLock.
        void DisposeMedia()
        {
            if (_currentMedia != null) { _currentMedia.Dispose(); _currentMedia = null; }
        }

        public void Dispose()
        {
            lock (_engineLock)
            {
                // A second Dispose returns here; the marquee timer is stopped under the lock so no
                // move is scheduled on a host being torn down.
                if (_disposed) return;
                _disposed = true;
                StopMarqueeTimer();
            }
            // After _disposed: the switch thread's finally must not drop the flag.
            Interlocked.Exchange(ref _switching, 1);
            _switchQueue.Dispose();

            // A sample or seek still running must leave LibVLC before the player is disposed.
            WaitForInFlightPlayerReads();

            VlcEngine engine;
            lock (_engineLock)
            {
                engine = _engine;
                _engine = null;
                if (engine != null && engine.Player != null) DetachEvents(engine.Player);
                if (engine != null) engine.VoutErrorLogged -= OnVoutErrorLogged;
            }
            StopSampling();
            lock (_sampleLock)
            {
                if (_sampleTimer != null) { _sampleTimer.Dispose(); _sampleTimer = null; }
            }
            // The active session's summary would otherwise never be logged.
            LogSummary(_activeSession);
            // Media is disposed after the engine, then the loopback route goes, because VLC can
            // read from it until playback ends.
            if (engine != null) engine.Dispose();
            lock (_engineLock)
            {
                DisposeMedia();
            }
            UnpublishOfflineVideo();
        }
        #endregion

        sealed class PlaybackSession
        {
            public Func<Uri> OnlineUri;
            public Func<Stream> StreamFactory;
            public bool IsOffline;
            public bool IsPaired;
            public string Source;
            public long LastTimeMs;
            public int Recoveries;
            public volatile bool RecoveryPending;
            public volatile bool Started;
            public volatile bool Done;
            public int SummaryLogged;
            public readonly Stopwatch SinceClick = Stopwatch.StartNew();
            public long PlayingMs = -1;
            public long FirstPictureMs = -1;
        }
    }
}
