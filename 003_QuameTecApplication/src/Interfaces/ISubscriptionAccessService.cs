/*
 * Decides premium access from a subscription record, and whether a raw end-date string has passed.
 */
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface ISubscriptionAccessService
    {
        bool ResolvePremiumAccess(SubscriptionDto? subscription);
        bool IsExpiredUtc(string rawEndDate);
    }
}
