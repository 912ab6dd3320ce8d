/*
 * Runs the main window's parts that bindings cannot reach: two VLC players drawn into WinForms
 * panels, a Pdfium viewer fed from downloaded bytes, the fullscreen popups, the moving watermark,
 * and keyboard, OTP and file-dialog handling for ShellViewModel. The view model asks for videos,
 * offline streams and PDFs through events. Each handler moves the work onto the Dispatcher before
 * it touches controls. VLC callbacks are queued with BeginInvoke and update the seek bar, time
 * labels and status text. When a lesson ends, the view model is asked to record it and advance.
 * LpPlayerContainer moves between the dashboard slot, the offline library slot and a popup, with
 * _lpSlot recording where it belongs; one watermark timer and one position index serve both
 * players.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using QuameTec.Desktop.Wpf.Bootstrapper;
using QuameTec.Desktop.Wpf.Media;
using QuameTec.Desktop.Wpf.ViewModels;
using PdfiumViewer;

namespace QuameTec.Desktop.Wpf.Views
{
    /// <summary>
    /// Main application window for QuameTec Desktop.
    ///
    /// Hosts the authentication screens (Login / Login OTP / SignUp / SignUp OTP),
    /// the dashboard with the lesson player, tests and report card, the video engine
    /// test page and the PDF viewer overlay.
    ///
    /// All keyboard navigation (Enter key, OTP auto-advance, auto-move to next textbox,
    /// backspace-back) is wired here as single-line calls into <see cref="ShellViewModel"/>.
    /// </summary>
    public partial class ShellWindow : Window
    {
        /// <summary>
        /// Lesson player. Online URLs, offline streams, the lesson controls and the engine-test
        /// Play/Pause/Stop buttons all drive this one instance. It draws into _videoPanel and is
        /// disposed in OnClosed.
        /// </summary>
        private VlcPlayerHost _vlc;
        /// <summary>
        /// WinForms panel whose native window handle VLC renders into. It is wrapped in a
        /// WindowsFormsHost because a WPF element has no handle of its own.
        /// </summary>
        private System.Windows.Forms.Panel _videoPanel;
        /// <summary>
        /// True from mouse-down to mouse-up on LpSeekBar. While it is set, position and time
        /// callbacks leave the bar and labels alone so they don't fight the drag, and
        /// LpSeekBar_OnValueChanged shows a preview time instead.
        /// </summary>
        private bool _lpIsSeeking;
        /// <summary>
        /// Total length in milliseconds, taken from LengthChanged. ResetLessonDisplay sets it back
        /// to 0 until the new media reports its length, and the drag preview is skipped while it is
        /// 0.
        /// </summary>
        private long _lpLength;
        /// <summary>
        /// Pdfium control shown in PdfViewerHost. ResetPdfRenderer replaces the whole instance, so
        /// never keep a reference to it elsewhere.
        /// </summary>
        private PdfRenderer _pdfRenderer;
        /// <summary>
        /// Document currently loaded in _pdfRenderer, or null when none is loaded. The window
        /// disposes it when it is replaced or cleared.
        /// </summary>
        private PdfDocument _pdfDocument;
        // The slot that holds LpPlayerContainer: the dashboard's, or the offline library's while
        // that screen shows. _lpPlayingOffline tells which kind of lesson reached its end.
        private Border _lpSlot;
        /// <summary>
        /// Set by ResetLessonDisplay: true for PlayFromStream requests and false for URL playback.
        /// It stays unchanged across pause and stop, so the last started kind decides the
        /// completion call.
        /// </summary>
        private bool _lpPlayingOffline;

        /// <summary>
        /// Marquee sizes handed to SetMarqueeText. The windowed size is used normally and the
        /// fullscreen size while the matching player's popup is open, and each fullscreen switch
        /// re-applies the marquee at the new size.
        /// </summary>
        private const int WatermarkSizeWindowed = 28;
        private const int WatermarkSizeFullscreen = 48;

        // Watermark moves to one of 5 positions each time a video starts or the timer fires.
        // Order: Right-Bottom → Left-Bottom → Left-Top → Right-Top → Center
        private static readonly (HorizontalAlignment h, VerticalAlignment v, Thickness margin)[] _watermarkPositions =
        {
            (HorizontalAlignment.Right,  VerticalAlignment.Bottom, new Thickness(0,  0,  16, 14)),
            (HorizontalAlignment.Left,   VerticalAlignment.Bottom, new Thickness(16, 0,  0,  14)),
            (HorizontalAlignment.Left,   VerticalAlignment.Top,    new Thickness(16, 14, 0,  0)),
            (HorizontalAlignment.Right,  VerticalAlignment.Top,    new Thickness(0,  14, 16, 0)),
            (HorizontalAlignment.Center, VerticalAlignment.Center, new Thickness(0,  0,  0,  0)),
        };

        /// <summary>
        /// Created on the first StartWatermarkOverlay and then reused. It is shared by the lesson
        /// and test players, so a stop from either one halts movement on both watermark hosts.
        /// </summary>
        private DispatcherTimer _watermarkTimer;
        /// <summary>
        /// Cycles 0 to 4 through _watermarkPositions and is never reset, so a new video continues
        /// from wherever the last one left off.
        /// </summary>
        private int _watermarkPosIndex; // index of the next position to apply

        /// <summary>
        /// Borderless popup that holds LpPlayerContainer while _isFullscreen is true, and null
        /// otherwise. MoveLessonPlayerTo reads the flag to decide whether it may reparent the
        /// container right away.
        /// </summary>
        private Window _fullscreenWindow;
        private bool _isFullscreen;

        /// <summary>
        /// Engine-test counterparts of the lesson-player fullscreen fields. The popup holds
        /// VtPlayerLayoutRoot, not just the video surface.
        /// </summary>
        private Window _vtFullscreenWindow;
        private bool _vtIsFullscreen;
        /// <summary>
        /// Created lazily by VtLoad_OnClick. Until then every test control that uses it checks for
        /// null.
        /// </summary>
        private VlcPlayerHost _vtPlayer;
        private System.Windows.Forms.Panel _vtPanel;
        private bool _vtIsSeeking;

        public ShellWindow()
        {
            // A XAML load failure often hides the useful text in nested inner exceptions, so all
            // of them are shown before the exception is rethrown.
            try 
            {
                InitializeComponent();
            } 
            catch (Exception ex) 
            {
                // Walks the InnerException chain one line per level. For example, an outer message
                // "A" wrapping "B" wrapping "C" shows as "A\nB\nC".
                string msg = ex.Message;
                Exception inner = ex.InnerException;
                while (inner != null) {
                    msg += "\n" + inner.Message;
                    inner = inner.InnerException;
                }
                MessageBox.Show(msg, "XAML Init Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Rethrowing stops construction, so no half-built window with missing named
                // controls goes on to run the code below.
                throw;
            }

            // Fill docking makes the panel, and so the video, track the host's size. The black
            // back colour shows while nothing is rendering.
            _videoPanel = new System.Windows.Forms.Panel { BackColor = System.Drawing.Color.Black, Dock = System.Windows.Forms.DockStyle.Fill };
            var host = new WindowsFormsHost { Child = _videoPanel };
            LessonPlayerHost.Child = host;

            // Reading _videoPanel.Handle makes WinForms create the native window if it doesn't
            // exist yet, so VLC gets a real handle here even before the panel is shown.
            _vlc = new VlcPlayerHost();
            _vlc.SetHwnd(_videoPanel.Handle);
            // VLC raises these events on its own threads. Every handler below queues its UI work
            // with Dispatcher.BeginInvoke and does not touch controls directly.
            _vlc.PositionChanged += OnVlcPositionChanged;
            _vlc.TimeChanged += OnVlcTimeChanged;
            _vlc.LengthChanged += OnVlcLengthChanged;
            _vlc.StateChanged += OnVlcStateChanged;
            _vlc.Buffering += OnVlcBuffering;
            _vlc.EndReached += OnVlcEndReached;
            _vlc.PlaybackFailed += OnVlcPlaybackFailed;
            // Starts at the dashboard slot. MoveLessonPlayerTo assumes LpPlayerContainer is
            // currently the child of _lpSlot.
            _lpSlot = LpPlayerContainerSlot;

            // Pdfium renderer is hosted in PdfViewerHost.Child; its cursor is kept at the default arrow.
            _pdfRenderer = new PdfRenderer();
            // The same three settings and the cursor subscription are repeated in
            // ResetPdfRenderer. Any change here must be mirrored there.
            _pdfRenderer.Dock = System.Windows.Forms.DockStyle.Fill;
            _pdfRenderer.Cursor = System.Windows.Forms.Cursors.Default;
            _pdfRenderer.SetCursor += OnPdfRendererSetCursor;
            PdfViewerHost.Child = _pdfRenderer;

            // The registry builds the view model with its services. The window keeps no reference
            // to the registry after this.
            var registry = new ServiceRegistry();
            var viewModel = registry.CreateShellViewModel();
            // Subscriptions are made before DataContext is set, so requests raised as soon as
            // bindings attach are not missed.
            viewModel.VideoSourceRequested += OnVideoSourceRequested;
            viewModel.PdfViewerRequested += OnPdfViewerRequested;
            viewModel.OfflineStreamRequested += OnOfflineStreamRequested;
            viewModel.ScrollFieldInstallFormToTopRequested += OnScrollFieldInstallFormToTopRequested;
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            DataContext = viewModel;
            // The view model may already have opened the offline library while it was being built.
            MoveLessonPlayerTo(viewModel.IsOfflineLibraryVisible ? OfflinePlayerSlot : LpPlayerContainerSlot);
        }

        private void OnVideoSourceRequested(object sender, Uri uri)
        {
            // Invoke runs synchronously, so the caller waits until playback has been told to stop
            // or start. This works from any thread.
            Dispatcher.Invoke(() =>
            {
                // A null Uri is the view model's stop request. Otherwise PlayVideo resets the
                // display and starts the URL.
                if (uri == null)
                {
                    _vlc.Stop();
                }
                else
                {
                    PlayVideo(uri);
                }
            });
        }

        private void ResetPdfRenderer()
        {
            // Detach host — discard the poisoned renderer entirely and create a fresh one.
            PdfViewerHost.Child = null;
            // Unsubscribing before Dispose keeps the discarded control from holding a delegate to
            // this window.
            _pdfRenderer.SetCursor -= OnPdfRendererSetCursor;
            _pdfRenderer.Dispose();
            // Builds a replacement configured exactly like the one made in the constructor, then
            // attaches it to the host.
            _pdfRenderer = new PdfRenderer();
            _pdfRenderer.Dock = System.Windows.Forms.DockStyle.Fill;
            _pdfRenderer.Cursor = System.Windows.Forms.Cursors.Default;
            _pdfRenderer.SetCursor += OnPdfRendererSetCursor;
            PdfViewerHost.Child = _pdfRenderer;
        }

        private void OnPdfRendererSetCursor(object sender, PdfiumViewer.SetCursorEventArgs e)
        {
            // Pdfium asks for cursor changes over links and text. Overriding every request keeps
            // the plain arrow everywhere in the viewer.
            e.Cursor = System.Windows.Forms.Cursors.Default;
        }

        private async void OnPdfViewerRequested(object sender, string pdfUrl)
        {
            // Null, empty or whitespace means close. The current document and renderer are dropped
            // without starting any download.
            if (string.IsNullOrWhiteSpace(pdfUrl))
            {
                // Clear request — drop the current document and start with a fresh renderer.
                Dispatcher.Invoke(() =>
                {
                    // With no document loaded the renderer is left as it is. A clear request with
                    // nothing open does nothing.
                    if (_pdfDocument != null)
                    {
                        // The renderer that displayed the document is replaced first, and only
                        // then is the document disposed.
                        ResetPdfRenderer();
                        _pdfDocument.Dispose();
                        _pdfDocument = null;
                    }
                });
                return;
            }

            try
            {
                // The client lives only for this one download and is disposed once the swap below
                // has run.
                using (var client = new HttpClient())
                {
                    // The whole file is read into memory before anything is shown. A failing HTTP
                    // status or network error goes straight to the catch.
                    byte[] pdfBytes = await client.GetByteArrayAsync(pdfUrl);

                    // The MemoryStream stays open as the document's source for as long as the
                    // document is in use.
                    var stream = new MemoryStream(pdfBytes);
                    // Parsing happens before the Invoke. A corrupt file throws into the catch
                    // while the currently shown document is still untouched.
                    var doc = PdfDocument.Load(stream);

                    Dispatcher.Invoke(() =>
                    {
                        // Reset before loading so a previous document cannot leave pdfium in a bad state.
                        if (_pdfDocument != null)
                        {
                            ResetPdfRenderer();
                            _pdfDocument.Dispose();
                        }
                        // The new document is stored before Load, so the next request or clear
                        // finds it and disposes it.
                        _pdfDocument = doc;
                        _pdfRenderer.Load(_pdfDocument);
                        // Zoom is set after every load because the control may be brand new after
                        // ResetPdfRenderer.
                        _pdfRenderer.ZoomMode = PdfViewerZoomMode.FitWidth;
                    });
                }
            }
            catch (Exception ex)
            {
                // Download, parse and display errors all end here with a warning box. The box is
                // shown through the Dispatcher because this point may be reached off the UI
                // thread.
                Dispatcher.Invoke(() => MessageBox.Show("Failed to load PDF: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning));
            }
        }

        private void PlayVideo(Uri uri)
        {
            // Resets the bar, the labels and the offline flag before Play, so callbacks from the
            // new media start from a clean display.
            ResetLessonDisplay(offline: false);

            // VLC receives the absolute URI string, which keeps the scheme and any escaping from
            // the Uri.
            _vlc.Play(uri.AbsoluteUri);
        }

        private void ResetLessonDisplay(bool offline)
        {
            // Reset seek state and time display so stale values aren't shown
            _lpIsSeeking = false;
            // Zero length disables the drag preview until LengthChanged reports the new duration.
            _lpLength = 0;
            UpdateTimeDisplay(0, 0);
            LpSeekBar.Value = 0;
            // The icon is set to the playing glyph at once, ahead of the Playing state callback.
            LpPlayPauseIcon.Text = "⏸";
            // OnVlcEndReached reads this flag to choose between the offline and online completion
            // calls.
            _lpPlayingOffline = offline;
        }

        /// <summary>
        /// Offline lessons arrive as a decrypting stream (with a factory for fresh readers); a null
        /// request means stop. The display is reset as in PlayVideo.
        /// </summary>
        private void OnOfflineStreamRequested(object sender, OfflineStreamRequest request)
        {
            Dispatcher.Invoke(() =>
            {
                if (request == null)
                {
                    // A null request stops the player and leaves the display and offline flag as
                    // they were.
                    _vlc.Stop();
                    return;
                }

                ResetLessonDisplay(offline: true);
                // The initial stream plays first. The factory lets the player open fresh readers,
                // and IsPairedSource is passed through unchanged.
                _vlc.PlayFromStream(request.InitialStream, request.CreateStream, request.IsPairedSource);
            });
        }

        /// <summary>
        /// Queued after the Error state update, so the player's status line ends on this message.
        /// </summary>
        private void OnVlcPlaybackFailed(string message)
        {
            // BeginInvoke places this text behind the already-queued state update, so it
            // overwrites "Error".
            Dispatcher.BeginInvoke(new Action(() => LpStatusText.Text = message));
        }

        private void OnScrollFieldInstallFormToTopRequested(object sender, EventArgs e)
        {
            // Queued rather than run inline, so the scroll happens after the pending work from the
            // view model's change has been processed.
            Dispatcher.BeginInvoke(new Action(() => FieldInstallScrollViewer.ScrollToTop()));
        }

        /// <summary>
        /// Moves LpPlayerContainer into the given slot. While fullscreen the container stays in the
        /// popup and ExitFullscreen returns it to the new slot.
        /// </summary>
        private void MoveLessonPlayerTo(Border slot)
        {
            // Asking for the current slot does nothing. This makes the constructor's call a no-op
            // when the dashboard slot is wanted.
            if (ReferenceEquals(_lpSlot, slot)) return;
            // In fullscreen the container belongs to the popup. Only the target slot is recorded
            // here, and ExitFullscreen places the container there.
            if (!_isFullscreen)
            {
                // The container is removed from its old parent first, because a WPF element can
                // have only one logical parent.
                _lpSlot.Child = null;
                slot.Child = LpPlayerContainer;
            }
            _lpSlot = slot;
        }

        // ── VLC position events → update seekbar ──────────────────────────────

        private void OnVlcPositionChanged(float position)
        {
            // VLC reports position as a 0.0 to 1.0 fraction and the slider runs 0 to 1000. For
            // example, 0.42 puts the thumb at 420.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_lpIsSeeking)
                    LpSeekBar.Value = position * 1000; // slider 0-1000
            }));
        }

        private void OnVlcTimeChanged(long timeMs)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // While the user drags, the labels show the preview from LpSeekBar_OnValueChanged
                // rather than the live time.
                if (!_lpIsSeeking)
                    UpdateTimeDisplay(timeMs, _lpLength);
            }));
        }

        private void OnVlcLengthChanged(long lengthMs)
        {
            // The field is set before the UI work is queued, so time updates queued later already
            // format against the new length.
            _lpLength = lengthMs;
            // Elapsed time is read from the player, not from a saved value, because length can
            // arrive at any point during playback.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Always update total duration display here
                UpdateTimeDisplay(_vlc.Time, lengthMs);
            }));
        }

        private void OnVlcStateChanged(VlcPlayerState state)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The icon, status text and watermark follow each state. Other VlcPlayerState
                // values leave the display unchanged.
                switch (state)
                {
                    case VlcPlayerState.Playing:
                        LpPlayPauseIcon.Text = "⏸";
                        LpStatusText.Text = "Playing";
                        // Each Playing state, including resume after pause, re-applies the marquee
                        // at the size for the current window mode and moves the overlay straight
                        // away.
                        ApplyWatermarkMarquee(_vlc, _isFullscreen ? WatermarkSizeFullscreen : WatermarkSizeWindowed);
                        StartWatermarkOverlay();
                        break;
                    case VlcPlayerState.Paused:
                        LpPlayPauseIcon.Text = "▶";
                        LpStatusText.Text = "Paused";
                        break;
                    case VlcPlayerState.Stopped:
                        LpPlayPauseIcon.Text = "▶";
                        LpStatusText.Text = "Stopped";
                        // Stop also zeroes the seek bar and both labels, but leaves _lpLength as
                        // it was.
                        LpSeekBar.Value = 0;
                        UpdateTimeDisplay(0, 0);
                        StopWatermarkOverlay();
                        break;
                    case VlcPlayerState.Error:
                        // Error leaves the play/pause icon unchanged. OnVlcPlaybackFailed then
                        // replaces this text with the failure message.
                        LpStatusText.Text = "Error";
                        StopWatermarkOverlay();
                        break;
                }
            }));
        }

        private void OnVlcBuffering(float cache)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Below 100 the percentage is truncated, not rounded, so 37.8 shows "Buffering
                // 37%". At 100 or more the status returns to "Playing".
                if (cache < 100f)
                    LpStatusText.Text = $"Buffering {(int)cache}%";
                else
                    LpStatusText.Text = "Playing";
            }));
        }

        private void OnVlcEndReached()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LpPlayPauseIcon.Text = "▶";
                LpStatusText.Text = "Finished";
                // The finished lesson is recorded and the next one in its list follows.
                var vm = DataContext as ShellViewModel;
                // Without the view model nothing is recorded, and the "Finished" status stays on
                // screen.
                if (vm == null) return;
                // The flag comes from the last ResetLessonDisplay, so the completion goes to the
                // list the lesson was started from.
                if (_lpPlayingOffline)
                    vm.RecordOfflineLessonPlaybackCompletedAndAutoAdvance();
                else
                    vm.RecordOnlineLessonPlaybackCompletedAndAutoAdvance();
            }));
        }

        // ── Lesson Player control handlers ────────────────────────────────────

        private void LpPlayPause_OnClick(object sender, RoutedEventArgs e) => _vlc?.TogglePause();

        /// <summary>
        /// Set on preview mouse-down, before the slider moves the thumb, so the first value change
        /// already counts as a drag.
        /// </summary>
        private void LpSeekBar_OnPreviewMouseDown(object sender, MouseButtonEventArgs e) => _lpIsSeeking = true;

        private void LpSeekBar_OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The flag is cleared before seeking so that the callbacks after the seek update the
            // bar and labels again.
            _lpIsSeeking = false;
            // The 0 to 1000 slider value becomes a fraction for VLC. For example, 250 seeks to
            // 0.25 of the media.
            if (_vlc != null)
                _vlc.SeekTo((float)(LpSeekBar.Value / 1000.0));
        }

        /// <summary>
        /// Preview example: slider at 250 with a 600000 ms length gives 150000 ms, which shows as
        /// "02:30".
        /// </summary>
        private void LpSeekBar_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Update time display preview while dragging
            if (_lpIsSeeking && _lpLength > 0)
                UpdateTimeDisplay((long)(e.NewValue / 1000.0 * _lpLength), _lpLength);
        }

        /// <summary>
        /// The slider value is truncated to an int for VLC. For example, 57.9 gives volume 57.
        /// </summary>
        private void LpVolume_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => _vlc?.SetVolume((int)e.NewValue);

        // ── Watermark overlay — moves through positions on each tick ──────────

        private void StartWatermarkOverlay()
        {
            // The timer and its Tick handler are created only once, so repeated starts never add
            // extra handlers.
            if (_watermarkTimer == null)
            {
                // After the immediate move, the watermark moves again every seven seconds while
                // the timer runs.
                _watermarkTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
                _watermarkTimer.Tick += (s, e) => AdvanceWatermarkPosition();
            }
            // Show immediately at the next position
            AdvanceWatermarkPosition();
            // Calling Start on a timer that is already running leaves it running. A Playing state
            // after resume moves the watermark once more and keeps the cycle going.
            _watermarkTimer.Start();
        }

        /// <summary>
        /// Stopping leaves both hosts where they last were, and keeps the index for the next start.
        /// </summary>
        private void StopWatermarkOverlay() => _watermarkTimer?.Stop();

        private void AdvanceWatermarkPosition()
        {
            // The current entry is read before the index advances. For example, with the index at
            // 4 the center entry is applied and the index wraps to 0.
            var pos = _watermarkPositions[_watermarkPosIndex];
            _watermarkPosIndex = (_watermarkPosIndex + 1) % _watermarkPositions.Length;
            // Both player hosts always move together to the same position, whichever player
            // triggered the move.
            ApplyWatermarkPosition(LpWatermarkHost, pos.h, pos.v, pos.margin);
            ApplyWatermarkPosition(VtWatermarkHost, pos.h, pos.v, pos.margin);
        }

        private static void ApplyWatermarkPosition(Border host, HorizontalAlignment h, VerticalAlignment v, Thickness margin)
        {
            // Skips a missing host instead of throwing.
            if (host == null) return;
            host.HorizontalAlignment = h;
            host.VerticalAlignment = v;
            host.Margin = margin;
        }

        // ── Lesson Player Fullscreen ─────────────────────────────────────────

        private void LpFullscreen_OnClick(object sender, RoutedEventArgs e)
        {
            // The same button enters and leaves fullscreen. _isFullscreen decides which one
            // happens.
            if (_isFullscreen)
                ExitFullscreen();
            else
                EnterFullscreen();
        }

        private void EnterFullscreen()
        {
            // A repeated call while already fullscreen returns here, so a second popup is never
            // created.
            if (_isFullscreen) return;
            _isFullscreen = true;

            // Detach player from slot, create popup window
            _lpSlot.Child = null;

            // A borderless, maximized, topmost window covers the screen. Owner ties it to this
            // window, so it stays above it and closes with it.
            _fullscreenWindow = new Window
            {
                WindowStyle = WindowStyle.None,
                WindowState = WindowState.Maximized,
                Background = Brushes.Black,
                Topmost = true,
                ShowInTaskbar = false,
                Owner = this
            };
            // The whole container, including its video host and controls, moves into the popup.
            // LpPlayerContainer has to be out of its slot first.
            _fullscreenWindow.Content = LpPlayerContainer;
            // Escape or F11 in the popup leaves fullscreen. Those keys do nothing in the normal
            // window.
            _fullscreenWindow.KeyDown += (s, ke) =>
            {
                if (ke.Key == Key.Escape || ke.Key == Key.F11)
                    ExitFullscreen();
            };

            LpFullscreenIcon.Text = "✖";
            _fullscreenWindow.Show();
            // The marquee is re-applied at the larger size to match the bigger video surface.
            ApplyWatermarkMarquee(_vlc, WatermarkSizeFullscreen);
        }

        private void ExitFullscreen()
        {
            // Returns unless a popup is actually open, which lets OnClosed call this in any state.
            if (!_isFullscreen || _fullscreenWindow == null) return;
            _isFullscreen = false;

            // Move the video view back
            _fullscreenWindow.Content = null;
            // The container goes back to _lpSlot, which MoveLessonPlayerTo may have changed while
            // the popup was open.
            _lpSlot.Child = LpPlayerContainer;

            LpFullscreenIcon.Text = "⛶";
            // The popup's content is cleared before Close, so closing it cannot take the container
            // with it.
            _fullscreenWindow.Close();
            _fullscreenWindow = null;
            // The marquee goes back to the windowed size.
            ApplyWatermarkMarquee(_vlc, WatermarkSizeWindowed);
        }

        // ── Video Engine Test handlers ─────────────────────────────────────────

        private void PlayVideo_OnClick(object sender, RoutedEventArgs e) => _vlc?.TogglePause();
        /// <summary>
        /// Like the toggle above, these act on the lesson player _vlc, not on _vtPlayer.
        /// </summary>
        private void PauseVideo_OnClick(object sender, RoutedEventArgs e) => _vlc?.Pause();
        private void StopVideo_OnClick(object sender, RoutedEventArgs e) => _vlc?.Stop();

        private void LessonQueueScrollViewer_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        // ── Time display helpers ──────────────────────────────────────────────

        private void UpdateTimeDisplay(long currentMs, long totalMs)
        {
            // Both labels are formatted by FormatTime, so negative inputs show as zero.
            LpTimeElapsed.Text = FormatTime(currentMs);
            LpTimeDuration.Text = FormatTime(totalMs);
        }

        private void ApplyWatermarkMarquee(VlcPlayerHost player, int marqueeSize = WatermarkSizeWindowed)
        {
            // Any missing player or view model, and any blank text, ends the call with the marquee
            // left as it was.
            if (player == null) return;
            // The marquee text is taken from the view model, so the method does nothing before
            // DataContext is set.
            if (!(DataContext is ShellViewModel viewModel)) return;

            // An online lesson shows the number its own gate set; offline playback shows the offline one.
            var text = viewModel.IsOfflinePlaybackActive ? viewModel.WatermarkPhoneNumber : viewModel.OnlineWatermarkPhoneNumber;
            // The choice depends on the view model's offline flag, not on which player is passed
            // in, so the test player uses the same number.
            if (string.IsNullOrWhiteSpace(text)) return;

            try
            {
                // Any exception while setting the marquee is swallowed, so the video keeps playing
                // without a watermark.
                player.SetMarqueeText(text, marqueeSize);
            }
            catch
            {
                // Keep plain video playback if marquee rendering is unavailable.
            }
        }

        /// <summary>
        /// Blocks keyboard shortcuts that would trigger native PDF Save / Print dialogs.
        /// Ctrl+S, Ctrl+P, and Escape are intercepted at the WPF layer before reaching WinForms.
        /// </summary>
        private void PdfViewerOverlay_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the overlay
            if (e.Key == Key.Escape)
            {
                // Escape runs the view model's close command instead of hiding the overlay here,
                // so the view model's state decides what happens.
                var vm = DataContext as ShellViewModel;
                vm?.ClosePdfViewerCommand.Execute(null);
                // Marking the key handled stops Escape from reaching the hosted WinForms control.
                e.Handled = true;
                return;
            }

            // Block Ctrl+S and Ctrl+P so the WinForms control never gets them
            bool ctrlHeld = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // Keyboard.Modifiers gives the live modifier state, so Ctrl combined with Shift or Alt
            // and S or P is blocked too.
            if (ctrlHeld && (e.Key == Key.S || e.Key == Key.P))
            {
                // Other keys, including Ctrl with any other letter, pass through to the PDF
                // control unchanged.
                e.Handled = true;
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // The popup is closed and LpPlayerContainer returned first, then the lesson player is
            // disposed, and only then does the base close run.
            ExitFullscreen();
            _vlc?.Dispose();
            base.OnClosed(e);
        }

        // ── Authentication keyboard handlers ──────────────────────────────────

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Every screen change re-checks which slot the lesson player belongs in and resets the
            // OTP boxes for the screen being shown.
            if (e.PropertyName == nameof(ShellViewModel.CurrentScreen))
            {
                var vm = DataContext as ShellViewModel;
                if (vm == null) return;

                // Offline lessons play in the offline library's slot, online ones in the dashboard's.
                MoveLessonPlayerTo(vm.IsOfflineLibraryVisible ? OfflinePlayerSlot : LpPlayerContainerSlot);

                // Clear OTP boxes when returning to the login / sign-up screens
                if (vm.CurrentScreen == AuthScreen.Login)
                    ClearOtpBoxes(LoginOtp1, LoginOtp2, LoginOtp3, LoginOtp4, LoginOtp5, LoginOtp6);
                // Clearing the boxes raises TextChanged on each one, so UpdateOtpValue ends up
                // pushing an empty code to the view model.
                if (vm.CurrentScreen == AuthScreen.SignUp)
                    ClearOtpBoxes(SignupOtp1, SignupOtp2, SignupOtp3, SignupOtp4, SignupOtp5, SignupOtp6);
                // Input priority sits below Render and Loaded, so focus is set after the new
                // screen has been laid out and LoginOtp1 can take it.
                if (vm.CurrentScreen == AuthScreen.LoginOtp)
                    Dispatcher.BeginInvoke(new Action(() => LoginOtp1.Focus()), DispatcherPriority.Input);
            }

            // The view model empties the LAN password after saving or reloading; the box follows.
            if (e.PropertyName == nameof(ShellViewModel.LanPassword)
                && DataContext is ShellViewModel lanVm
                && string.IsNullOrEmpty(lanVm.LanPassword)
                && LanPasswordBox.Password.Length > 0)
            {
                // PasswordBox.Password is not bindable, so the box is cleared by hand. The length
                // check skips the write when the box is already empty, avoiding a needless
                // PasswordChanged.
                LanPasswordBox.Password = string.Empty;
            }

            // Pause the lesson video when switching away from the Learning section
            if (e.PropertyName == nameof(ShellViewModel.IsLearningSectionSelected))
            {
                var vm = DataContext as ShellViewModel;
                // Only leaving the Learning section acts. Returning to it does not resume
                // playback.
                if (vm != null && !vm.IsLearningSectionSelected)
                {
                    _vlc?.Pause();
                }
            }
        }

        private void AuthTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter is handled. All other keys reach the text box normally.
            if (e.Key != Key.Enter) return;
            var tb = sender as TextBox;
            if (tb == null) return;
            // Each auth text box names its submit action in Tag. A missing or unknown tag runs no
            // command.
            var submitTag = tb.Tag as string;
            var vm = DataContext as ShellViewModel;
            if (vm == null) return;

            // Each command is checked with CanExecute first, so Enter on an incomplete form does
            // nothing.
            switch (submitTag)
            {
                case "SubmitLogin":    if (vm.SubmitLoginCommand.CanExecute(null))    vm.SubmitLoginCommand.Execute(null); break;
                case "SubmitLoginOtp": if (vm.SubmitLoginOtpCommand.CanExecute(null)) vm.SubmitLoginOtpCommand.Execute(null); break;
                case "SubmitSignUp":   if (vm.SubmitSignUpCommand.CanExecute(null))   vm.SubmitSignUpCommand.Execute(null); break;
                case "SubmitSignUpOtp":if (vm.SubmitSignUpOtpCommand.CanExecute(null))vm.SubmitSignUpOtpCommand.Execute(null); break;
            }
            // Enter is marked handled even when no command ran, so it never reaches default
            // buttons or other handlers.
            e.Handled = true;
        }

        private void LoginOtpBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // The array lists the login boxes in order. That order decides how the digits join
            // into the code.
            UpdateOtpValue(sender as TextBox, new[] { LoginOtp1, LoginOtp2, LoginOtp3, LoginOtp4, LoginOtp5, LoginOtp6 }, isLogin: true);
        }

        private void SignupOtpBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateOtpValue(sender as TextBox, new[] { SignupOtp1, SignupOtp2, SignupOtp3, SignupOtp4, SignupOtp5, SignupOtp6 }, isLogin: false);
        }

        private void OtpBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb == null) return;
            // Backspace in an empty box moves focus back one box. In a box with a digit, the key
            // deletes the digit as usual.
            if (e.Key == Key.Back && string.IsNullOrEmpty(tb.Text))
            {
                // Focus moves in tab order, so the XAML tab order of the boxes must match the
                // digit order.
                tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
            }
        }

        private void BackToLogin_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var vm = DataContext as ShellViewModel;
            if (vm != null)
            {
                vm.ShowLoginCommand.Execute(null);
                ClearOtpBoxes(LoginOtp1, LoginOtp2, LoginOtp3, LoginOtp4, LoginOtp5, LoginOtp6);
            }
        }

        private void BackToSignup_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var vm = DataContext as ShellViewModel;
            if (vm != null)
            {
                vm.ShowSignUpCommand.Execute(null);
                ClearOtpBoxes(SignupOtp1, SignupOtp2, SignupOtp3, SignupOtp4, SignupOtp5, SignupOtp6);
            }
        }

        /// <summary>Keeps one digit per box, advances focus and pushes the combined code to the view model.</summary>
        private void UpdateOtpValue(TextBox current, TextBox[] boxes, bool isLogin)
        {
            // Assigning Text raises TextChanged again, so trimming re-enters this method once with
            // the one-character text.
            if (current == null) return;
            // Pasting or typing several characters keeps only the first one. For example, "123456"
            // pasted into the first box leaves "1".
            if (current.Text.Length > 1)
            {
                current.Text = current.Text.Substring(0, 1);
                current.SelectionStart = current.Text.Length;
            }

            // Move focus forward
            if (!string.IsNullOrWhiteSpace(current.Text))
                current.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));

            // The code is rebuilt from all the boxes. For example, "1", "2", "" and "4" with two
            // more empty boxes gives "124".
            string code = string.Empty;
            for (int i = 0; i < boxes.Length; i++) code += boxes[i].Text;

            var vm = DataContext as ShellViewModel;
            if (vm == null) return;
            if (isLogin)
            {
                vm.LoginOtp = code;
                // Only login submits on its own, once six characters are present. Sign-up only
                // updates SignupOtp and waits for Enter or a button.
                if (code.Length == 6 && vm.SubmitLoginOtpCommand.CanExecute(null))
                    vm.SubmitLoginOtpCommand.Execute(null);
            }
            else
                vm.SignupOtp = code;
        }

        private static void ClearOtpBoxes(params TextBox[] boxes)
        {
            // Each cleared box raises TextChanged, so the view model's code shrinks step by step
            // down to empty.
            for (int i = 0; i < boxes.Length; i++)
                boxes[i].Text = string.Empty;
        }

        private void DigitOnlyTextBox_OnPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // One non-digit anywhere rejects the whole input. For example, "12a" entered as one
            // composition is dropped entirely.
            for (int i = 0; i < e.Text.Length; i++)
            {
                // char.IsDigit accepts any Unicode decimal digit, not only 0 to 9.
                if (!char.IsDigit(e.Text[i]))
                {
                    e.Handled = true;
                    break;
                }
            }
        }

        // ── Report card — save as image ───────────────────────────────────────

        private void ShareProgress_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // At 96 dpi one device-independent unit is one pixel, so the image matches the
                // layout size.
                const double dpi = 96.0;
                // Measuring with unlimited space and arranging at the desired size gives the card
                // its full natural size, even where it normally scrolls or is clipped.
                ReportCardContent.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                ReportCardContent.Arrange(new System.Windows.Rect(ReportCardContent.DesiredSize));
                ReportCardContent.UpdateLayout();

                // Fractional sizes round up, so an ActualWidth of 640.3 becomes a 641-pixel-wide
                // image.
                int width = (int)Math.Ceiling(ReportCardContent.ActualWidth);
                int height = (int)Math.Ceiling(ReportCardContent.ActualHeight);

                // A collapsed or never-laid-out card measures to zero. Zero sizes are not allowed
                // for RenderTargetBitmap.
                if (width <= 0 || height <= 0)
                {
                    MessageBox.Show("The report card is not visible yet. Please open the Reports section first.", "Nothing to capture", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
                var drawingVisual = new DrawingVisual();
                using (var ctx = drawingVisual.RenderOpen())
                {
                    // White is painted first so that transparent parts of the card come out white,
                    // not transparent, in the PNG.
                    ctx.DrawRectangle(Brushes.White, null, new System.Windows.Rect(0, 0, width, height));
                    // The VisualBrush draws the live card stretched over the same rectangle, so it
                    // fills the whole bitmap.
                    ctx.DrawRectangle(new VisualBrush(ReportCardContent), null, new System.Windows.Rect(0, 0, width, height));
                }
                rtb.Render(drawingVisual);

                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));

                // Personal is the user's Documents folder. The file goes there without asking.
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // The timestamp is to the second, so two saves within the same second write the
                // same file name.
                string filename = $"QuameTec_ReportCard_{DateTime.Now:yyyyMMdd_HHmmss}.png";
                string path = System.IO.Path.Combine(docs, filename);
                // FileMode.Create overwrites an existing file of the same name.
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    encoder.Save(fs);
                }
                MessageBox.Show($"Report card saved to:\n{path}", "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not save report card image:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ── Test page answer selection ──────────────────────────────────────

        private void TestOption_OnClick(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;
            // Each option button carries its answer in Tag. Buttons without a text Tag are
            // ignored.
            var answer = button.Tag as string;
            if (string.IsNullOrEmpty(answer)) return;
            var vm = DataContext as ShellViewModel;
            vm?.SelectAnswerFromView(answer);
        }

        // ── Video Engine Test page ────────────────────────────────────────────

        private void VtLoad_OnClick(object sender, RoutedEventArgs e)
        {
            // Lazy-create player on first use
            if (_vtPlayer == null)
            {
                // Built once like the lesson player's panel. Later loads reuse the same panel and
                // player.
                _vtPanel = new System.Windows.Forms.Panel { BackColor = System.Drawing.Color.Black, Dock = System.Windows.Forms.DockStyle.Fill };
                var host = new WindowsFormsHost { Child = _vtPanel };
                VtPlayerHost.Child = host;
                // The test player gets its own VLC instance, separate from _vlc, and its own
                // handle from _vtPanel.
                _vtPlayer = new VlcPlayerHost();
                _vtPlayer.SetHwnd(_vtPanel.Handle);
                _vtPlayer.StateChanged += OnVtStateChanged;
                // Failure text is queued behind the Error state update, so the message replaces
                // "Error" in VtStatusText.
                _vtPlayer.PlaybackFailed += message => Dispatcher.BeginInvoke(new Action(() => VtStatusText.Text = message));
            }

            // The null-conditional calls cover a missing box or empty text. The player is still
            // created before an empty URL ends the call.
            string url = VtUrlBox?.Text?.Trim();
            if (string.IsNullOrEmpty(url)) return;
            if (VtStatusText != null) VtStatusText.Text = "Loading...";
            // Play receives the trimmed text as is, with no Uri parsing, so any string VLC accepts
            // can be tried.
            _vtPlayer.Play(url);
        }

        private void OnVtStateChanged(VlcPlayerState state)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                switch (state)
                {
                    case VlcPlayerState.Playing:
                        if (VtStatusText != null) VtStatusText.Text = "Playing";
                        // This uses the same marquee text and shared overlay timer as the lesson
                        // player, sized by the test page's own fullscreen flag.
                        ApplyWatermarkMarquee(_vtPlayer, _vtIsFullscreen ? WatermarkSizeFullscreen : WatermarkSizeWindowed);
                        StartWatermarkOverlay();
                        break;
                    case VlcPlayerState.Paused:
                        if (VtStatusText != null) VtStatusText.Text = "Paused";
                        break;
                    case VlcPlayerState.Stopped:
                        if (VtStatusText != null) VtStatusText.Text = "Stopped";
                        // This stops the shared watermark timer, which also freezes the lesson
                        // player's watermark.
                        StopWatermarkOverlay();
                        break;
                    case VlcPlayerState.Error:
                        if (VtStatusText != null) VtStatusText.Text = "Error";
                        StopWatermarkOverlay();
                        break;
                }
            }));
        }

        private void VtPlayerSurface_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double click toggles fullscreen. The routed args are not used, so null is
            // passed.
            if (e.ClickCount == 2)
                VtFullscreen_OnClick(sender, null);
        }

        private void VtOverlayPlay_OnClick(object sender, RoutedEventArgs e)
        {
            string url = VtUrlBox?.Text?.Trim();
            if (!string.IsNullOrEmpty(url))
            {
                // With no player yet, VtLoad_OnClick creates it and plays. Otherwise the URL is
                // played again from the start.
                if (_vtPlayer == null)
                    VtLoad_OnClick(sender, e);
                else
                    _vtPlayer.Play(url);
            }
        }

        private void VtSeekBar_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }

        private void VtSeekBar_OnPreviewMouseDown(object sender, MouseButtonEventArgs e) => _vtIsSeeking = true;
        private void VtSeekBar_OnPreviewMouseUp(object sender, MouseButtonEventArgs e) => _vtIsSeeking = false;

        private void VtPlay_OnClick(object sender, RoutedEventArgs e)
        {
            string url = VtUrlBox?.Text?.Trim();
            if (!string.IsNullOrEmpty(url))
            {
                if (_vtPlayer == null)
                    VtLoad_OnClick(sender, e);
                else
                    _vtPlayer.Play(url);
            }
            // The status is set to "Playing" straight away. Later state callbacks overwrite it.
            if (VtStatusText != null) VtStatusText.Text = "Playing";
        }

        private void VtPause_OnClick(object sender, RoutedEventArgs e)
        {
            // With no player created, only the status text changes.
            _vtPlayer?.Pause();
            if (VtStatusText != null) VtStatusText.Text = "Paused";
        }

        private void VtStop_OnClick(object sender, RoutedEventArgs e)
        {
            _vtPlayer?.Stop();
            if (VtStatusText != null) VtStatusText.Text = "Stopped";
        }

        private void VtVolume_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _vtPlayer?.SetVolume((int)e.NewValue);
        }

        // ── Video Engine Test fullscreen ───────────────────────────────

        private void VtFullscreen_OnClick(object sender, RoutedEventArgs e)
        {
            if (_vtIsFullscreen)
                VtExitFullscreen();
            else
                VtEnterFullscreen();
        }

        private void VtEnterFullscreen()
        {
            // A second call while fullscreen returns here, so no second popup is created.
            if (_vtIsFullscreen) return;
            _vtIsFullscreen = true;

            // Detach the player layout from its card
            VtPlayerCard.Child = null;

            // Host the player layout in a borderless maximized window
            _vtFullscreenWindow = new Window
            {
                WindowStyle = WindowStyle.None,
                WindowState = WindowState.Maximized,
                Background = Brushes.Black,
                Topmost = true,
                ShowInTaskbar = false,
                Owner = this
            };
            // The whole layout root moves, so the test page's controls stay usable in fullscreen.
            // VtPlayerCard had to release it first.
            _vtFullscreenWindow.Content = VtPlayerLayoutRoot;
            _vtFullscreenWindow.KeyDown += (s, ke) =>
            {
                if (ke.Key == Key.Escape || ke.Key == Key.F11)
                    VtExitFullscreen();
            };

            // The larger marquee is applied after Show, once the popup is on screen.
            _vtFullscreenWindow.Show();
            ApplyWatermarkMarquee(_vtPlayer, WatermarkSizeFullscreen);
        }

        private void VtExitFullscreen()
        {
            // Returns unless a popup is open, so stray Escape or F11 keys after exit do nothing.
            if (!_vtIsFullscreen || _vtFullscreenWindow == null) return;
            _vtIsFullscreen = false;

            // Detach VtPlayerLayoutRoot from the popup window and restore it to VtPlayerCard
            _vtFullscreenWindow.Content = null;
            // The popup's content is cleared first, because VtPlayerLayoutRoot can have only one
            // parent at a time.
            VtPlayerCard.Child = VtPlayerLayoutRoot;

            _vtFullscreenWindow.Close();
            _vtFullscreenWindow = null;
            ApplyWatermarkMarquee(_vtPlayer, WatermarkSizeWindowed);
        }
        private static string FormatTime(long ms)
        {
            // Negative input is clamped to zero, so it shows "00:00".
            var ts = TimeSpan.FromMilliseconds(Math.Max(0, ms));
            // Hours appear only from one hour up. For example, 3725000 ms shows "1:02:05" and
            // 125000 ms shows "02:05".
            return ts.TotalHours >= 1
                ? $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}"
                : $"{ts.Minutes:D2}:{ts.Seconds:D2}";
        }

        // ── Offline library: folder import, storage folder, usage report, LAN password ──

        private async void BrowseImportFolder_OnClick(object sender, RoutedEventArgs e)
        {
            // Without the view model the dialog is never shown.
            var vm = DataContext as ShellViewModel;
            if (vm == null) return;
            string folder;
            // The dialog is disposed before the await. Only the selected path is carried into the
            // async call.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Choose a folder that holds a QuameTecOffline package" })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                folder = dialog.SelectedPath;
            }
            // async void means exceptions from the inspection are not caught in this handler.
            await vm.InspectManualImportFolderAsync(folder);
        }

        private void ChangeOfflineStorageLocation_OnClick(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ShellViewModel;
            if (vm == null) return;
            // Cancel changes nothing. Only OK passes the chosen path to the view model.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Choose the folder for offline content" })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    vm.SetOfflineStorageLocation(dialog.SelectedPath);
            }
        }

        private void ExportUsageReport_OnClick(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ShellViewModel;
            if (vm == null) return;
            // The default name has a timestamp to the second and the filter allows only PDF.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf",
                FileName = $"QuameTec_UsageReport_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
            };
            // ShowDialog returns a nullable bool, so both cancel and null end here.
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // The view model supplies the report together with the identity fields that the
                // PDF generator prints alongside it.
                var report = vm.BuildUsageReportForExport(out string userName, out string schoolOrVillage, out string licenseOrUserId, out string deviceId);
                QuameTec.Infrastructure.Offline.Usage.UsageReportPdfGenerator.Generate(dialog.FileName, report, userName, schoolOrVillage, licenseOrUserId, deviceId);
                MessageBox.Show($"Usage report saved to:\n{dialog.FileName}", "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not save the usage report:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void LanPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // Every keystroke copies the password into the view model, because PasswordBox cannot
            // be bound.
            if (DataContext is ShellViewModel vm) vm.LanPassword = LanPasswordBox.Password;
        }

        // ── Time & Date Settings Button ──────────────────────────────────────

        private void OpenDateTimeSettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The first attempt starts the control panel file directly. If that throws, a second
            // attempt runs control with it as an argument.
            try
            {
                // Try letting Windows handle the control panel shortcut
                Process.Start("timedate.cpl");
            }
            catch
            {
                try
                {
                    // If the fallback also throws, the error is swallowed and the user sees
                    // nothing.
                    Process.Start("control", "timedate.cpl");
                }
                catch
                {
                }
            }
        }
    }
}
