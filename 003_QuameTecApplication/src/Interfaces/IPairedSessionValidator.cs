using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// On launch/login while in paired-client mode, validates the stored session
    /// with the master first instead of just reusing it
    /// on trust -- reachable: validates without resyncing; master disconnect: keeps
    /// the cached session and points at old/offline content; revoked/invalid:
    /// clears the session and returns to login.
    /// </summary>
    public interface IPairedSessionValidator
    {
        /// <summary>
        /// The three outcomes lead to different actions: keep and validate, keep cached, or clear
        /// and return to login.
        /// </summary>
        Task<PairedSessionValidationResultDto> ValidateSessionAsync();
    }
}
