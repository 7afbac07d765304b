using Telmera.CheckIn.Core.Telmera;

namespace Telmera.CheckIn.Core.Settings;

/// <summary>
/// Which environment presets the app may offer. Production is always available; the other presets only in a
/// development build or with <see cref="AllEnvironmentsVariable"/> set to "1" in the machine's environment.
/// </summary>
public static class EnvironmentPolicy
{
    public const string AllEnvironmentsVariable = "TELMERA_CHECKIN_ALL_ENVIRONMENTS";

    /// <summary>
    /// Only the exact string "1" enables it; "true" or "01" do not. The variable is read on every
    /// call.
    /// </summary>
    public static bool AllEnvironmentsAllowed(bool developmentBuild)
        => developmentBuild || string.Equals(Environment.GetEnvironmentVariable(AllEnvironmentsVariable), "1", StringComparison.Ordinal);

    public static IReadOnlyList<TelmeraEnvironment> OfferedPresets(bool allEnvironments)
        => allEnvironments ? TelmeraEnvironment.Presets : [TelmeraEnvironment.Production];

    /// <summary>
    /// Presets are matched by Key only.
    /// </summary>
    public static bool IsOffered(TelmeraEnvironment preset, bool allEnvironments)
        => OfferedPresets(allEnvironments).Any(p => p.Key == preset.Key);

    /// <summary>
    /// Enforces the policy on a loaded settings file: whatever environment it names, production is used (and the
    /// device forgotten) when non-production presets aren't allowed. Returns true when it had to change
    /// anything — so the caller can persist the correction.
    /// </summary>
    public static bool EnforceProduction(AppSettings settings, bool allEnvironments)
    {
        if (allEnvironments)
            return false;

        var preset = TelmeraEnvironment.Preset(settings.EnvironmentKey);
        // An unknown key is left untouched; only known non-production presets are reset.
        if (preset is null || preset.Key == TelmeraEnvironment.Production.Key)
            return false;

        // The device account and business are dropped as well, so the desk must be onboarded again
        // against production. DeviceId and DeviceKey stay.
        settings.ApplyEnvironment(TelmeraEnvironment.Production);
        settings.ForgetDevice();
        return true;
    }
}
