/*
 * Immutable result pairing an operation Status and Message with a GitPatchSource.
 */
namespace Graft.Core.Git.Staging;

public sealed record GitPatchSourceResult(
   GitOperationStatus Status,
   string             Message,
   GitPatchSource     Source)
{
   /// <summary>
   /// True only for Succeeded; every other status reads false.
   /// </summary>
   public bool Succeeded => Status == GitOperationStatus.Succeeded;
}
