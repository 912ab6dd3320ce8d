/*
 * Checks SubscriptionAccessService with fixed inputs. ResolvePremiumAccess must deny premium for a
 * null subscription, for an "active" status whose end date has passed, and for expired, unknown or
 * cancelled statuses. IsExpiredUtc must treat a blank end date as open, and unparseable or past
 * text as expired.
 */
using System;
using QuameTec.Application.DTOs;
using QuameTec.Application.Services;
using Xunit;

namespace QuameTec.Tests
{
    public class SubscriptionAccessServiceTests
    {
        private readonly SubscriptionAccessService _service = new SubscriptionAccessService();

        // An active one within its end date is granted in OnlineApiTests, through the client that reads it.
        [Fact]
        public void EndedInactiveUnknownOrMissingSubscriptionDeniesPremium()
        {
            // The end date lies one day before the current UtcNow, so the date is checked even
            // when the status reads active.
            Assert.False(_service.ResolvePremiumAccess(new SubscriptionDto { SubscriptionStatus = "active", EndDateUtc = DateTime.UtcNow.AddDays(-1) }));
            Assert.False(_service.ResolvePremiumAccess(null));
            Assert.False(_service.ResolvePremiumAccess(new SubscriptionDto { SubscriptionStatus = "expired", EndDateUtc = DateTime.UtcNow.AddDays(30) }));
            // No end date is set here, so the denial rests on the unknown status alone.
            Assert.False(_service.ResolvePremiumAccess(new SubscriptionDto { SubscriptionStatus = "mystery" }));
            // The newer field wins over the legacy one.
            Assert.False(_service.ResolvePremiumAccess(new SubscriptionDto { SubscriptionStatus = "cancelled", Status = "active" }));
        }

        [Fact]
        public void RawEndDateBlankIsOpenAndGarbageIsExpired()
        {
            // An empty string counts as no end date, not as an expired one.
            Assert.False(_service.IsExpiredUtc(""));
            Assert.True(_service.IsExpiredUtc("not a date"));
            Assert.True(_service.IsExpiredUtc("2001-01-01T00:00:00Z"));
        }
    }
}
