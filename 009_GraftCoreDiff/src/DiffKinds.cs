/*
 * Declares enumerations for classifying differences: whole-result kinds, change categories,
 * added/removed/changed, and which aspect of a pin changed.
 */
using Graft.Core.Model;

namespace Graft.Core.Diff;
public enum DiffKind {
    Identical,
    ResavedOnly,
    UnanalyzedOnly,
    EditorStateOnly,
    LayoutOnly,
    Changed,
    Unparsed
}

public enum ChangeCategory {
    Content,
    Layout,
    EditorState
}

public enum ChangeKind {
    Added,
    Removed,
    Changed
}

public enum PinChangeKind {
    Pin,
    Link,
    Type,
    DefaultValue,
    Flags,
    Identity
}
