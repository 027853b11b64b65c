/*
 * Repeat intervals for a container schedule: daily, weekly or monthly.
 */
namespace LockBox;

public enum ContainerScheduleFrequency
{
    Daily,
    Weekly,
    Monthly
}
