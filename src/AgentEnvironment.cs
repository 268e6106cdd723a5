using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IxriTro
{
    /// <summary>
    /// Where this installation's local state lives — once, in one place, because the single-instance
    /// name and the file paths have to agree.
    ///
    /// Test seams, all inert without their environment variable:
    /// `IXRETO_AGENT_DATA_DIR` moves the roaming and local directories; `IXRETO_AGENT_LINK_PORT`
    /// moves the loopback link API.
    /// </summary>
    public static class AgentEnvironment
    {
        /// <summary>
        /// Read on every access, not cached. Unset and empty both mean a real install. RoamingDir,
        /// LocalDir and SingleInstanceName all derive from this value, so processes sharing it
        /// share files and the mutex. The mutex suffix is the first 16 hex characters of a SHA-256
        /// of the exact string, so two spellings of one directory get different mutexes.
        /// </summary>
        private static string DataDirOverride => Environment.GetEnvironmentVariable("IXRETO_AGENT_DATA_DIR");

        /// <summary>True when this process was launched with an override directory — an isolated
        /// test instance.</summary>
        public static bool IsIsolatedTestInstance => !string.IsNullOrEmpty(DataDirOverride);

        /// <summary>Roaming: the key, and where it points. Small; follows the user between PCs.</summary>
        public static string RoamingDir => IsIsolatedTestInstance
            ? Path.Combine(DataDirOverride, "roaming")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxriTro");

        /// <summary>Local: the log and other large files that do not belong in a roaming profile.</summary>
        public static string LocalDir => IsIsolatedTestInstance
            ? Path.Combine(DataDirOverride, "local")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxriTro");

        /// <summary>The loopback link API's port. A test seam: two installations on one machine
        /// cannot both bind 17890, so an isolated instance can take another.</summary>
        public static int LinkPort =>
            int.TryParse(Environment.GetEnvironmentVariable("IXRETO_AGENT_LINK_PORT"), out var p) && p > 0
                ? p
                : 17890;

        /// <summary>The per-installation mutex name. Derived from the data directory, so a real
        /// installation keeps the well-known one and an isolated test instance gets its own.</summary>
        public static string SingleInstanceName => IsIsolatedTestInstance
            ? "Local\\IxretoConnectAgent-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(DataDirOverride)))[..16]
            : "Local\\IxretoConnectAgent";
    }
}
