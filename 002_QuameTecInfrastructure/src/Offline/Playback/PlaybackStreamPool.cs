using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace QuameTec.Infrastructure.Offline.Playback
{
    /// <summary>
    /// Pool of independent streams over one playback source.
    ///
    /// Each in-flight request rents its OWN stream and returns it when the response is fully sent,
    /// so a stream is never read by two requests at once. At most maxStreams streams are rented at
    /// a time; returned streams are kept idle and handed to later renters.
    ///
    /// An optional initial stream seeds the pool: its Length becomes the pool's length and it is
    /// the first stream handed out. Pass null to have every stream opened by the factory.
    ///
    /// THREAD-SAFETY: every byte serving holds its own stream (Rent ... Return); a shared stream
    /// is never read concurrently.
    /// </summary>
    public sealed class PlaybackStreamPool : IDisposable
    {
        private readonly Func<Stream> _factory;
        private readonly ConcurrentBag<Stream> _idle = new ConcurrentBag<Stream>();
        private readonly SemaphoreSlim _slots;
        private readonly CancellationTokenSource _disposeCts = new CancellationTokenSource();

        private readonly object _lengthLock = new object();
        private long _length = -1;

        public PlaybackStreamPool(Func<Stream> factory, Stream initialOrNull, int maxStreams = 3)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            if (maxStreams < 1) throw new ArgumentOutOfRangeException("maxStreams");

            _factory = factory;
            // Initial and maximum count are both maxStreams, so one Release per successful Rent
            // keeps the count at or below the cap.
            _slots = new SemaphoreSlim(maxStreams, maxStreams);

            if (initialOrNull != null)
            {
                _length = initialOrNull.Length;
                _idle.Add(initialOrNull);
            }
        }

        /// <summary>
        /// Length of the source, for Content-Length. Taken from the seeded stream if the pool was
        /// primed with one, else a stream is rented once to read it and then pooled.
        /// Cached after the first read. Safe from any thread.
        /// </summary>
        public long Length
        {
            get
            {
                lock (_lengthLock)
                {
                    // -1 marks "not yet read". A zero-length source caches 0 and is not read
                    // again.
                    if (_length < 0)
                    {
                        // Rented like any request, so it counts against maxStreams; it is pooled
                        // afterwards for future rents.
                        var s = Rent(CancellationToken.None);
                        try { _length = s.Length; } finally { Return(s); }
                    }
                    return _length;
                }
            }
        }

        /// <summary>
        /// A stream for the caller's exclusive use until the matching <see cref="Return"/>.
        /// Blocks while maxStreams renters are outstanding. Cancellable:
        /// OperationCanceledException when <paramref name="ct"/> is cancelled. Throws
        /// ObjectDisposedException if the pool is disposed.
        /// </summary>
        public Stream Rent(CancellationToken ct)
        {
            // The flag is checked again after the wait, because Dispose can run while this call is
            // blocked; a slot taken then must not be kept.
            if (_disposed) throw new ObjectDisposedException("PlaybackStreamPool");

            try
            {
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposeCts.Token))
                    _slots.Wait(linked.Token);
            }
            catch (OperationCanceledException)
            {
                // Dispose cancels _disposeCts, so a racing Rent surfaces as OperationCanceledException
                // rather than ObjectDisposedException unless the caller's ct also fired. Normalise to
                // ObjectDisposedException when WE are the disposed pool (caller's token not cancelled)
                // so callers see one disposal signal.
                if (_disposed && !ct.IsCancellationRequested)
                    throw new ObjectDisposedException("PlaybackStreamPool");
                throw;
            }
            catch (ObjectDisposedException)
            {
                // Normalise any disposal surfacing from the wait to the same pool-disposal signal.
                throw new ObjectDisposedException("PlaybackStreamPool");
            }

            if (_disposed)
            {
                // The slot was acquired before disposal was noticed, so hand it back before
                // throwing, or the semaphore count would drift.
                _slots.Release();
                throw new ObjectDisposedException("PlaybackStreamPool");
            }

            Stream s;
            // Reuse an idle stream before opening a new one, so the factory runs only when every
            // pooled stream is out on loan.
            if (_idle.TryTake(out s)) return s;

            try { return _factory(); }
            catch
            {
                _slots.Release(); // do not leak the slot on a failed open
                throw;
            }
        }

        /// <summary>Give a rented stream back once the response is fully sent. Disposes it
        /// instead if the pool is already gone. Null is a no-op.</summary>
        public void Return(Stream s)
        {
            if (s == null) return;

            if (_disposed)
            {
                s.Dispose();
                return;
            }

            // Pooling comes before Release, so a renter woken by the release can find this stream
            // in the bag instead of opening another.
            _idle.Add(s);
            _slots.Release();

            // Dispose may have drained the bag between the _disposed check and this Add, so drain
            // again to make sure the stream added here is disposed. Disposing twice is harmless.
            if (_disposed) DrainIdle();
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The volatile write comes before the cancel, so a Rent woken by the cancellation
            // already sees _disposed and reports ObjectDisposedException.
            _disposed = true;
            try { _disposeCts.Cancel(); }
            catch (ObjectDisposedException) { /* already freed */ }
            // Only idle streams are disposed here; rented ones are disposed later by Return, which
            // checks _disposed.
            DrainIdle();
        }

        private void DrainIdle()
        {
            Stream s;
            while (_idle.TryTake(out s))
            {
                try { s.Dispose(); }
                catch { /* best effort */ }
            }
        }

        private volatile bool _disposed;
    }
}
