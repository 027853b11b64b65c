namespace LockBox;

/// <summary>What a recovery record was journaling, for the startup rollback.</summary>
public enum RecoverableOperationKind
{
    CreateContainer,
    DecryptContainer,
    ExtractContainer
}
