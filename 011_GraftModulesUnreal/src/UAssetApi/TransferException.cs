namespace Graft.Modules.Unreal.UAssetApi;

/// <summary>
/// Raised by the transfer experiments in this directory for any expected failure - an operand
/// that differs between the two assets, an object the transfer doesn't know how to move - as
/// distinct from an exception thrown by UAssetAPI itself.
/// </summary>
internal sealed class TransferException : Exception
{
    /// <summary>
    /// Carries only a message, so callers tell expected transfer failures from UAssetAPI exceptions
    /// by this type alone.
    /// </summary>
    public TransferException(string message)
        : base(message)
    {
    }
}
