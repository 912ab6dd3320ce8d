/*
 * Static event through which API clients in this assembly report an HTTP 401 reply, with a null
 * sender.
 */
using System;

namespace QuameTec.Infrastructure.Api
{
    public static class ApiEvents
    {
        public static event EventHandler UnauthorizedResponseReceived;

        internal static void RaiseUnauthorized()
        {
            UnauthorizedResponseReceived?.Invoke(null, EventArgs.Empty);
        }
    }
}
