/*
 * Fetches the list of subscription plans in one call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface ISubscriptionPlansApiClient
    {
        Task<IList<SubscriptionPlanDto>> GetPlansAsync();
    }
}
