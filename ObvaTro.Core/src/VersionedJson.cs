using System.Text.Json;

namespace ObvaTro.Core;

/// <summary>How a versioned file was found.</summary>
public enum LoadStatus
{
    /// <summary>There is no file yet.</summary>
    Missing,
    Ok,
    /// <summary>The file could not be read; the copy one save back is used when it can be.</summary>
    Damaged,
    /// <summary>A newer build wrote it. It is left untouched and not used.</summary>
    Incompatible,
}

public sealed record LoadResult<T>(T? Value, LoadStatus Status, string Message);

/// <summary>
/// A JSON file that says what it holds and in which schema: { "kind", "schema", "data" }. A file of
/// a newer schema is never guessed at, so an older build cannot destroy it by saving over it.
/// </summary>
public static class VersionedJson
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static LoadResult<T> Load<T>(string path, string kind, int schema, Func<JsonElement, int, T> read)
    {
        if (!File.Exists(path)) return new(default, LoadStatus.Missing, "");
        var (value, status, message) = Read(path, kind, schema, read);
        if (status != LoadStatus.Damaged) return new(value, status, message);
        // A damaged file falls back to the copy one save back, when that one reads.
        if (File.Exists(path + ".bak"))
        {
            var bak = Read(path + ".bak", kind, schema, read);
            if (bak.Status == LoadStatus.Ok)
                return new(bak.Value, LoadStatus.Damaged, message + " Using the copy one save back.");
        }
        return new(default, LoadStatus.Damaged, message);
    }

    private static (T? Value, LoadStatus Status, string Message) Read<T>(string path, string kind, int schema, Func<JsonElement, int, T> read)
    {
        var name = Path.GetFileName(path);
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("kind", out var k) || k.GetString() != kind
                || !root.TryGetProperty("schema", out var s) || !s.TryGetInt32(out var version)
                || !root.TryGetProperty("data", out var data))
                return (default, LoadStatus.Damaged, $"{name} is not a {kind} file.");
            if (version > schema)
                return (default, LoadStatus.Incompatible,
                    $"{name} was written by a newer version of ObvaTro (schema {version}; this build reads up to {schema}). " +
                    "It was left untouched: start the newer version, or move the file away.");
            return (read(data, version), LoadStatus.Ok, "");
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException or FormatException)
        {
            return (default, LoadStatus.Damaged, $"{name} could not be read ({e.Message}).");
        }
    }

    public static void Save<T>(string path, string kind, int schema, T value)
        => AtomicFile.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(new { kind, schema, data = value }, Options));

    public static T? Deserialize<T>(JsonElement element) => element.Deserialize<T>();
}
