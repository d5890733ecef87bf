/*
 * Contract for a named command whose Execute reports a Command5dResult outcome.
 */
namespace CadLib5dPlugin.Commands
{
    public interface ICommand5d
    {
        string DisplayName { get; }

        Command5dResult Execute();
    }
}
