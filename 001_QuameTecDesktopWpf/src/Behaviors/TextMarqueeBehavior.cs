/*
 * Attached property that turns a ScrollViewer into a back-and-forth marquee driven by the
 * per-frame render event. Turning it on hooks Loaded, SizeChanged and Unloaded: loading pins the
 * content left and starts the ticker, a size change scrolls back to the start and restarts, and
 * unloading detaches the ticker. On each frame, Advance moves the offset by elapsed time at a
 * fixed speed, reverses at either end and waits a fixed pause there. All per-viewer state lives in
 * one MarqueeState object captured by those handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuameTec.Desktop.Wpf.Behaviors;

/// <summary>
/// Auto-scrolls a <see cref="ScrollViewer"/> horizontally when its content is wider than its
/// viewport — ping-pong: slowly left -> right, pause, back right -> left, pause, repeat.
/// </summary>
/// <remarks>
/// Requires the ScrollViewer's content to have a non-stretching width; the content is pinned to
/// HorizontalAlignment.Left when the ScrollViewer loads.
/// </remarks>
public static class TextMarqueeBehavior
{
    /// <summary>
    /// At 45 px/s and about 60 frames per second, each frame moves roughly 0.75 px, so a 300 px
    /// overflow takes about 6.7 s each way.
    /// </summary>
    private const double PixelsPerSecond = 45;
    private const double PauseSeconds = 1.8;

    public static readonly DependencyProperty AutoScrollProperty =
        DependencyProperty.RegisterAttached(
            "AutoScroll",
            typeof(bool),
            typeof(TextMarqueeBehavior),
            new PropertyMetadata(false, OnAutoScrollChanged));

    public static bool GetAutoScroll(DependencyObject obj) => (bool)obj.GetValue(AutoScrollProperty);
    public static void SetAutoScroll(DependencyObject obj, bool value) => obj.SetValue(AutoScrollProperty, value);

    private static void OnAutoScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a ScrollViewer switched to true is wired up, and each one gets its own state
        // object.
        if (d is not ScrollViewer scrollViewer || e.NewValue is not true) return;

        var state = new MarqueeState();
        scrollViewer.Loaded += (_, _) =>
        {
            if (scrollViewer.Content is FrameworkElement content) content.HorizontalAlignment = HorizontalAlignment.Left;
            Start(scrollViewer, state);
        };
        scrollViewer.SizeChanged += (_, _) => Restart(scrollViewer, state);
        scrollViewer.Unloaded += (_, _) => Stop(state);
    }

    private static void Restart(ScrollViewer scrollViewer, MarqueeState state)
    {
        Stop(state);
        state.Forward = true; // begin by scrolling rightward
        state.PauseSecondsRemaining = 0;
        scrollViewer.ScrollToHorizontalOffset(0);
        Start(scrollViewer, state);
    }

    private static void Stop(MarqueeState state)
    {
        // Clearing LastFrameTimeUtc makes the first frame after a restart use a zero delta instead
        // of the whole time spent stopped.
        if (!state.IsRunning) return;
        CompositionTarget.Rendering -= state.RenderingHandler;
        state.IsRunning = false;
        state.LastFrameTimeUtc = null;
    }

    private static void Start(ScrollViewer scrollViewer, MarqueeState state)
    {
        // This guard stops the handler from being subscribed twice, for example when Loaded fires
        // again. The stored delegate is the exact instance that Stop later removes.
        if (state.IsRunning) return;
        state.IsRunning = true;
        state.RenderingHandler = (_, _) => Advance(scrollViewer, state);
        CompositionTarget.Rendering += state.RenderingHandler;
    }

    private static void Advance(ScrollViewer scrollViewer, MarqueeState state)
    {
        var now = DateTime.UtcNow;
        // The first frame after a start yields 0 seconds and so no movement. The 0.1 s cap limits
        // any one frame to 4.5 px.
        var deltaSeconds = state.LastFrameTimeUtc is { } last
            ? Math.Min((now - last).TotalSeconds, 0.1) // cap so a long gap between frames can't cause a jump
            : 0;
        state.LastFrameTimeUtc = now;

        var maxOffset = scrollViewer.ExtentWidth - scrollViewer.ViewportWidth;
        // The 1 px tolerance treats content that is at most 1 px wider than the viewport as
        // fitting.
        if (maxOffset <= 1)
        {
            scrollViewer.ScrollToHorizontalOffset(0); // content fits — stay put
            return;
        }

        // While pausing, the offset stays at the end it reached. Pause time driven below zero is
        // ignored once the next frame moves again.
        if (state.PauseSecondsRemaining > 0)
        {
            state.PauseSecondsRemaining -= deltaSeconds;
            return;
        }

        var step = PixelsPerSecond * deltaSeconds;
        var newOffset = scrollViewer.HorizontalOffset + (state.Forward ? step : -step);

        // An overshoot is clamped to the end, the direction flips and the pause starts on the same
        // frame.
        if (newOffset >= maxOffset)
        {
            newOffset = maxOffset;
            state.Forward = false;
            state.PauseSecondsRemaining = PauseSeconds;
        }
        else if (newOffset <= 0)
        {
            newOffset = 0;
            state.Forward = true;
            state.PauseSecondsRemaining = PauseSeconds;
        }

        scrollViewer.ScrollToHorizontalOffset(newOffset);
    }

    private sealed class MarqueeState
    {
        public bool IsRunning;
        public bool Forward = true;
        public double PauseSecondsRemaining;
        public DateTime? LastFrameTimeUtc;
        public EventHandler? RenderingHandler;
    }
}
