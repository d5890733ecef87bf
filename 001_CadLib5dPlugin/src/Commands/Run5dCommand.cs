/*
 * Launches the external norms application with no exported file, after the same autonomous-mode
 * check used by NormsSetCommand; the form is passed to Execute rather than held in a field.
 */
using System.Windows.Forms;
using Valbevel.Common5d;
using Valbevel.Common5d.Utils;

namespace CadLib5dPlugin.Commands
{
    class Run5dCommand
    {
        public Command5dResult Execute(CadLib5dPluginForm pluginForm)
        {
            if (RegistryTools.IsAutonomusMode())
            {
                MessageBox.Show("Модуль назначения сметных норм не установлен. Команда недоступна!", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return Command5dResult.Cancelled;
            }

            App5dRunner runner = new App5dRunner(pluginForm);
            // Passes null in place of an XML path, so no elements are handed over.
            return runner.Run5dApp(null) ? Command5dResult.Succeeded : Command5dResult.Failed;
        }
    }
}
