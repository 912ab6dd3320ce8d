/*
 * Fetches business settings; the result is nullable, so it may be null.
 */
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IGeneralApiClient
    {
        Task<BusinessSettingsDto?> GetBusinessSettingsAsync();
    }
}
