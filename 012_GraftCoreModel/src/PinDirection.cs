namespace Graft.Core.Model;

/// <summary>Whether a pin takes input or gives output.</summary>
public enum PinDirection
{
    /// <summary>
    /// Zero is the default, so an unset direction reads as Input.
    /// </summary>
    Input = 0,
    Output = 1,
}
