namespace Graft.Application.Assets;

/// <summary>
/// The outcome of dumping one asset file to text.
/// </summary>
/// <param name="IsStructured">True when the file was recognised and parsed; false for the binary-note
/// or refusal fallback.</param>
/// <param name="Text">The full dump.</param>
public sealed record TextDumpResult(bool IsStructured, string Text);
