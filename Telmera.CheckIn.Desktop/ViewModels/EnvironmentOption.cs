using Telmera.CheckIn.Core.Telmera;

namespace Telmera.CheckIn.Desktop.ViewModels;

/// <summary>
/// A named Telmera backend.
/// </summary>
public sealed record EnvironmentOption(string Key, string Name, TelmeraEnvironment? Preset)
{
    /// <summary>
    /// Returns Name so the dropdown lists each option by its display name.
    /// </summary>
    public override string ToString() => Name;
}
