using System.Collections;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace Graft.Core.Model;

/// <summary>
/// An immutable array compared by its items, so records holding one keep value equality.
/// The default value behaves as an empty array.
/// </summary>
[CollectionBuilder(typeof(EquatableArray), nameof(EquatableArray.Create))]
public readonly struct EquatableArray<T> : IReadOnlyList<T>, IEquatable<EquatableArray<T>>
    where T : IEquatable<T>
{
    private readonly ImmutableArray<T> _items;

    public EquatableArray(ImmutableArray<T> items)
    {
        // A default ImmutableArray is replaced by Empty so Count, indexing and enumeration never
        // meet a default array.
        _items = items.IsDefault ? ImmutableArray<T>.Empty : items;
    }

    /// <summary>
    /// default(EquatableArray&lt;T&gt;) bypasses the constructor, so the guard is repeated here and
    /// the default value acts as empty.
    /// </summary>
    private ImmutableArray<T> Items => _items.IsDefault ? ImmutableArray<T>.Empty : _items;

    public int Count => Items.Length;

    public bool IsEmpty => Items.IsEmpty;

    public T this[int index] => Items[index];

    public ReadOnlySpan<T> AsSpan() => Items.AsSpan();

    public ImmutableArray<T>.Enumerator GetEnumerator() => Items.GetEnumerator();

    IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)Items).GetEnumerator();

    /// <summary>
    /// Equality compares items one by one in order. The default value and an empty array are
    /// therefore equal.
    /// </summary>
    public bool Equals(EquatableArray<T> other) => AsSpan().SequenceEqual(other.AsSpan());

    public override bool Equals(object? obj) => obj is EquatableArray<T> other && Equals(other);

    /// <summary>
    /// The hash adds items in order, matching Equals. It costs one pass over the items on each
    /// call.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (T item in Items)
        {
            hash.Add(item);
        }
        return hash.ToHashCode();
    }

    public static bool operator ==(EquatableArray<T> left, EquatableArray<T> right) => left.Equals(right);

    public static bool operator !=(EquatableArray<T> left, EquatableArray<T> right) => !left.Equals(right);
}

/// <summary>Builds <see cref="EquatableArray{T}"/> values.</summary>
public static class EquatableArray
{
    /// <summary>
    /// The default value is the empty array. This overload serves an empty collection expression.
    /// </summary>
    public static EquatableArray<T> Create<T>() where T : IEquatable<T> => default;

    public static EquatableArray<T> Create<T>(params ReadOnlySpan<T> items) where T : IEquatable<T> =>
        new(ImmutableArray.Create(items));

    public static EquatableArray<T> ToEquatableArray<T>(this IEnumerable<T> items) where T : IEquatable<T> =>
        new(items.ToImmutableArray());
}
