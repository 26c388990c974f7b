/*
 * Compares the pins of one export before and after a change and returns a list of pin changes,
 * each tied to a model path under the export's pins. Diff pairs old pins with new pins that share
 * name and direction, in order of appearance. DiffPin then compares each pair field by field. Old
 * pins with no partner are reported as removed and leftover new pins as added. AddLinks adds link
 * entries for output pins only. TypeOf, DefaultOf and Describe turn a pin into the readable
 * strings that are compared and stored in the changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Graft.Core.Model;
using Graft.Core.Text;

namespace Graft.Core.Diff;

static class PinDiffer
{
    /// <summary>
    /// Diffs two pin collections. Pins are matched by <c>(name, direction)</c> in order of
    /// appearance; leftovers are reported as removed and added.
    /// </summary>
    public static List<PinChange> Diff(ModelPath exportPath, EquatableArray<GraphPin> oldPins, EquatableArray<GraphPin> newPins)
    {
        var changes = new List<PinChange>();

        // An unchanged collection can be skipped without walking it again - and a shared
        // collection has certainly not changed.
        if (oldPins == newPins)
        {
            return changes;
        }

        var pinsPath = exportPath.Pins;

        // One FIFO queue per name and direction, so duplicates pair in order: if old has outputs
        // A, B named "Exec" and new has C, D, then A pairs with C and B with D.
        var unmatched = new Dictionary<(string Name, PinDirection Direction), Queue<GraphPin>>();
        foreach (var pin in newPins)
        {
            var key = (pin.Name, pin.Direction);
            if (!unmatched.TryGetValue(key, out var queue))
            {
                unmatched[key] = queue = new Queue<GraphPin>();
            }

            queue.Enqueue(pin);
        }

        foreach (var oldPin in oldPins)
        {
            // The path uses the name only, so an input and an output with the same name share a
            // path.
            var pinPath = pinsPath.Member(oldPin.Name);

            if (unmatched.TryGetValue((oldPin.Name, oldPin.Direction), out var queue) && queue.Count > 0)
            {
                DiffPin(pinPath, oldPin, queue.Dequeue(), changes);
            }
            else
            {
                changes.Add(new(pinPath, oldPin.Name, PinChangeKind.Pin, ChangeKind.Removed, Old: Describe(oldPin)));
                AddLinks(pinPath, oldPin, oldPin.LinkedTo, ChangeKind.Removed, changes);
            }
        }

        // Whatever is still queued found no old partner.
        foreach (var pin in unmatched.Values.SelectMany(q => q))
        {
            var pinPath = pinsPath.Member(pin.Name);
            changes.Add(new(pinPath, pin.Name, PinChangeKind.Pin, ChangeKind.Added, New: Describe(pin)));
            AddLinks(pinPath, pin, pin.LinkedTo, ChangeKind.Added, changes);
        }

        return changes;
    }

    /// <summary>
    /// Type and default are compared as rendered strings, so a change counts only if it alters the
    /// text.
    /// </summary>
    static void DiffPin(ModelPath path, GraphPin oldPin, GraphPin newPin, List<PinChange> changes)
    {
        if (TypeOf(oldPin) != TypeOf(newPin))
        {
            changes.Add(new(path.Member("Type"), oldPin.Name, PinChangeKind.Type, ChangeKind.Changed, TypeOf(oldPin), TypeOf(newPin)));
        }

        if (DefaultOf(oldPin) != DefaultOf(newPin))
        {
            changes.Add(new(path.Member("DefaultValue"), oldPin.Name, PinChangeKind.DefaultValue, ChangeKind.Changed, DefaultOf(oldPin), DefaultOf(newPin)));
        }

        // Links are compared as a multiset and reported as added/removed rather than changed.
        var added = newPin.LinkedTo.ToList();
        var removed = new List<PinLink>();
        // Each old link removes one equal entry from the copy of the new links. For old [X, X, Y]
        // and new [X, Z], the first X is consumed, the second X and Y go to removed, and added
        // ends as [Z].
        foreach (var link in oldPin.LinkedTo)
        {
            if (!added.Remove(link))
            {
                removed.Add(link);
            }
        }

        // Matched pins share a direction, so both calls either record links or skip them.
        AddLinks(path, oldPin, removed, ChangeKind.Removed, changes);
        AddLinks(path, newPin, added, ChangeKind.Added, changes);

        if (oldPin.Flags != newPin.Flags)
        {
            changes.Add(new(path.Member("Flags"), oldPin.Name, PinChangeKind.Flags, ChangeKind.Changed, Hex(oldPin.Flags), Hex(newPin.Flags), ChangeCategory.Layout));
        }

        if (oldPin.PinId != newPin.PinId)
        {
            changes.Add(new(path.Member("PinId"), oldPin.Name, PinChangeKind.Identity, ChangeKind.Changed, oldPin.PinId, newPin.PinId, ChangeCategory.EditorState));
        }
    }

    static void AddLinks(ModelPath path, GraphPin pin, IEnumerable<PinLink> links, ChangeKind change, List<PinChange> changes)
    {
        // Links are recorded on the output side only.
        if (pin.Direction != PinDirection.Output)
        {
            return;
        }

        foreach (var link in links)
        {
            // The full node path and the pin name together identify the link.
            var text = LinkText(link);
            // A removed link carries its text as the old value and an added link as the new value.
            changes.Add(new(
                path.Member("LinkedTo").Key(ScalarValue.String($"{string.Join("/", link.Node.Names)}.{link.PinName}")),
                pin.Name,
                PinChangeKind.Link,
                change,
                change == ChangeKind.Removed ? text : null,
                change == ChangeKind.Added ? text : null));
        }
    }

    /// <summary>
    /// Renders a link as <c>NodeName.PinName</c>, using the last segment of the node path.
    /// </summary>
    public static string LinkText(PinLink link) => $"{(link.Node.Names.Count is > 0 ? link.Node.Names[^1] : "None")}.{link.PinName}";

    static string TypeOf(GraphPin pin)
    {
        // For example, category "object", subcategory "None", subcategory object ending in
        // "Actor", an array container and const give "array of object Actor, const".
        var type = pin.Category;
        if (pin.SubCategory is { Length: > 0 } && pin.SubCategory != "None")
        {
            type += $"/{pin.SubCategory}";
        }

        if (pin.SubCategoryObject.Kind != ObjectReferenceKind.Null)
        {
            type += $" {Last(pin.SubCategoryObject)}";
        }

        // Only a map adds a second type, built by ValueTypeOf.
        type = pin.ContainerType switch
        {
            ContainerType.Array => $"array of {type}",
            ContainerType.Set => $"set of {type}",
            ContainerType.Map => $"map of {type} to {ValueTypeOf(pin)}",
            _ => type
        };

        if (pin.MemberName is { Length: > 0 } && pin.MemberName != "None")
        {
            // Appends "(Parent.Member)", or "(Member)" when the parent reference is null.
            type += $" ({(pin.MemberParent.Kind == ObjectReferenceKind.Null ? string.Empty : $"{Last(pin.MemberParent)}.")}{pin.MemberName})";
        }

        var flags = new List<string>(4);
        if (pin.IsConst)
        {
            flags.Add("const");
        }
        if (pin.IsReference)
        {
            flags.Add("by ref");
        }
        if (pin.IsWeakPointer)
        {
            flags.Add("weak");
        }
        if (pin.IsUObjectWrapper)
        {
            flags.Add("wrapper");
        }

        return flags.Count is 0 ? type : $"{type}, {string.Join(", ", flags)}";
    }

    static string ValueTypeOf(GraphPin pin)
    {
        // A missing value category shows as "?".
        var type = pin.ValueCategory ?? "?";
        if (pin.ValueSubCategory is { Length: > 0 } && pin.ValueSubCategory != "None")
        {
            type += $"/{pin.ValueSubCategory}";
        }

        return pin.ValueSubCategoryObject.Kind == ObjectReferenceKind.Null ? type : $"{type} {Last(pin.ValueSubCategoryObject)}";
    }

    /// <summary>
    /// Indexes the last name, so it needs at least one name; the callers here only call it after
    /// checking that the reference is not null.
    /// </summary>
    static string Last(ObjectReference reference) => reference.Names[^1];

    /// <summary>
    /// The default value as the user wrote it - the asset path for an object default.
    /// </summary>
    static string DefaultOf(GraphPin pin)
    {
        // An object default takes precedence over text and value defaults.
        if (pin.DefaultObject.Kind != ObjectReferenceKind.Null)
        {
            return string.Join("/", pin.DefaultObject.Names);
        }

        // Quoting the text default sets it apart from a plain value, so "5" as text and 5 as value
        // compare as different.
        return pin.DefaultText.Length > 0 ? $"\"{pin.DefaultText}\"" : pin.DefaultValue;
    }

    /// <summary>
    /// The localized prefix depends on the pin's direction and is followed by the pin's type.
    /// </summary>
    static string Describe(GraphPin pin)
        => (pin.Direction == PinDirection.Input ? Texts.Get("Diff.PinDiffer.1") : Texts.Get("Diff.PinDiffer.2")) + TypeOf(pin);

    /// <summary>
    /// Uppercase with no padding, for example 255 gives "0xFF".
    /// </summary>
    static string Hex(uint value) => "0x" + value.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
}
