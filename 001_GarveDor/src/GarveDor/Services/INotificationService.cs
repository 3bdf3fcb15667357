/*
 * Declares asynchronous registration of a user for notifications, plus reading a token and a
 * registration id.
 */
using System.Threading.Tasks;

namespace GarveDor.Services
{
    public interface INotificationService
    {
        Task<bool> RegisterAsync(string user);
        string Token();
        string RegistrationId();
    }
}
