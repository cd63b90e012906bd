namespace Obsavio.SystemInfo
{
    /// <summary>
    /// The Windows versions the provider tells apart, ordered by release.
    /// </summary>
    public enum TargetedWindowsVersion
    {
        Windows7 = 70,
        Windows8 = 80,
        Windows10 = 100
    }
}
