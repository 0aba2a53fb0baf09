/*
 * Unset fields take each enum's first member: Good, Other, NotInstalled.
 */
namespace JalteTo.Core.Plans;

public enum Fit
{
    Good,
    Slower,
    No,
}

public enum GpuVendor
{
    Other,
    Nvidia,
    Amd,
    Intel,
}

public enum OllamaState
{
    NotInstalled,
    InstalledNotRunning,
    Running,
}
