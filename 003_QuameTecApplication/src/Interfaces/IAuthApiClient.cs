/*
 * Authentication and signup lookups: login and signup each pair a send-OTP call with a verify call
 * that shares VerifyOtpRequestDto, and signup then completes a profile. The lookups return
 * user-type, board, medium and standard lists, with mediums and standards filtered by a
 * LookupRequestDto. RemoveDeviceAsync takes a jti string.
 */
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IAuthApiClient
    {
        Task<AuthResultDto> SendLoginOtpAsync(LoginOtpRequestDto request);
        Task<AuthResultDto> VerifyLoginOtpAsync(VerifyOtpRequestDto request);
        Task<AuthResultDto> SendSignupOtpAsync(SignupOtpRequestDto request);
        Task<AuthResultDto> VerifySignupOtpAsync(VerifyOtpRequestDto request);
        Task<AuthResultDto> CompleteSignupAsync(SignupProfileRequestDto request);
        Task<System.Collections.Generic.IList<LookupItemDto>> GetUserTypesAsync();
        Task<System.Collections.Generic.IList<LookupItemDto>> GetBoardsAsync();
        Task<System.Collections.Generic.IList<LookupItemDto>> GetMediumsAsync(LookupRequestDto request);
        Task<System.Collections.Generic.IList<LookupItemDto>> GetStandardsAsync(LookupRequestDto request);
        Task<AuthResultDto> RemoveDeviceAsync(string jti);
    }
}
