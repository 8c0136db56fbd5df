/*
 * Accepts a host plugin version only when it is non-null with major version 1.
 */
using System;

namespace LocalValheimFixes
{
    internal static class EnhancedVrmCompatibility
    {
        internal static bool AllowsVersion(Version version)
        {
            return version != null && version.Major == 1;
        }
    }
}
