/*
 * Performs a three-way merge of parsed asset packages and returns a clean, conflicted or
 * unmergeable result built on our side's normalized package. Merge normalizes all three packages,
 * hands their exports to a per-call Run, then unions the imports and sorts the recorded changes
 * and conflicts by path. Run matches exports across sides by key and works down through class,
 * super, template and flags, then properties, nested structs, maps, sets and graph pins. Where one
 * side changed something it takes that side; where both did, it raises a conflict. Every conflict
 * goes through Conflict, which applies a stored resolution for its path or falls back to ours, so
 * a merge can be rerun with user choices. Run collects Changes, Conflicts and AutoResolved as it
 * goes, so each Merge call builds a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Graft.Core.Diff;
using Graft.Core.Diff.Normalization;
using Graft.Core.Model;
using Graft.Core.Text;

namespace Graft.Core.Merge;

public sealed class ThreeWayMerger
{
    /// <summary>
    /// Name of the property whose value at array index 0 lets Key match an export independently of
    /// its own path.
    /// </summary>
    public const string NodeGuidProperty = "NodeGuid";
    /// <summary>
    /// Bit of ObjectFlags that MergeObject keeps out of the field merge and copies from ours.
    /// </summary>
    private const uint TransactionalFlag = 0x8;
    /// <summary>
    /// For each top-level property name, supplies the change category recorded on its conflicts and
    /// whether its array values merge as sets.
    /// </summary>
    private readonly PropertyCategories _categories;
    /// <summary>
    /// One normalizer serves every Merge call on this instance; all three packages pass through it,
    /// so comparisons are made between normalized forms.
    /// </summary>
    private readonly ModelNormalizer _normalizer = new();

    public ThreeWayMerger() : this( PropertyCategories.None )
    {
    }

    public ThreeWayMerger( PropertyCategories categories )
    {
        ArgumentNullException.ThrowIfNull( categories );
        _categories = categories;
    }

    /// <summary>
    /// resolutions maps a conflict's path string to the side chosen for it, and paths missing from
    /// it fall back to ours. Kind is Clean only when no conflict was listed, so editor-state
    /// conflicts settled automatically do not make the result Conflicted.
    /// </summary>
    public AssetMerge Merge( AssetPackage @base, AssetPackage ours, AssetPackage theirs, IReadOnlyDictionary<string, MergeSide>? resolutions = null )
    {
        ArgumentNullException.ThrowIfNull( @base );
        ArgumentNullException.ThrowIfNull( ours );
        ArgumentNullException.ThrowIfNull( theirs );

        // Any unparsed input makes the whole merge unmergeable before anything is compared. The
        // reason names the first such package, checked in base, ours, theirs order, together with
        // its failure reason.
        foreach ( ( AssetPackage package, string label ) in new (AssetPackage Package, string Label)[]
                 {
                     ( @base, Texts.Get( "Merge.ThreeWayMerger.1" ) ), ( ours, Texts.Get( "Merge.ThreeWayMerger.2" ) ),
                     ( theirs, Texts.Get( "Merge.ThreeWayMerger.3" ) )
                 } )
            if ( package.Status == ParseStatus.Unparsed )
                return new()
                {
                    Kind = AssetMergeKind.Unmergeable,
                    UnmergeableReason = Texts.Format( "Merge.ThreeWayMerger.4", label, package.FailureReason )
                };

        // A null resolution map is replaced by an empty one, so Conflict can look up paths without
        // a null check.
        Run run = new( _categories, resolutions ?? new Dictionary<string, MergeSide>() );
        // Ours is normalized once and kept, because its data other than exports and imports
        // becomes the result package.
        AssetPackage normalizedOurs = _normalizer.Normalize( ours );
        EquatableArray<AssetExport> mergedExports = run.MergeExports( _normalizer.Normalize( @base ).Exports,
            normalizedOurs.Exports, _normalizer.Normalize( theirs ).Exports );
        // The result takes ours' normalized imports, then each import from theirs, as passed in,
        // that ours lacks, in theirs' order. The base is not consulted, so an import removed on
        // one side stays if the other side still has it.
        var imports = ( normalizedOurs.Imports
                .Concat( theirs.Imports.Where( ( AssetImport i ) => !normalizedOurs.Imports.Contains( i ) ) ) )
            .ToEquatableArray();
        // OrderBy is stable, so conflicts that share a path keep the order in which the run raised
        // them; ordinal comparison keeps that order independent of culture.
        List<MergeConflict> conflicts = run.Conflicts
            .OrderBy( ( MergeConflict c ) => c.Path.Value, StringComparer.Ordinal ).ToList();
        return new()
        {
            Kind = conflicts.Count == 0 ? AssetMergeKind.Clean : AssetMergeKind.Conflicted,
            Package = normalizedOurs with
            {
                Exports = mergedExports,
                Imports = imports
            },
            Changes = run.Changes.OrderBy( ( MergeChange c ) => c.Path.Value, StringComparer.Ordinal ).ToList(),
            Conflicts = conflicts,
            AutoResolvedCount = run.AutoResolved
        };
    }

    /// <summary>
    /// Holds the state of one merge: every step appends to Changes and Conflicts and may raise
    /// AutoResolved, and Merge creates one per call.
    /// </summary>
    private sealed class Run
    {
        private PropertyCategories _categories;
        private IReadOnlyDictionary<string, MergeSide> _resolutions;

        public Run( PropertyCategories categories, IReadOnlyDictionary<string, MergeSide> resolutions )
        {
            _categories = categories;
            _resolutions = resolutions;
            Changes = new();
            Conflicts = new();
        }

        public List<MergeChange> Changes { get; }
        public List<MergeConflict> Conflicts { get; }
        /// <summary>
        /// Counts editor-state conflicts that Conflict settled as ours without listing them.
        /// </summary>
        public int AutoResolved { get; private set; }

        /// <summary>
        /// Keys are visited in order of first appearance across base, ours and theirs. The output
        /// therefore lists ours' exports in ours' order, then exports that only theirs has. Keys
        /// found only in base were deleted by both sides and drop out.
        /// </summary>
        public EquatableArray<AssetExport> MergeExports( EquatableArray<AssetExport> baseExports,
            EquatableArray<AssetExport> ourExports, EquatableArray<AssetExport> theirExports )
        {
            Dictionary<ExportKey, AssetExport> baseDict = ByKey( baseExports );
            Dictionary<ExportKey, AssetExport> ourDict = ByKey( ourExports );
            Dictionary<ExportKey, AssetExport> theirDict = ByKey( theirExports );
            var list =
                new List<(AssetExport Export, MergeSide Source)>();
            foreach ( ExportKey key in baseExports.Select(Key).Concat( ourExports.Select(Key) ).Concat( theirExports.Select(Key) )
                         .Distinct() )
            {
                AssetExport b = baseDict.GetValueOrDefault( key );
                AssetExport o = ourDict.GetValueOrDefault( key );
                AssetExport t = theirDict.GetValueOrDefault( key );
                // The path used for reporting comes from the first side that has the export,
                // preferring ours, then theirs, then base.
                ModelPath path = ModelPath.ForExport( o ?? t ?? b );
                // A null result means the export is deleted from the merge.
                AssetExport? merged = MergeExport( path, b, o, t );
                // Source is Theirs only for an export that neither ours nor base has, meaning
                // theirs added it alone; ResolveNameClashes uses it to tell the sides apart.
                if ( merged != null )
                    list.Add( (merged,
                        o == null && b == null ? MergeSide.Theirs : MergeSide.Ours) );
            }

            return ResolveNameClashes( list );
        }

        /// <summary>
        /// Two different keys can give the same export path, for example when ours and theirs each
        /// add a node with a different NodeGuid under the same path. Only one export per path
        /// survives. Groups keep the order of their first member.
        /// </summary>
        private EquatableArray<AssetExport> ResolveNameClashes(
            List<(AssetExport Export, MergeSide Source)> merged )
        {
            var list = new List<AssetExport>();
            foreach ( IGrouping<string, (AssetExport Export, MergeSide Source)>
                     group in merged.GroupBy( ( m ) => ModelPath.ForExport( m.Export ).Value, StringComparer.Ordinal ) )
            {
                List<(AssetExport Export, MergeSide Source)> items = group.ToList();
                if ( items.Count == 1 )
                    list.Add( items[0].Export );
                else
                {
                    (AssetExport Export, MergeSide Source) oursItem =
                        items.FirstOrDefault( ( i ) => i.Source == MergeSide.Ours );
                    (AssetExport Export, MergeSide Source) theirsItem =
                        items.LastOrDefault( ( i ) => i.Source == MergeSide.Theirs );
                    AssetExport oursExport = oursItem.Export ?? items[0].Export;
                    AssetExport theirsExport = theirsItem.Export ?? items[items.Count - 1].Export;
                    // There is no base object to return here, so any resolution other than Theirs
                    // keeps ours' export, and the group's other entries are dropped.
                    MergeSide side = Conflict( new MergeConflict()
                    {
                        Path = ModelPath.ForExport( oursExport ), Kind = ConflictKind.NameClash, OursObject = oursExport,
                        TheirsObject = theirsExport
                    } );
                    list.Add( side == MergeSide.Theirs ? theirsExport : oursExport );
                }
            }

            return list.ToEquatableArray();
        }

        /// <summary>
        /// Decides what happens to one export given its three versions, where null means the export
        /// is absent on that side. == on the record compares member by member, so an export counts
        /// as unchanged only when every member matches.
        /// </summary>
        private AssetExport? MergeExport( ModelPath path, AssetExport? b, AssetExport? o, AssetExport? t )
        {
            // Both sides agree, which includes both having deleted the export. Keep that result,
            // and record a change only when it differs from base.
            if ( o == t )
            {
                if ( o != b )
                    Changes.Add( new( path, MergeSide.Ours, true ) );
                return o!;
            }

            // Exactly one side still has the export.
            if ( o == null || t == null )
            {
                AssetExport remaining = o ?? t!;
                MergeSide side = o == null ? MergeSide.Theirs : MergeSide.Ours;
                // The export is not in base, so this is a one-sided addition and is kept.
                if ( b == null )
                {
                    Changes.Add( new( path, side ) );
                    return remaining;
                }

                // The surviving copy is unchanged from base, so the other side's deletion wins and
                // is credited to the deleting side.
                if ( remaining == b )
                {
                    Changes.Add( new( path, side == MergeSide.Ours ? MergeSide.Theirs : MergeSide.Ours ) );
                    return null;
                }

                // One side changed the export and the other deleted it. The resolution picks the
                // base, the changed export, or the deletion (null).
                return Pick( Conflict( new MergeConflict()
                {
                    Path = path,
                    Kind = ConflictKind.ChangedAndRemoved,
                    BaseObject = b,
                    OursObject = o,
                    TheirsObject = t
                } ), b, o, t );
            }

            // Both sides added an export under the same key, but with a different class or outer.
            // The whole object is chosen rather than merged field by field, and a Base resolution
            // yields null, which drops the export.
            if ( b == null && ( o.Class != t.Class || o.Outer != t.Outer ) )
                return Pick( Conflict( new MergeConflict()
                {
                    Path = path, Kind = ConflictKind.AddedDifferently, OursObject = o, TheirsObject = t
                } ), b, o, t );
            // Otherwise merge member by member; with no base, every field that differs between the
            // sides becomes an AddedDifferently conflict.
            return MergeObject( path, b, o, t );
        }

        /// <summary>
        /// Builds the result from ours, replacing the merged header fields, properties, pins and
        /// unanalyzed payload; every other member stays as in ours.
        /// </summary>
        private AssetExport MergeObject( ModelPath path, AssetExport? b, AssetExport o, AssetExport t )
        {
            bool hasBase = b != null;
            ObjectReference classRef = MergeField( path.Member( "$Class" ), hasBase, b?.Class, o.Class, t.Class,
                ( ObjectReference r ) => new ObjectValue( r ) );
            ObjectReference superRef = MergeField( path.Member( "$Super" ), hasBase, b?.Super, o.Super, t.Super,
                ( ObjectReference r ) => new ObjectValue( r ) );
            ObjectReference templateRef = MergeField( path.Member( "$Template" ), hasBase, b?.Template, o.Template,
                t.Template, ( ObjectReference r ) => new ObjectValue( r ) );
            // The transactional bit is masked out of all three values before merging and ours' bit
            // is ORed back afterwards. For example, base 0x1, ours 0x9, theirs 0x3 mask to 0x1,
            // 0x1 and 0x3. Ours equals base, so theirs 0x3 is taken, and OR with ours' 0x8 gives
            // 0xB.
            uint objectFlags = MergeField( path.Member( "$ObjectFlags" ), hasBase, ( b?.ObjectFlags ?? 0U ) & ~TransactionalFlag,
                         o.ObjectFlags & ~TransactionalFlag, t.ObjectFlags & ~TransactionalFlag, ScalarValue.UInt32 ) |
                     o.ObjectFlags & TransactionalFlag;
            // With topLevel true, each property takes its category from _categories, so the
            // Content argument is not consulted at this level.
            EquatableArray<AssetProperty> properties =
                MergeFields( path.Properties, b?.Properties, o.Properties, t.Properties, true, ChangeCategory.Content );
            EquatableArray<GraphPin> pins = MergePins( path.Pins, b?.Pins, o.Pins, t.Pins );
            AssetExport unanalyzedSource = o;
            // RawData, Status and FailureReason are merged as one unit: a difference in any of the
            // three counts as a change to the whole unit.
            if ( o.RawData != t.RawData || o.Status != t.Status || o.FailureReason != t.FailureReason )
            {
                // Ours left the unit as it was in base, so theirs is taken.
                if ( b != null && b.RawData == o.RawData && b.Status == o.Status && b.FailureReason == o.FailureReason )
                {
                    unanalyzedSource = t;
                    Changes.Add( new( path.Member( "$Unanalyzed" ), MergeSide.Theirs ) );
                }
                else if ( b == null || b.RawData != t.RawData || b.Status != t.Status ||
                          b.FailureReason != t.FailureReason )
                    unanalyzedSource = Pick( Conflict( new MergeConflict()
                        {
                            Path = path.Member( "$Unanalyzed" ), Kind = ConflictKind.UnanalyzedChanged,
                            BaseObject = b, OursObject = o, TheirsObject = t
                        } ), b, o, t ) ??
                                o;
            }

            return o with
            {
                Class = classRef, Super = superRef, Template = templateRef, ObjectFlags = objectFlags,
                Properties = properties, Pins = pins, RawData = unanalyzedSource.RawData, Status = unanalyzedSource.Status,
                FailureReason = unanalyzedSource.FailureReason
            };
        }

        /// <summary>
        /// Makes a three-way choice for a single header field. hasBase is passed separately
        /// because, for a value type such as uint, T? is not nullable here and a missing base
        /// arrives as a default value (0 for flags).
        /// </summary>
        private T MergeField<T>( ModelPath path, bool hasBase, T? b, T o, T t, Func<T, PropertyValue> wrap )
        {
            if ( EqualityComparer<T>.Default.Equals( o, t ) )
                return o;
            if ( hasBase && EqualityComparer<T>.Default.Equals( o, b ) )
            {
                Changes.Add( new( path, MergeSide.Theirs ) );
                return t;
            }

            if ( hasBase && EqualityComparer<T>.Default.Equals( t, b ) )
            {
                Changes.Add( new( path, MergeSide.Ours ) );
                return o;
            }

            // Values are wrapped as PropertyValue only for the conflict record; Base is left null
            // and Kind becomes AddedDifferently when there is no base.
            MergeSide side = Conflict( new MergeConflict()
            {
                Path = path, Kind = hasBase ? ConflictKind.BothChanged : ConflictKind.AddedDifferently,
                Base = hasBase ? wrap( b! ) : null, Ours = wrap( o ), Theirs = wrap( t )
            } );
            switch ( side )
            {
                case MergeSide.Ours:
                    return o;
                case MergeSide.Theirs:
                    return t;
                // A Base resolution restores the base value, or keeps ours when there is no base.
                default:
                {
                    if ( !hasBase )
                        return o;
                    return b!;
                }
            }
        }

        /// <summary>
        /// Merges property lists keyed by name and array index, using only the first value when a
        /// side repeats a key. Output order is ours' keys, then keys only theirs has, then keys
        /// only base has. A key whose merged value is null is left out, which is how deletions take
        /// effect.
        /// </summary>
        private EquatableArray<AssetProperty> MergeFields(
            ModelPath path, EquatableArray<AssetProperty>? b, EquatableArray<AssetProperty> o, EquatableArray<AssetProperty> t,
            bool topLevel, ChangeCategory inherited )
        {
            Dictionary<(string, int), PropertyValue> baseValues = ( b ?? EquatableArray.Create<AssetProperty>() ).GroupBy( PropertyKey )
                .ToDictionary( ( g ) => g.Key, ( g ) => g.First().Value );
            Dictionary<(string, int), PropertyValue>
                ourValues = o.GroupBy( PropertyKey ).ToDictionary( ( g ) => g.Key, ( g ) => g.First().Value);
            Dictionary<(string, int), PropertyValue>
                theirValues = t.GroupBy( PropertyKey ).ToDictionary( ( g ) => g.Key, ( g ) => g.First().Value);
            List<(string, int)> keys = o.Select( PropertyKey ).Concat( t.Select( PropertyKey ) )
                .Concat( ( b ?? EquatableArray.Create<AssetProperty>() ).Select( PropertyKey ) ).Distinct().ToList();
            var list = new List<AssetProperty>();
            foreach ( (string Name, int ArrayIndex) key in keys )
            {
                string name = key.Name;
                int arrayIndex = key.ArrayIndex;
                // Only top-level properties are looked up in the categories and can be unordered;
                // nested fields inherit the category of their top-level property and always merge
                // in order.
                ChangeCategory category = topLevel ? _categories.Of( name ) : inherited;
                bool unordered = topLevel && _categories.IsUnordered( name );
                PropertyValue propertyValue = MergeValue( path.Member( name, arrayIndex ),
                    baseValues.GetValueOrDefault( (name, arrayIndex) ), ourValues.GetValueOrDefault( (name, arrayIndex) ), theirValues.GetValueOrDefault( (name, arrayIndex) ),
                    category, unordered );
                if ( propertyValue != null )
                    list.Add( new(name, propertyValue, arrayIndex) );
            }

            return list.ToEquatableArray();
        }

        /// <summary>
        /// object.Equals treats two nulls as equal and otherwise uses the values' own Equals; a
        /// null argument means the value is absent on that side.
        /// </summary>
        private PropertyValue MergeValue( ModelPath path, PropertyValue? b, PropertyValue? o, PropertyValue? t,
            ChangeCategory category, bool unordered )
        {
            // Both sides hold the same value, possibly both having removed it (null).
            if ( object.Equals( o, t ) )
            {
                if ( !object.Equals( o, b ) )
                    Changes.Add( new( path, MergeSide.Ours, true ) );
                return o;
            }

            // From here on, when only one side differs from base, that side wins.
            if ( object.Equals( o, b ) )
            {
                Changes.Add( new( path, MergeSide.Theirs ) );
                return t;
            }

            if ( object.Equals( t, b ) )
            {
                Changes.Add( new( path, MergeSide.Ours ) );
                return o;
            }

            // Both sides hold the same struct type, and base is absent or of that type too, so the
            // struct merges field by field and separate edits combine. For example, base
            // {X=1,Y=1}, ours {X=2,Y=1} and theirs {X=1,Y=3} give {X=2,Y=3} with no conflict.
            if ( o is StructValue ourStruct &&
                 t is StructValue theirStruct &&
                 ourStruct.StructType == theirStruct.StructType &&
                 ( b == null || b is StructValue baseStruct && baseStruct.StructType == ourStruct.StructType ) )
                return new StructValue( ourStruct.StructType,
                    MergeFields( path, ( b as StructValue )?.Fields, ourStruct.Fields, theirStruct.Fields, false,
                        category ) );
            // Maps merge per key and sets merge as sets. Arrays merge as sets only under a
            // top-level property marked unordered; otherwise a differing array conflicts as a
            // whole.
            if ( o is MapValue ourMap && t is MapValue theirMap && ( b == null || b is MapValue ) )
                return MergeMap( path, ( b as MapValue )?.Entries, ourMap.Entries, theirMap.Entries, category );
            if ( o is SetValue ourSet && t is SetValue theirSet && ( b == null || b is SetValue ) )
                return new SetValue( MergeSet( path, ( b as SetValue )?.Items, ourSet.Items, theirSet.Items ) );
            if ( o is ArrayValue ourArray && t is ArrayValue theirArray && unordered &&
                 ( b == null || b is ArrayValue ) )
                return new ArrayValue( MergeSet( path, ( b as ArrayValue )?.Items, ourArray.Items, theirArray.Items ) );
            // The category is recorded so that Conflict can settle editor-state conflicts without
            // listing them.
            MergeSide side = Conflict( new MergeConflict()
            {
                Path = path,
                Kind = o == null || t == null
                    ? ConflictKind.ChangedAndRemoved
                    : b == null
                        ? ConflictKind.AddedDifferently
                        : ConflictKind.BothChanged,
                Category = category, Base = b, Ours = o, Theirs = t
            } );
            switch ( side )
            {
                case MergeSide.Ours:
                    return o;
                case MergeSide.Theirs:
                    return t;
                // The base value may be null, and then the caller leaves the property or map entry
                // out.
                default:
                    return b;
            }
        }

        /// <summary>
        /// Follows the same scheme as MergeFields, with entries keyed by their PropertyValue key.
        /// Values never count as unordered arrays here, and they take the enclosing category.
        /// </summary>
        private MapValue MergeMap( ModelPath path, EquatableArray<MapEntry>? b, EquatableArray<MapEntry> o, EquatableArray<MapEntry> t, ChangeCategory category )
        {
            Dictionary<PropertyValue, PropertyValue> baseValues = ( b ?? EquatableArray.Create<MapEntry>() ).GroupBy( ( e ) => e.Key )
                .ToDictionary( ( g ) => g.Key, ( g ) => g.First().Value );
            Dictionary<PropertyValue, PropertyValue> ourValues =
                o.GroupBy( ( e ) => e.Key ).ToDictionary( ( g ) => g.Key, ( g ) => g.First().Value );
            Dictionary<PropertyValue, PropertyValue> theirValues =
                t.GroupBy( ( e ) => e.Key ).ToDictionary( ( g ) => g.Key, ( g ) => g.First().Value );
            List<PropertyValue> keys = o.Select( ( e ) => e.Key ).Concat( t.Select( ( e ) => e.Key ) ).Concat(
                ( b ?? EquatableArray.Create<MapEntry>() ).Select( ( e ) => e.Key ) ).Distinct().ToList();
            var list = new List<MapEntry>();
            foreach ( PropertyValue key in keys )
            {
                PropertyValue propertyValue = MergeValue( path.Key( key ), baseValues.GetValueOrDefault( key ),
                    ourValues.GetValueOrDefault( key ), theirValues.GetValueOrDefault( key ), category, false );
                if ( propertyValue != null )
                    list.Add( new( key, propertyValue ) );
            }

            return new MapValue( list.ToEquatableArray() );
        }

        /// <summary>
        /// Merges order-insensitive collections without ever raising a conflict.
        /// </summary>
        private EquatableArray<T> MergeSet<T>( ModelPath path, EquatableArray<T>? b, EquatableArray<T> o, EquatableArray<T> t ) where T : IEquatable<T>
        {
            HashSet<T> baseSet = ( b ?? EquatableArray.Create<T>() ).ToHashSet();
            HashSet<T> ourSet = o.ToHashSet();
            HashSet<T> theirSet = t.ToHashSet();
            // Keeps each of ours' items that theirs also has or that base lacks, then appends
            // theirs' items that neither ours nor base has. An item present in base but missing
            // from either side is dropped. For example, base {a,b}, ours [a,c] and theirs [b,a,d]
            // give [a,c,d]: ours removed b and theirs added d.
            EquatableArray<T> merged = o.Where( ( item ) => theirSet.Contains( item ) || !baseSet.Contains( item ) )
                .Concat( t.Where( ( item ) => !ourSet.Contains( item ) && !baseSet.Contains( item ) ) ).ToEquatableArray();
            // A change is recorded for each side whose contents differ from base, ignoring order
            // and duplicates.
            if ( !ourSet.SetEquals( baseSet ) )
                Changes.Add( new( path, MergeSide.Ours ) );
            if ( !theirSet.SetEquals( baseSet ) )
                Changes.Add( new( path, MergeSide.Theirs ) );
            return merged;
        }

        /// <summary>
        /// Pins are matched by name and direction. Core blanks PinId and LinkedTo, so a pin's own
        /// settings are compared apart from its identifier and links, which are merged separately
        /// below.
        /// </summary>
        private EquatableArray<GraphPin>
            MergePins( ModelPath path, EquatableArray<GraphPin>? b, EquatableArray<GraphPin> o, EquatableArray<GraphPin> t )
        {
            Dictionary<(string, PinDirection), GraphPin> basePins = ( b ?? EquatableArray.Create<GraphPin>() )
                .GroupBy( PinKey ).ToDictionary( ( g ) => g.Key, ( g ) => g.First() );
            Dictionary<(string, PinDirection), GraphPin>
                ourPins = o.GroupBy( PinKey ).ToDictionary( ( g ) => g.Key, ( g ) => g.First());
            Dictionary<(string, PinDirection), GraphPin>
                theirPins = t.GroupBy( PinKey ).ToDictionary( ( g ) => g.Key, ( g ) => g.First());
            List<(string, PinDirection)> keys = o.Select( PinKey ).Concat( t.Select( PinKey ) )
                .Concat( ( b ?? EquatableArray.Create<GraphPin>() ).Select( PinKey ) ).Distinct().ToList();
            var list = new List<GraphPin>();
            foreach ( (string Name, PinDirection Direction) in keys )
            {
                // The direction suffix keeps an input pin and an output pin of the same name on
                // separate paths.
                string name = ( Name + ( Direction == PinDirection.Output ? ">" : "<" ) );
                var pinPath = path.Member( name, 0 );
                GraphPin basePin = basePins.GetValueOrDefault( (Name, Direction) );
                GraphPin ourPin = ourPins.GetValueOrDefault( (Name, Direction) );
                GraphPin theirPin = theirPins.GetValueOrDefault( (Name, Direction) );
                if ( ourPin == theirPin )
                {
                    if ( ourPin != basePin )
                        Changes.Add( new( pinPath, MergeSide.Ours, true ) );
                    if ( ourPin != null )
                        list.Add( ourPin );
                }
                else if ( ourPin == null || theirPin == null )
                {
                    GraphPin remaining = ourPin ?? theirPin!;
                    // The remaining pin matches base in settings and links (its PinId may differ),
                    // so the other side's deletion wins and is credited to the deleting side.
                    if ( basePin != null &&
                         Core( remaining ) == Core( basePin ) &&
                         remaining.LinkedTo == basePin.LinkedTo )
                    {
                        Changes.Add( new( pinPath, ourPin == null ? MergeSide.Ours : MergeSide.Theirs ) );
                    }
                    else if ( basePin == null )
                    {
                        Changes.Add( new( pinPath, ourPin == null ? MergeSide.Theirs : MergeSide.Ours ) );
                        list.Add( remaining );
                    }
                    else
                    {
                        // One side changed the pin and the other deleted it; this conflict carries
                        // only its path. Choosing a side that lacks the pin removes it.
                        MergeSide side = Conflict( new MergeConflict()
                        {
                            Path = pinPath, Kind = ConflictKind.ChangedAndRemoved
                        } );
                        GraphPin chosen;
                        switch ( side )
                        {
                            case MergeSide.Ours:
                                chosen = ourPin;
                                break;
                            case MergeSide.Theirs:
                                chosen = theirPin;
                                break;
                            default:
                                chosen = basePin;
                                break;
                        }

                        if ( chosen != null )
                            list.Add( chosen );
                    }
                }
                else
                {
                    GraphPin mergedPin;
                    // Both sides have the pin. Ours' settings are kept when they agree with theirs
                    // or when theirs left them as in base; theirs' are taken when only theirs
                    // changed them.
                    if ( Core( ourPin ) == Core( theirPin ) ||
                         basePin != null && Core( theirPin ) == Core( basePin ) )
                    {
                        mergedPin = ourPin;
                    }
                    else if ( basePin != null && Core( ourPin ) == Core( basePin ) )
                    {
                        mergedPin = theirPin;
                        Changes.Add( new( pinPath, MergeSide.Theirs ) );
                    }
                    else
                    {
                        MergeSide side = Conflict( new MergeConflict()
                        {
                            Path = pinPath, Kind = basePin == null ? ConflictKind.AddedDifferently : ConflictKind.BothChanged
                        } );
                        // A Base resolution restores the base settings when a base pin exists;
                        // otherwise ours is used.
                        mergedPin = side != MergeSide.Theirs
                            ? side != MergeSide.Base || basePin == null ? ourPin : basePin
                            : theirPin;
                    }

                    // Links are merged as a set, however the settings were decided.
                    EquatableArray<PinLink> linkedTo = MergeSet( pinPath.Member( "LinkedTo" ), basePin?.LinkedTo,
                        ourPin.LinkedTo, theirPin.LinkedTo );
                    // PinId follows the side that changed it and prefers ours: base "A", ours "A"
                    // and theirs "B" give "B".
                    string pinId = basePin != null && ourPin.PinId == basePin.PinId
                        ? theirPin.PinId
                        : ourPin.PinId;
                    list.Add( mergedPin with
                    {
                        PinId = pinId,
                        LinkedTo = linkedTo
                    } );
                }
            }

            return list.ToEquatableArray();

            // Used only for comparisons: the pin with its links emptied and its PinId blanked.
            GraphPin Core( GraphPin p) => p with { LinkedTo = EquatableArray.Create<PinLink>(), PinId = string.Empty };
        }

        /// <summary>
        /// Editor-state conflicts are settled as ours, are counted in AutoResolved and are never
        /// listed. Any other conflict is listed; a stored resolution found under its path marks it
        /// resolved, and otherwise ours is used.
        /// </summary>
        private MergeSide Conflict( MergeConflict conflict )
        {
            // Only MergeValue sets Category on the conflicts it raises; the other callers leave it
            // unset.
            if ( conflict.Category == ChangeCategory.EditorState )
            {
                AutoResolved++;
                return MergeSide.Ours;
            }

            // Resolutions are looked up by the conflict's exact path string.
            bool hit = _resolutions.TryGetValue( conflict.Path.Value, out MergeSide resolution );
            Conflicts.Add( conflict with
            {
                Resolution = hit ? resolution : MergeSide.Ours,
                IsResolved = hit
            } );
            return hit ? resolution : MergeSide.Ours;
        }

        /// <summary>
        /// Any side other than Base or Theirs, including Ours, yields ours. The export returned may
        /// be null where that side lacks it, and callers treat that as deletion.
        /// </summary>
        private static AssetExport Pick( MergeSide side, AssetExport b, AssetExport o, AssetExport t )
        {
            return side switch
            {
                MergeSide.Base => b,
                MergeSide.Theirs => t, _ => o
            };
        }

        /// <summary>
        /// When two exports on one side share a key, the first is kept; the later one is absent
        /// from the dictionary and therefore from the merge.
        /// </summary>
        private static Dictionary<ExportKey, AssetExport> ByKey( EquatableArray<AssetExport> exports )
        {
            var dictionary = new Dictionary<ExportKey, AssetExport>();
            foreach ( AssetExport export in exports )
                dictionary.TryAdd( Key( export ), export );
            return dictionary;
        }

        /// <summary>
        /// An export with a NodeGuid at index 0 is keyed by the path built from its outer with an
        /// empty name, plus that value, so it matches across sides even when its own name differs.
        /// Otherwise the key is its full export path with no NodeGuid.
        /// </summary>
        private static ExportKey Key( AssetExport export )
        {
            PropertyValue? nodeGuid = export.Properties.FirstOrDefault( ( p ) =>
                    p.Name == NodeGuidProperty && p.ArrayIndex == 0 )
                ?.Value;
            return nodeGuid != null
                ? new( ModelPath.ForExport( export.Outer, string.Empty ).Value, nodeGuid )
                : new( ModelPath.ForExport( export ).Value, null );
        }

        internal static (string, int) PropertyKey( AssetProperty p ) => (p.Name, p.ArrayIndex);

        internal static (string, PinDirection) PinKey( GraphPin p ) => (p.Name, p.Direction);
    }

    /// <summary>
    /// As a record struct, two keys are equal only when both the path string and the NodeGuid value
    /// are equal.
    /// </summary>
    private readonly record struct ExportKey( string Path, PropertyValue? NodeGuid );
}
