/*
 * Maps a subscription record to premium access. The first non-blank status is checked against the
 * inactive word list, then the active one. An active status still needs its end date not to have
 * passed. That check uses UTC calendar days, so access lasts through the whole end day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Application.Services
{
    /// <summary>
    /// True only while the subscription record says active
    /// (<c>subscription_status</c> or the legacy <c>status</c>) and its
    /// end/expiry date has not passed; a blank or unknown status stays free.
    /// </summary>
    public sealed class SubscriptionAccessService : ISubscriptionAccessService
    {
        private static readonly HashSet<string> InactiveStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "expired", "inactive", "off", "free", "cancelled", "canceled", "none",
            "unpaid", "failed", "pending", "terminated", "suspended"
        };

        private static readonly HashSet<string> ActiveStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "active", "on", "paid", "subscribed", "success", "live"
        };

        public bool ResolvePremiumAccess(SubscriptionDto? subscription)
        {
            if (subscription is null)
            {
                return false;
            }

            // SubscriptionStatus wins when it is non-blank, and the chosen value is trimmed before
            // lookup.
            var status = FirstNonEmpty(subscription.SubscriptionStatus, subscription.Status);
            if (InactiveStatuses.Contains(status))
            {
                return false;
            }

            // A blank, unknown or unlisted status grants no access.
            if (ActiveStatuses.Contains(status))
            {
                if (subscription.EndDateUtc.HasValue)
                {
                    // The typed date takes precedence over the raw date strings below.
                    return subscription.EndDateUtc.Value.Date >= DateTime.UtcNow.Date;
                }

                var rawEnd = FirstNonEmpty(subscription.EndDate, subscription.ExpiryDate);
                // If both raw dates are blank, IsExpiredUtc returns false, so an active status
                // with no end date grants access.
                return !IsExpiredUtc(rawEnd);
            }

            return false;
        }

        public bool IsExpiredUtc(string rawEndDate)
        {
            if (string.IsNullOrWhiteSpace(rawEndDate))
            {
                return false;
            }

            // RoundtripKind keeps a Z or an offset, so ToUniversalTime shifts the value correctly:
            // 23:30 at -02:00 becomes 01:30 UTC the next day. A string with no zone is treated as
            // local time.
            if (DateTime.TryParse(
                rawEndDate,
                null,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.RoundtripKind,
                out var parsedUtcLike))
            {
                return parsedUtcLike.ToUniversalTime().Date < DateTime.UtcNow.Date;
            }

            // Invariant-culture fallback; its date is compared as parsed, without UTC conversion.
            if (DateTime.TryParse(rawEndDate, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed))
            {
                return parsed.Date < DateTime.UtcNow.Date;
            }

            // An unparseable end date is treated as expired.
            return true;
        }

        /// <summary>
        /// Blank input gives an empty string, which neither status set contains.
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }

            return string.Empty;
        }
    }
}
