/*
 * Command outcome codes: failure is -1, success 0, cancellation 1.
 */
namespace CadLib5dPlugin.Commands
{
    public enum Command5dResult
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }
}
