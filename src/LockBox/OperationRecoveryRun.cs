/*
 * Holds an interrupted-operation count and a cleanup task, both fixed at construction; only code
 * in the same assembly can create one.
 */
namespace LockBox;

public sealed class OperationRecoveryRun
{
    internal OperationRecoveryRun(int interruptedOperationCount, Task cleanupTask)
    {
        InterruptedOperationCount = interruptedOperationCount;
        _cleanupTask = cleanupTask;
    }

    public int InterruptedOperationCount { get; }
    public Task CleanupTask => _cleanupTask;
    readonly Task _cleanupTask;
}
