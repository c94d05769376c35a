/*
 * Loads the server list from the current backend and fills in each server's online count, up/down
 * state and images. UpdateOnlineAsync starts one status lookup per server. GetStatusAsync
 * normalizes the address, answers from a 15-second cache when it can, and otherwise pings through
 * MinecraftPing under a shared four-slot semaphore. The cache and the semaphore are static, so
 * their effect spans every caller in the process. LoadImagesAsync fetches a server's icon and
 * background together.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using ZentaNo.Helpers;
using ZentaNo.Models;
using ZentaNo.Services.Backend;
using Newtonsoft.Json.Linq;

namespace ZentaNo.Services
{
    public static class ServerService
    {
        // Онлайн замеряем через Server List Ping. Серверы опрашиваются параллельно,
        // не больше четырёх одновременно, а результат кэшируется на 15 секунд.
        private static readonly TimeSpan OnlineCacheLifetime = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(4);
        /// <summary>
        /// Static, so the limit of four applies across all concurrent UpdateOnlineAsync calls, not
        /// per list.
        /// </summary>
        private static readonly SemaphoreSlim OnlineThrottle = new SemaphoreSlim(4, 4);
        /// <summary>
        /// Keyed by "host:port" and compared case-insensitively, so differently cased host names
        /// share one entry.
        /// </summary>
        private static readonly Dictionary<string, OnlineEntry> OnlineCache =
            new Dictionary<string, OnlineEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly object CacheSync = new object();

        private struct OnlineEntry
        {
            public readonly MinecraftPing.Status Value;
            public readonly DateTime Timestamp;

            public OnlineEntry(MinecraftPing.Status value)
            {
                Value = value;
                Timestamp = DateTime.UtcNow;
            }
        }

        public static Task<List<Server>> LoadServersAsync(CancellationToken cancellationToken)
        {
            return BackendFactory.Current.GetServersAsync(cancellationToken);
        }

        public static async Task UpdateOnlineAsync(IList<Server> servers, CancellationToken cancellationToken)
        {
            if (servers == null || servers.Count == 0) return;

            List<Task> tasks = new List<Task>(servers.Count);
            // Every server is started at once. The semaphore inside GetStatusAsync is what limits
            // the actual pings.
            foreach (Server server in servers) tasks.Add(UpdateOnlineAsync(server, cancellationToken));
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        public static async Task UpdateOnlineAsync(Server server, CancellationToken cancellationToken)
        {
            if (server == null) return;

            try
            {
                // Without ConfigureAwait(false), the property assignments resume on the caller's
                // synchronization context, if it has one. On cancellation or error the server
                // keeps its previous values.
                MinecraftPing.Status status = await GetStatusAsync(server.IpAddress, server.Port, cancellationToken);
                server.OnlinePlayers = status.Online;
                server.IsServerUp = status.IsUp;
                server.IsOnlineKnown = true;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.Warn("Не удалось получить онлайн для " + server.Name + ": " + ex.Message);
            }
        }

        private static async Task<MinecraftPing.Status> GetStatusAsync(string ip, string port, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(ip)) return MinecraftPing.Status.Down;
            int portNumber;
            // A blank, non-numeric or out-of-range port falls back to 25565. For example, " 25566
            // " gives 25566, while "abc" or "70000" gives 25565.
            if (!int.TryParse((port ?? string.Empty).Trim(), out portNumber) || portNumber <= 0 || portNumber > 65535)
                portNumber = 25565;
            string address = ip.Trim() + ":" + portNumber;

            lock (CacheSync)
            {
                OnlineEntry entry;
                // Fast path that avoids the semaphore entirely for a fresh cached result.
                if (OnlineCache.TryGetValue(address, out entry) && DateTime.UtcNow - entry.Timestamp < OnlineCacheLifetime)
                    return entry.Value;
            }

            await OnlineThrottle.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                lock (CacheSync)
                {
                    OnlineEntry entry;
                    // Checked again after waiting, because another call may have pinged the same
                    // address while this one was queued.
                    if (OnlineCache.TryGetValue(address, out entry) && DateTime.UtcNow - entry.Timestamp < OnlineCacheLifetime)
                        return entry.Value;
                }

                MinecraftPing.Status status = await MinecraftPing
                    .QueryAsync(ip.Trim(), portNumber, PingTimeout, cancellationToken)
                    .ConfigureAwait(false);
                // Down results are cached too, so an unreachable server is not pinged again for 15
                // seconds.
                lock (CacheSync) { OnlineCache[address] = new OnlineEntry(status); }
                return status;
            }
            finally
            {
                OnlineThrottle.Release();
            }
        }

        /// <summary>
        /// Загружает иконку карточки и фон сервера.
        /// </summary>
        public static async Task LoadImagesAsync(Server server, CancellationToken cancellationToken)
        {
            if (server == null) return;
            Task<ImageSource> iconTask = ImageCacheService.GetImageAsync(server.IconUrl, 220, cancellationToken);
            Task<ImageSource> backgroundTask = ImageCacheService.GetImageAsync(server.BackgroundUrl, 640, cancellationToken);
            // Both images load concurrently. Reading Result after WhenAll does not block.
            await Task.WhenAll(iconTask, backgroundTask);
            server.Icon = iconTask.Result;
            server.Background = backgroundTask.Result;
        }
    }
}
