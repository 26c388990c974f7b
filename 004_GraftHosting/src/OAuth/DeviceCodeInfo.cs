using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Graft.Hosting.OAuth;

/// <summary>Device code information returned by the provider.</summary>
/// <param name="DeviceCode">The device code for polling.</param>
/// <param name="UserCode">The user code to display.</param>
/// <param name="VerificationUri">URI for the user to visit.</param>
/// <param name="VerificationUriComplete">Complete verification URI with code (optional).</param>
/// <param name="Interval">Polling interval.</param>
/// <param name="ExpiresIn">How long the device code is valid.</param>
public sealed record DeviceCodeInfo(
    string DeviceCode,
    string UserCode,
    Uri VerificationUri,
    Uri? VerificationUriComplete,
    TimeSpan Interval,
    TimeSpan ExpiresIn
)
{
    /// <summary>Returns a display form that leaves out the device code.</summary>
    public override string ToString() =>
        $"DeviceCodeInfo {{ UserCode = {UserCode}, VerificationUri = {VerificationUri} }}";
}
