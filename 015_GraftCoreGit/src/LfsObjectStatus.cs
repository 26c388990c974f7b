namespace Graft.Core.Git;

//Missing is not here on purpose: that is CatFileStatus.Missing when the pointer is absent.
public enum LfsObjectStatus
{
    //The blob is present whole.
    Found,

    //The blob is not in the local LFS store. Its metadata can still be shown: pointers live in the repository and need
    //no download.
    NotDownloaded,

    //The object's declared size is over the limit, checked before opening the blob so a hostile pointer cannot trigger
    //a huge allocation.
    TooLarge,

    //The path is tracked as an LFS pointer at this revision but the pointer text does not parse as one: unsupported
    //version line, a missing or malformed object identifier, or a missing or non-numeric size.
    //Reported with the pointer text itself, so a user can see exactly what was committed rather than a translation.
    Corrupt
}
