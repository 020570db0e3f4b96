namespace RenvaRix.Core
{
    /// <summary>
    /// Developer mode: bypasses the legal and licence gates and shows the Dev Tools panel.
    /// A build-time switch: RenvaRix.Core.csproj reads DeveloperMode from dev.config in the
    /// repository root and defines RENVARIX_DEVMODE when it is true. Release builds ship
    /// with DeveloperMode=false.
    /// </summary>
    public static class DevMode
    {
#if RENVARIX_DEVMODE
        public static bool IsEnabled => true;
#else
        public static bool IsEnabled => false;
#endif

        /// <summary>Where the switch came from, for the DEV notice.</summary>
        public static string Source => "dev.config (DeveloperMode, read at build time)";
    }
}
