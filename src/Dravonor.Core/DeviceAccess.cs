/*
 * Records for device enrollment access info, denial codes and registration requests; the request's
 * ToString hides its secret.
 */
namespace Dravonor.Core;

public sealed record DeviceAccessInfo(DeviceEnrollmentMode Mode, string Issuer, string Subject);
public sealed record DeviceAccessDenied(string Code);
public sealed record DeviceRegistrationRequest(Guid Id, string Secret, string Name)
{
    // Do not expose the join secret through diagnostics or exception paths.
    public override string ToString() => "DeviceRegistrationRequest { secret redacted }";
}
