using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace GarbeRa.UpdateChecker;

/// <summary>
/// Reads and writes the checker's JSON files through CheckerJsonContext's generated metadata (no
/// reflection). A missing file yields the factory's value; an unreadable or corrupt one is logged
/// and also yields the factory's value, and is left as it is for the user to inspect.
/// </summary>
internal sealed class JsonFileStore
{
    private readonly FileLogger _logger;

    public JsonFileStore(FileLogger logger)
    {
        _logger = logger;
    }

    public T LoadOrDefault<T>(string path, Func<T> factory, bool createWhenMissing)
    {
        if (!File.Exists(path))
        {
            T created = factory();
            if (createWhenMissing)
                Save(path, created);
            return created;
        }

        try
        {
            T? value = JsonSerializer.Deserialize(File.ReadAllText(path), TypeInfo<T>());
            if (value is not null)
                return value;
            _logger.Warn($"{path} holds no value; defaults are used.");
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.Warn($"Could not read {path}; defaults are used: {exception.GetType().Name}: {exception.Message}");
        }

        return factory();
    }

    /// <summary>
    /// Writes to a side file first and moves it into place, so a crash never leaves half a file;
    /// a failure is logged, not thrown, so a check still completes.
    /// </summary>
    public void Save<T>(string path, T value)
    {
        string temporaryPath = path + ".tmp";
        try
        {
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(value, TypeInfo<T>()));
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.Error($"Could not save {path}: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private static JsonTypeInfo<T> TypeInfo<T>() =>
        (JsonTypeInfo<T>)CheckerJsonContext.Default.GetTypeInfo(typeof(T))!;
}
