/*
 * Loads and saves a user's settings by forwarding straight to whatever backend
 * BackendFactory.Current returns at the moment of the call.
 */
using System.Threading;
using System.Threading.Tasks;
using ZentaNo.Models;
using ZentaNo.Services.Backend;

namespace ZentaNo.Services
{
    public static class UserSettingsService
    {
        public static Task<UserSettings> LoadAsync(string username, CancellationToken cancellationToken)
        {
            return BackendFactory.Current.GetSettingsAsync(username, cancellationToken);
        }

        public static Task<bool> SaveAsync(string username, UserSettings settings, CancellationToken cancellationToken)
        {
            return BackendFactory.Current.SaveSettingsAsync(username, settings, cancellationToken);
        }
    }
}
