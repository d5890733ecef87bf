/*
 * Holds one object in a dependency property on a Freezable, so it can be declared as a XAML
 * resource and bound to where an ordinary binding cannot reach its source.
 */
using System.Windows;

namespace CadLib5dPlugin.Views
{
    /// <summary>
    /// https://stackoverflow.com/questions/3481190/can-i-bind-to-a-static-property-in-xaml
    /// </summary>
    internal sealed class BindingProxy : Freezable
    {
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy));

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        /// <summary>
        /// Every Freezable subclass must supply a fresh instance here, because WPF calls it when it
        /// copies the proxy.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }
    }
}
