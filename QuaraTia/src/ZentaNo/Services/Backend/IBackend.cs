/*
 * Defines a disposable backend that authenticates users, lists servers and their mods, loads and
 * saves per-user settings and checks activation. Every call takes a CancellationToken, and the
 * backend exposes a Mode string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZentaNo.Models;

namespace ZentaNo.Services.Backend
{
    public interface IBackend : IDisposable
    {
        string Mode { get; }

        Task<AuthResult> AuthenticateAsync(string login, string password, CancellationToken cancellationToken);
        Task<List<Server>> GetServersAsync(CancellationToken cancellationToken);
        Task<List<string>> GetServerModsAsync(string serverName, CancellationToken cancellationToken);

        Task<UserSettings> GetSettingsAsync(string username, CancellationToken cancellationToken);

        /// <summary>
        /// Success comes back as a bool, so callers need to check the return value.
        /// </summary>
        Task<bool> SaveSettingsAsync(string username, UserSettings settings, CancellationToken cancellationToken);

        Task<bool> IsActivatedAsync(string username, CancellationToken cancellationToken);
    }
}
