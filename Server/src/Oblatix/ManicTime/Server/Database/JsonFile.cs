using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Database;

/// <summary>
/// The one helper every store of the data folder uses: a JSON file read once, held in memory and
/// written whole after each change.
/// </summary>
public class JsonFile<T> where T : new()
{
    private readonly string _path;
    private readonly T _value;
    private readonly object _lock = new();

    public JsonFile(DataFolder dataFolder, string fileName)
    {
        _path = Path.Combine(dataFolder.Path, fileName);
        _value = File.Exists(_path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(_path)) ?? new T() : new T();
    }

    public TResult Read<TResult>(Func<T, TResult> read)
    {
        lock (_lock)
            return read(_value);
    }

    public TResult Write<TResult>(Func<T, TResult> write)
    {
        lock (_lock)
        {
            var result = write(_value);
            File.WriteAllText(_path, JsonConvert.SerializeObject(_value, Formatting.Indented));
            return result;
        }
    }

    public void Write(Action<T> write) => Write(v => { write(v); return 0; });
}

/// <summary>The folder that holds the server's data files (the DataFolder setting).</summary>
public record DataFolder(string Path);
