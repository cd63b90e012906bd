/*
 * Abstracts reading the running Windows version as a TargetedWindowsVersion.
 */
namespace Obsavio.SystemInfo
{
    public interface ISystemInfo
    {
        TargetedWindowsVersion GetWindowsVersion();
    }
}
