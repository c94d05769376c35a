namespace RenviNia
{
    using RenviNia.Services;

    /// <summary>Module setup hook for the GTA V entry.</summary>
    internal static class GameSetup
    {
        /// <summary>Starts the FiveM client install in the background.</summary>
        public static void OnModuleCreated()
        {
            // Returns at once; module creation doesn't wait for the install to finish.
            FivemInstaller.EnsureInBackground();
        }
    }
}
