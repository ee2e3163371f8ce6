using System.Reflection;

namespace SOLNOTEC.License
    {
    public static class SOLNOTECLicenseFiles
        {
        /// <summary>
        /// Shown where no version is known.
        /// </summary>
        public const string noVersion = "unknown";

        /// <summary>
        /// The assembly's version as text; string.Empty when it has none.
        /// </summary>
        public static string driverVersion(Assembly assembly)
            {
            return assembly.GetName().Version?.ToString() ?? string.Empty;
            }
        }
    }
