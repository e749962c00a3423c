/*
 * A named host group, optionally nested under a parent by ID.
 */
namespace Dravonor.Core;

public sealed record HostGroup(Guid Id, string Name, Guid? ParentId = null);
