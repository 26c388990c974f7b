/*
 * Outcomes an OAuth device authorization flow can end in.
 */
namespace Graft.Hosting.OAuth;

public enum DeviceFlowStatus
{
    Authorized,
    Denied,
    Expired,
    Failed,
}
