/*
 * Exposes the SDK version as a const, which callers embed when compiled.
 */
namespace Graft.Sdk;

public static class SdkInfo
{
    public const int Version = 1;
}
