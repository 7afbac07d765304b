using Telmera.CheckIn.Core.Settings;

namespace Telmera.CheckIn.Desktop;

/// <summary>How this copy of the desk was built and started.</summary>
public static class AppRuntime
{
#if DEBUG
    public const bool IsDevelopment = true;
#else
    public const bool IsDevelopment = false;
#endif

    /// <summary>Whether the non-production environment presets are offered.</summary>
    public static bool AllEnvironments => EnvironmentPolicy.AllEnvironmentsAllowed(IsDevelopment);
}
