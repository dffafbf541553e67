/*
 * Declares asynchronous account calls, each taking a UserModel: login, sign-up, two code requests,
 * password reset, AI token balance, account deletion and recharge.
 */
using System.Threading.Tasks;
using GptMate.Models;

namespace GptMate.Services
{
    public interface IUserService<T>
    {
        Task<UserModel> Login(UserModel user);
        Task<string> RequestCode(UserModel user);
        Task<UserModel> SignUp(UserModel user);
        Task<string> SendVerificationCode(UserModel user);
        Task<UserModel> ResetUserPassword(UserModel user);
        Task<int> GetUserTotalAIToken(UserModel user);
        Task<UserModel> DeleteAccount(UserModel user);
        Task<string> Recharge(UserModel user);
    }
}
