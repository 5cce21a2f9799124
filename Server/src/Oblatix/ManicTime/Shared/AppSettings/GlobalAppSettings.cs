/*
 * Builds merged settings snapshots and per-scope updaters over one JSON file that maps scope keys
 * to settings trees. GetSnapshot merges the global tree and then each scope's tree in order, so
 * later scopes win and arrays are replaced whole; it then applies the fixed top layer. An updater
 * works on a deep copy of one scope's stored tree and writes it back only on CommitAsync,
 * replacing that scope's entry. Without explicit scopes, the current user context's scopes are
 * used; with none, only the global scope applies.
 */
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The settings tree of each scope (the global one and the scopes of users), kept in settings.json
/// in the data folder. A snapshot layers the global scope, then the given scopes, then Rd's layer,
/// whose keys marked "forbid" the stored ones can't override.
/// </summary>
public class GlobalAppSettings(DataFolder dataFolder, UserContextAccessor userContextAccessor)
{
    private const string GlobalScope = "global";
    private readonly JsonFile<Dictionary<string, JObject>> _file = new(dataFolder, "settings.json");
    /// <summary>
    /// Parsed once per instance and applied to every snapshot.
    /// </summary>
    private readonly JObject _topLayer = JObject.Parse(new Rd().G());

    public GlobalAppSettingsSnapshot GetSnapshot(SettingsScope[] scopes = null, bool forGlobalScope = false)
    {
        var root = new JObject();
        // Global always comes first; forGlobalScope ignores any given scopes.
        var keys = (forGlobalScope ? [] : scopes ?? CurrentScopes).Select(s => s.Key).Prepend(GlobalScope);
        _file.Read(stored =>
        {
            // Example: global sets a to 1 and User/5 sets a to 2, so the snapshot for User/5 has a
            // = 2.
            foreach (var key in keys)
                if (stored.TryGetValue(key, out var layer))
                    root.Merge(layer, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            return root;
        });
        ApplyTopLayer(root, _topLayer);
        return new GlobalAppSettingsSnapshot(root);
    }

    public GlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => GetSnapshot(forGlobalScope: true);

    public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) =>
        GetUpdaterAsync(CurrentScopes, null, cancellationToken);

    public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, string changeDescription, CancellationToken cancellationToken)
    {
        // Only the last scope is edited. Example: scopes [User/5] edit the User/5 entry, and no
        // scopes edit the global entry.
        var key = scopes.LastOrDefault()?.Key ?? GlobalScope;
        // Deep clone, so edits stay off the stored tree until commit.
        var root = _file.Read(stored => (JObject)(stored.GetValueOrDefault(key) ?? new JObject()).DeepClone());
        return Task.FromResult(new GlobalAppSettingsUpdater(root, updated => _file.Write(stored => stored[key] = updated)));
    }

    public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken) =>
        GetUpdaterAsync([], null, cancellationToken);

    private SettingsScope[] CurrentScopes => userContextAccessor.Current?.Scopes ?? [];

    private static void ApplyTopLayer(JObject target, JObject top)
    {
        // Nested objects are walked. A top-layer leaf fills a missing key, and it overrides a
        // stored value only when the sibling _{name}AllowOverride in the top layer is "forbid".
        foreach (var property in top.Properties())
        {
            if (property.Value is JObject child)
            {
                // A non-object value in the target is replaced by an empty object to descend into.
                if (target[property.Name] is not JObject targetChild)
                    target[property.Name] = targetChild = new JObject();
                ApplyTopLayer(targetChild, child);
            }
            else if (target[property.Name] == null || (string)top[$"_{property.Name}AllowOverride"] == "forbid")
                target[property.Name] = property.Value.DeepClone();
        }
    }
}

public class GlobalAppSettingsSnapshot(JObject root)
{
    public T Get<T>(string path)
    {
        var token = string.IsNullOrEmpty(path) ? null : root.SelectToken(path);
        // A missing path, an empty path or a JSON null gives default(T).
        return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
    }
}

/// <summary>Changes one scope's stored settings; nothing is written until CommitAsync.</summary>
public class GlobalAppSettingsUpdater(JObject root, Action<JObject> commit) : IDisposable
{
    public T Get<T>(string path) => new GlobalAppSettingsSnapshot(root).Get<T>(path);

    public void Set(string path, object value)
    {
        // Example: "a.b.c" creates objects a and b as needed, then sets c.
        var parts = path.Split('.');
        var parent = root;
        foreach (var part in parts[..^1])
        {
            if (parent[part] is not JObject child)
                parent[part] = child = new JObject();
            parent = child;
        }
        // Null is stored as a JSON null rather than removing the key.
        parent[parts[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
    }

    public string[] GetAllRootKeys() => root.Properties().Select(p => p.Name).ToArray();

    public void Delete(string key) => root.Remove(key);

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        commit(root);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }
}

public record SettingsScope(string Type, string Id)
{
    public string Key => Type + "/" + Id;
}

public static class SettingsScopesFactory
{
    public static SettingsScope[] Create(int userId) => [new SettingsScope("User", userId.ToString())];
}
