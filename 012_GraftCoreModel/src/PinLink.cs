namespace Graft.Core.Model;

/// <summary>
/// Points at one pin on a knot (or pin-like) node, used for both ends of a node-level link: the pin being pointed
/// from, and the pin being pointed to.
/// </summary>
/// <param name="Node">The node that owns the pin.</param>
/// <param name="PinName">The pin's <c>PinName</c> string, e.g. <c>PN_InputPin</c> / <c>PN_OutputPin</c>.</param>
public sealed record PinLink(ObjectReference Node, string PinName);
