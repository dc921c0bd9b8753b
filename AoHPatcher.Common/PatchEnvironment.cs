/*
 * Supplies fixed install-path and remote-address constants, and works out the installation
 * directory from the running assembly's location. If that lookup throws, it falls back to a
 * hard-coded executable path.
 */
using System;
using System.IO;
using System.Reflection;

namespace AoHPatcher.Common
{
    public class PatchEnvironment
    {
        /// <summary>
        /// Despite the name, this holds a full executable path; GetInstallationDirectory strips the
        /// file name to get the folder.
        /// </summary>
        public const string DefaultInstallDir = @"C:\ArenaOfHeroes\ArenaOfHeroes.exe";

        public const string PatcherUpdateUrl = "http://patch.example/aoh/CurrentLiveVersion";
        public const string LauncherUpdateUrl = "http://patch.example/aoh/CurrentPatcher";

        public const string WebMainUrl = "http://web.example/in-game-content/patchermain/";
        public const string WebNewsUrl = "http://web.example/in-game-content/patchernews/";

        public const string PatcherTitleText = "";

        public static string GetInstallationDirectory()
        {
            string installDir = string.Empty;
            try
            {
                // CodeBase is a URI, so it passes through Uri.LocalPath to become a file-system
                // path before its directory is taken.
                installDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            }
            catch
            {
                // Reached only when the assembly lookup throws; if the default executable is also
                // absent, an empty result is returned.
                if (File.Exists(DefaultInstallDir))
                {
                    // The result keeps the trailing backslash left after removing the file name.
                    installDir = DefaultInstallDir.Replace("ArenaOfHeroes.exe", string.Empty);
                }
            }

            return installDir;
        }
    }
}
