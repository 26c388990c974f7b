using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using Graft.Core.Diff;
using Graft.Core.Model;
using Graft.Gui.Mvvm;
using Microsoft.Extensions.DependencyInjection;

namespace Graft.Gui.ViewModels;

/// <summary>
/// A pin on a graph node.
/// </summary>
public sealed record NodeGraphPin(string Name, string Label);

/// <summary>
/// A node in the graph, positioned on the canvas.
/// </summary>
public sealed record NodeGraphNode(
    string Key,
    string Title,
    NodeGraphKind Kind,
    ChangeKind? Change,
    double X,
    double Y,
    IReadOnlyList<NodeGraphPin> Inputs,
    IReadOnlyList<NodeGraphPin> Outputs)
{
    /// <summary>
    /// Layout constants in canvas units. Height depends on them, so changing one moves every node's
    /// pins and link endpoints.
    /// </summary>
    public const double Width = 150;
    public const double HeaderHeight = 22;
    public const double PinHeight = 18;
    public const double BottomPadding = 6;

    /// <summary>Full rendered height, grown by pin count.</summary>
    public double Height => HeaderHeight + Math.Max(Inputs.Count, Outputs.Count) * PinHeight + BottomPadding;

    /// <summary>True for unchanged context nodes; changed nodes carry a delta color.</summary>
    public bool IsContext => Change is null;

    /// <summary>Structural equality; pin lists compare by content.</summary>
    public bool Equals(NodeGraphNode? other) =>
        other is not null
        && Key == other.Key
        && Title == other.Title
        && Kind == other.Kind
        && Change == other.Change
        && X.Equals(other.X)
        && Y.Equals(other.Y)
        && Inputs.SequenceEqual(other.Inputs)
        && Outputs.SequenceEqual(other.Outputs);

    /// <summary>
    /// Hashes only Key, X and Y, a subset of what Equals compares, so equal nodes always hash
    /// alike. Nodes sharing a key and position but differing in pins collide and fall back to
    /// Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Key, X, Y);
}

/// <summary>
/// A link between two nodes.
/// </summary>
public sealed record NodeGraphLink(string FromNode, string FromPin, string ToNode, string ToPin, ChangeKind? Change);
