using System;

namespace Obsavio.SystemInfo
{
    /// <summary>
    /// Reads the version from Environment.OSVersion, which reports Windows 8.1 as 6.2 unless the
    /// host's manifest asks for more; 6.2 and 6.3 are both taken as Windows 8.
    /// </summary>
    public class LegacySystemInfo : ISystemInfo
    {
        public TargetedWindowsVersion GetWindowsVersion()
        {
            var version = Environment.OSVersion.Version;
            if (version.Major > 6)
                return TargetedWindowsVersion.Windows10;
            if (version.Major == 6 && version.Minor >= 2)
                return TargetedWindowsVersion.Windows8;
            return TargetedWindowsVersion.Windows7;
        }
    }
}
