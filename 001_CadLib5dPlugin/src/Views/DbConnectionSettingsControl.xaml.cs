/*
 * Code-behind for the database connection settings control. It links the PasswordBox, whose
 * password cannot be bound, to the data context: when a context arrives, a stored password is
 * decrypted into the box, and each edit pushes the SecurePassword back.
 */
using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using CadLib5dPlugin.Settings;
using Valbevel.Common5d.Infrastructure.Utils;

namespace CadLib5dPlugin.Views
{
    /// <summary>
    /// Логика взаимодействия для DbConnectionSettingsControl.xaml
    /// </summary>
    public partial class DbConnectionSettingsControl : UserControl
    {
        public DbConnectionSettingsControl()
        {
            InitializeComponent();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The dynamic cast accepts any context with a Password property that takes a
            // SecureString; a missing property fails only at run time.
            if (DataContext != null)
            {
                ((dynamic)DataContext).Password = ((PasswordBox)sender).SecurePassword;
            }
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext != null)
            {
                var settings = XmlSettings.Settings;
                // The key is built from the machine and user names. Setting PwdBox.Password also
                // raises PasswordChanged, which copies the decrypted password into the new data
                // context.
                if (!String.IsNullOrEmpty(settings?.Db5dPwd))
                    PwdBox.Password = StringEncryptor.Decrypt(settings.Db5dPwd, $"{Environment.MachineName} # {Environment.UserName}");
            }
        }
    }
}
