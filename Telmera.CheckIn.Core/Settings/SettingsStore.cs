using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telmera.CheckIn.Core.Settings;

/// <summary>JSON settings file under the user's local application data.</summary>
public sealed class SettingsStore
{
    /// <summary>
    /// Null properties are omitted, so cleared secrets vanish from the file. Enums are written as
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly object _lock = new();

    /// <summary>
    /// The default settings file location for this install flavour. A development build uses a separate
    /// "CheckInDesk-dev" folder, so it never shares a device token/identity with the installed app.
    /// </summary>
    public static string DefaultDirectory(bool development = false)
    {
        var common = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        if (string.IsNullOrEmpty(common))
            common = AppContext.BaseDirectory;
        return Path.Combine(common, "Telmera", development ? "CheckInDesk-dev" : "CheckInDesk");
    }

    public static string DefaultFilePath(bool development = false) => Path.Combine(DefaultDirectory(development), "settings.json");

    public SettingsStore(string? filePath = null, bool development = false) => FilePath = filePath ?? DefaultFilePath(development);

    public string FilePath { get; }

    public AppSettings Load()
    {
        lock (_lock)
        {
            AppSettings? settings = null;
            if (File.Exists(FilePath))
            {
                try
                {
                    // Only JsonException is caught, so read errors propagate. A file containing
                    // just "null" deserializes to null and also falls back to defaults.
                    settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json);
                }
                catch (JsonException)
                {
                    // Corrupt file — fall through to defaults.
                }
            }

            settings ??= new AppSettings();

            var changed = false;
            // The id is generated once and persisted, then kept across loads and ForgetDevice.
            if (string.IsNullOrWhiteSpace(settings.DeviceId))
            {
                settings.DeviceId = DeviceIdentity.NewId();
                changed = true;
            }

            // A default name alone does not trigger a save, so it is recomputed on each load until
            // something else saves.
            if (string.IsNullOrWhiteSpace(settings.DeviceName))
                settings.DeviceName = DeviceIdentity.DefaultDeviceName();

            // Missing or malformed device token: mint a new one.
            if (!DeviceIdentity.LooksLikeKey(settings.DeviceKey))
            {
                // The check runs on the decrypted token. A token that cannot be decrypted, for
                // example one saved by another Windows user, is replaced with a new key.
                settings.DeviceKey = DeviceIdentity.NewKey();
                changed = true;
            }

            if (changed)
                Save(settings);

            return settings;
        }
    }

    public void Save(AppSettings settings)
    {
        lock (_lock)
        {
            var directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // Atomic replace so a crash mid-write can't leave a half-written file.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
            // overwrite: true replaces an existing file; without it the move would throw after the
            // first save.
            File.Move(temp, FilePath, overwrite: true);
            RestrictToCurrentUser(FilePath);
        }
    }

    /// <summary>
    /// The file holds a device token and a service-account password, so keep it to the owning account. On Windows
    /// there is no POSIX mode to set.
    /// </summary>
    private static void RestrictToCurrentUser(string path)
    {
        if (OperatingSystem.IsWindows())
            return;

        try
        {
            // Owner read and write only (0600), reapplied after every save.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
            // Best effort — never fail a save over permissions.
        }
    }
}
