using System.Diagnostics;
using System.Text.Json;
using Graft.Core.Diff;
using Graft.Core.Model;
using Graft.Core.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Formats.Plugins;

/// <summary>
/// A format read by a plugin's program. The bytes are written to a temporary file that stands for
/// <c>{file}</c> in the manifest's arguments (<c>{path}</c> is the file's label); the program prints
/// the package as JSON on its standard output:
/// <c>{"exports":[{"name":"A","class":"B","properties":{"P":1,"Q":"text","S":{"X":true},"L":[1,2]}}]}</c>.
/// A non-zero exit, a time-out or output of another shape fails the parse.
/// </summary>
public sealed partial class ExternalParserFormat : IFileFormat
{
    private readonly string _program;
    private readonly ILogger<ExternalParserFormat> _logger;

    public ExternalParserFormat(PluginManifest manifest, string program, ParserOrigin origin, ILogger<ExternalParserFormat> logger)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        Manifest = manifest;
        _program = program;
        Origin = origin;
        _logger = logger;
    }

    public PluginManifest Manifest { get; }

    public ParserOrigin Origin { get; }

    public string Id => Manifest.Id;

    public string DisplayName => Manifest.Name;

    public IReadOnlyList<string> Extensions => Manifest.Extensions;

    public PropertyCategories Categories => Manifest.Categories;

    public async Task<FormatParseResult> ParseAsync(ReadOnlyMemory<byte> content, string path, CancellationToken cancellationToken)
    {
        // A GUID makes the name unique per call. The source extension is kept, so the program sees
        // the same file type as the path.
        string file = Path.Combine(Path.GetTempPath(), "graft-plugin-" + Guid.NewGuid().ToString("N") + Path.GetExtension(path));
        try
        {
            await File.WriteAllBytesAsync(file, content, cancellationToken).ConfigureAwait(false);
            var start = new ProcessStartInfo(_program)
            {
                WorkingDirectory = Manifest.Directory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (string argument in Manifest.Arguments)
            {
                // ArgumentList passes each manifest argument as one argument, with the
                // placeholders replaced inside it. A path with spaces therefore needs no quoting.
                start.ArgumentList.Add(argument
                    .Replace(PluginManifest.FilePlaceholder, file, StringComparison.Ordinal)
                    .Replace(PluginManifest.PathPlaceholder, path, StringComparison.Ordinal));
            }

            using var process = Process.Start(start)!;
            // Both streams are read before the wait, so a program that fills a pipe cannot block
            // forever.
            Task<string> output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            Task<string> errors = process.StandardError.ReadToEndAsync(cancellationToken);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked token fires on the caller's cancellation or after the manifest time-out,
            // whichever comes first.
            timeout.CancelAfter(Manifest.Timeout);
            try
            {
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The process tree is killed in both cases. A caller's cancellation is then
                // rethrown, and anything else is reported as a time-out.
                process.Kill(entireProcessTree: true);
                cancellationToken.ThrowIfCancellationRequested();
                LogFailed(Id, path, "timeout");
                return FormatParseResult.Failed(Texts.Format("Formats.ExternalParserFormat.1", Id, Manifest.Timeout.TotalSeconds));
            }

            if (process.ExitCode != 0)
            {
                string why = (await errors.ConfigureAwait(false)).Trim();
                LogFailed(Id, path, why);
                return FormatParseResult.Failed(Texts.Format("Formats.ExternalParserFormat.2", Id, process.ExitCode, why));
            }

            return ReadPackage(await output.ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
        {
            LogFailed(Id, path, ex.Message);
            return FormatParseResult.Failed(Texts.Format("Formats.ExternalParserFormat.3", Id, ex.Message));
        }
        finally
        {
            // The temp file is deleted whatever the outcome. An IOException here is ignored so it
            // does not replace the parse result.
            try { File.Delete(file); } catch (IOException) { }
        }
    }

    private FormatParseResult ReadPackage(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            var exports = document.RootElement.GetProperty("exports").EnumerateArray()
                .Select(e => new AssetExport
                {
                    ObjectName = e.GetProperty("name").GetString()!,
                    Class = ObjectReference.Import(e.GetProperty("class").GetString()!),
                    Properties = e.TryGetProperty("properties", out var properties) ? Fields(properties) : default,
                })
                .ToEquatableArray();
            return FormatParseResult.Parsed(new AssetPackage { Exports = exports });
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            return FormatParseResult.Failed(Texts.Format("Formats.ExternalParserFormat.4", Id, ex.Message));
        }
    }

    private static EquatableArray<AssetProperty> Fields(JsonElement element) =>
        element.EnumerateObject().Select(p => new AssetProperty(p.Name, Value(p.Value))).ToEquatableArray();

    private static PropertyValue Value(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => ScalarValue.String(element.GetString()!),
        JsonValueKind.True or JsonValueKind.False => ScalarValue.Bool(element.GetBoolean()),
        JsonValueKind.Number when element.TryGetInt64(out long whole) => ScalarValue.Int64(whole),
        JsonValueKind.Number => ScalarValue.Double(element.GetDouble()),
        JsonValueKind.Object => new StructValue(string.Empty, Fields(element)),
        JsonValueKind.Array => new ArrayValue(element.EnumerateArray().Select(Value).ToEquatableArray()),
        _ => throw new InvalidOperationException(element.ValueKind.ToString()),
    };

    [LoggerMessage(Level = LogLevel.Warning, Message = "Plugin {Id} could not parse {Path}: {Problem}")]
    private partial void LogFailed(string id, string path, string problem);
}
