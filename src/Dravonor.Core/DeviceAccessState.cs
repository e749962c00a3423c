/*
 * Declares enrollment modes and approval states, plus a string key-value storage interface whose
 * reads may return null.
 */
namespace Dravonor.Core;

public enum DeviceEnrollmentMode
{
    Disabled,
    Enrollment,
    Required,
}

public enum DeviceApprovalState
{
    Pending,
    Approved,
    Revoked,
}

public interface IDeviceAccessStorage
{
    Task<string?> ReadAsync(string key, CancellationToken ct);
    Task WriteAsync(string key, string value, CancellationToken ct);
}
