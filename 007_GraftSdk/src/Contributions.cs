/*
 * Record types that pair an id with delegates, so titles, tags and matching are computed on each
 * call.
 */
namespace Graft.Sdk;

public sealed record BranchGroupContribution(
    string Id,
    Func<string> Title,
    Func<string> Tag,
    Func<string, bool> Matches);

public sealed record CommandContribution(
    string Id,
    Func<string> Title,
    Action Execute,
    Func<bool>? CanExecute = null);
