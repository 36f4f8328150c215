using System.IO;
using System.Text.Json;

namespace Lupa.Services;

/// <summary>
/// JSON files in the user's folder: settings, the session and the chats.
/// </summary>
public static class Storage
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string Folder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lupa");

    /// <summary>
    /// A missing or unreadable file gives a new T.
    /// </summary>
    public static T Load<T>(string file) where T : new()
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Folder, file)), Json) ?? new T();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new T();
        }
    }

    public static void Save<T>(string file, T value)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, file), JsonSerializer.Serialize(value, Json));
    }

    public static void Delete(string file)
    {
        var path = Path.Combine(Folder, file);
        // File.Delete throws when the folder itself is missing.
        if (File.Exists(path))
            File.Delete(path);
    }
}
