using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Json;

public static class JsonOptions
{
    /// <summary>System.Text.Json with web defaults: camelCase names, case-insensitive reading.</summary>
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web);
}

public static class JsonExtensions
{
    /// <summary>Serializes with Newtonsoft.Json, the server's JSON library.</summary>
    public static string ToJson(this object value) => Newtonsoft.Json.JsonConvert.SerializeObject(value);

    /// <summary>Serializes with System.Text.Json and the given options.</summary>
    public static string ToDotNetJson<T>(this T value, JsonSerializerOptions options) => JsonSerializer.Serialize(value, options);
}
