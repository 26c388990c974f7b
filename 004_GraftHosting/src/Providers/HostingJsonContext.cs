using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Graft.Hosting.Providers;

/// <summary>
/// Source-generated JSON serializer context for the hosting layer's HTTP request bodies.
/// Using source generation rather than reflection lets the app be published with AOT/trimming.
/// <para>
/// Property names are written in snake_case through the <see cref="JsonKnownNamingPolicy.SnakeCaseLower"/>
/// policy declared on the context.
/// </para>
/// <para>
/// Named <c>HostingJsonContext</c> rather than <c>HostingJsonOptions</c> to keep the type name distinct from
/// the options object; it exposes the generated <see cref="JsonSerializerOptions"/> as
/// <see cref="JsonSerializerContext.Options"/> and a generated <c>Default</c> context instance.
/// </para>
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(HostingRequestBodies.GitHubPull))]
[JsonSerializable(typeof(HostingRequestBodies.GitLabMergeRequest))]
[JsonSerializable(typeof(HostingRequestBodies.BitbucketPull))]
[JsonSerializable(typeof(HostingRequestBodies.BitbucketPipelineRun))]
[JsonSerializable(typeof(HostingRequestBodies.GitHubComment))]
[JsonSerializable(typeof(HostingRequestBodies.BitbucketComment))]
internal sealed partial class HostingJsonContext : JsonSerializerContext
{
    /// <summary>Serializes <paramref name="value"/> into a UTF-8 <c>application/json</c> request body.</summary>
    public static StringContent Body<T>(T value, JsonTypeInfo<T> typeInfo) =>
        new(JsonSerializer.Serialize(value, typeInfo), Encoding.UTF8, "application/json");
}
