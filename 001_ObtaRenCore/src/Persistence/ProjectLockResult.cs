namespace ObtaRen.Core.Persistence;

/// <summary>
/// Result of attempting to acquire an exclusive lock for a project.
/// OwnerPid is the PID of the process holding an existing lock.
/// </summary>
public sealed record ProjectLockResult(
	bool Acquired,
	int? OwnerPid = null);
