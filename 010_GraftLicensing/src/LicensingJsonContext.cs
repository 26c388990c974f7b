using System.Text.Json;
using System.Text.Json.Serialization;

namespace Graft.Licensing
{
    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(LicenseClaims))]
    internal sealed partial class LicensingJsonContext : JsonSerializerContext
    {
    }
}
