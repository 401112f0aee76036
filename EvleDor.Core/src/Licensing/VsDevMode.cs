/*
 * Reports whether development mode is on by checking that one environment variable holds exactly
 * "1". Any exception while reading it counts as off.
 */
using System;

namespace EvleDor.Core.Licensing
{
    public static class VsDevMode
    {
        public const string EnvVar = "EVLEDOR_DEV_MODE";

        public static bool IsActive
        {
            get
            {
                try
                {
                    return string.Equals(Environment.GetEnvironmentVariable(EnvVar), "1", StringComparison.Ordinal);
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
