namespace Telmera.CheckIn.Core.Reader;

/// <summary>
/// What the attached reader identified itself as (<c>GetReaderInfo</c>).
/// </summary>
public sealed record ReaderInfo(
    uint ReaderType,
    uint SerialNumber,
    string Description,
    string FirmwareVersion,
    string HardwareVersion,
    string LibraryVersion,
    string LibraryPath)
{
    /// <summary>One-line human summary, e.g. "ScanLite 308 · S/N 12345678 · fw 1.9.046".</summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (ModelName is { } model)
                parts.Add(model);
            // The serial is always shown, even when it is 0. Without a model or firmware the
            // summary is just "S/N 12345678".
            parts.Add($"S/N {SerialNumber}");
            if (!string.IsNullOrWhiteSpace(FirmwareVersion))
                parts.Add($"fw {FirmwareVersion}");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// The model name taken from the SDK's free-text description, e.g. a line "ReaderType: ScanLite 308".
    /// </summary>
    public string? ModelName
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Description))
                return null;

            // Splitting on '\n' and trimming also strips the '\r' of CRLF lines; blank lines are
            // dropped.
            var lines = Description.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            var tagged = lines.FirstOrDefault(l => l.StartsWith("ReaderType:", StringComparison.OrdinalIgnoreCase));
            if (tagged is not null)
            {
                // The part after the last colon.
                var value = tagged[(tagged.LastIndexOf(':') + 1)..].Trim();
                return value.Length > 0 ? value : null;
            }

            // No "ReaderType:" tag — a single line is the name; otherwise the first line not starting with '='.
            return lines.Count == 1 ? lines[0] : lines.FirstOrDefault(l => !l.StartsWith('='));
        }
    }
}
