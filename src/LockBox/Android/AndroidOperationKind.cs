/*
 * Lists the kinds of background job and the states each job passes through.
 */
namespace LockBox.Android;

public enum AndroidOperationKind
{
    Create,
    Metadata,
    Open,
    Browse,
    BrowserExtract
}

public enum AndroidOperationStatus
{
    Queued,
    Running,
    Completed,
    Failed,
    Cancelled
}
