namespace ObtaRen.Core.Persistence;

/// <summary>
/// Payload after loading a project file (project or container).
/// </summary>
public sealed partial record ProjectFileContent(
	string Json,
	IReadOnlyList<string> AuditLines,
	ContainerIntegrityStatus? ContainerStatus,
	IReadOnlyList<string> ChangedEntries);
