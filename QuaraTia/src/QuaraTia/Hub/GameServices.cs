/*
 * Declares status enums and the two-way contract between a hub and a game module. The module
 * exposes its root element, its screens, a busy flag and shutdown. The host supplies the window,
 * the backdrop, session reporting and navigation.
 */
using System.Windows;

namespace QuaraTia.Hub
{
    internal enum GameLoginStatus { Ok, Rejected, Unavailable }

    internal enum HubStatus { Ok, Rejected, Unavailable, Missing }

    internal interface IGameModule
    {
        FrameworkElement Root { get; }
        void ShowMain();
        void ShowSettings();
        void OnHubActivated();
        bool IsBusy { get; }
        void Shutdown();
    }

    internal interface IHubHost
    {
        Window Window { get; }
        FrameworkElement BackdropLayer { get; }
        void SaveGameSession(GameSession session);
        void GameSessionRejected(string code, string message);
        void CloseSettings();
        void ShowHome();
    }
}
