namespace Graft.Hosting.OAuth;


/// <summary>
///     Outcome of polling a device-authorization grant to a terminal state.
///     <see cref="Token" /> carries an access token only for
///     <see cref="DeviceFlowStatus.Authorized" />; the codes the flow moves
///     through in between (pending, slow-down) are internal and never escape
///     as a result.
/// </summary>
public sealed record DeviceFlowResult(DeviceFlowStatus Status, string? Token = null, string? Message = null) {
    // Keeps the access token out of logs and debugger displays.
    public override string ToString() => $"DeviceFlowResult {{ Status = {Status} }}";
}
