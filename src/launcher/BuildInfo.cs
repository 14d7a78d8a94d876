/*
 * Compile-time constants for the game host, the website address and this launcher's build version.
 */
namespace Dorlaria.Launcher
{
    internal static class BuildInfo
    {
        public const string Host = "play.game-site.example";    // play subdomain of the website
        public const string Web = "https://game-site.example";
        public const string Version = "2026.10.31.1849";
    }
}
