using System;
using System.Security.Cryptography;
using System.Text;

namespace QuameTec.Infrastructure.Offline.Playback
{
    /// <summary>
    /// Holds the ACTIVE playback stream pool and mints its URL token.
    ///
    /// ONE playback at a time: registering a new pool retires (disposes) the previous one. The
    /// token is a fresh 128-bit lowercase hex value per registration, and a lookup only succeeds
    /// when its token matches it.
    /// </summary>
    public sealed class PlaybackRegistry
    {
        private readonly object _lock = new object();
        private string _token;
        private PlaybackStreamPool _pool;

        public string Register(PlaybackStreamPool pool)
        {
            if (pool == null) throw new ArgumentNullException("pool");

            // The token is minted before taking the lock, so the random generator never runs while
            // other callers wait on it.
            var newToken = NewToken();
            PlaybackStreamPool old;

            lock (_lock)
            {
                old = _pool;
                _pool = pool;
                _token = newToken;
            }

            // Outside the lock, so disposing the old pool does not hold up other callers.
            if (old != null) old.Dispose();
            return newToken;
        }

        /// <summary>True and the active pool only when <paramref name="token"/> is the current one.</summary>
        public bool TryGet(string token, out PlaybackStreamPool pool)
        {
            lock (_lock)
            {
                // Ordinal comparison of the full string; with no active pool, every token fails,
                // including one from a retired registration.
                if (token != null && _pool != null && string.Equals(token, _token, StringComparison.Ordinal))
                {
                    pool = _pool;
                    return true;
                }
            }
            pool = null;
            return false;
        }

        /// <summary>Retire the active pool (idempotent).</summary>
        public void Clear()
        {
            PlaybackStreamPool old;
            lock (_lock)
            {
                old = _pool;
                _pool = null;
                // Clearing the token together with the pool means an old URL cannot match a later
                // pool until Register sets a new token.
                _token = null;
            }
            if (old != null) old.Dispose();
        }

        private static string NewToken()
        {
            // 16 random bytes become 32 hex characters, e.g. byte 0x0a appends "0a", so the token
            // is always 32 lowercase chars.
            var bytes = new byte[16];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);

            var sb = new StringBuilder(32);
            foreach (var b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
