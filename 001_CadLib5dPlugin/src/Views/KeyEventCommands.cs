/*
 * Setting either attached property, usually in XAML, hooks a static handler onto the element's
 * preview key event. The handler reads the command back from the sender each time the key event
 * fires, so a later rebinding changes the target without hooking again, and a null command does
 * nothing.
 */
using System.Windows;
using System.Windows.Input;

namespace CadLib5dPlugin.Views
{
    /// <summary>
    /// Attached properties that pass an element's PreviewKeyDown and PreviewKeyUp, with their
    /// KeyEventArgs as the parameter, to view-model commands.
    /// </summary>
    public static class KeyEventCommands
    {
        /// <summary>
        /// The changed callback runs on every change of the value, including a change to null; the
        /// handler then stays attached but finds no command.
        /// </summary>
        public static readonly DependencyProperty PreviewKeyDownCommandProperty = DependencyProperty.RegisterAttached(
            "PreviewKeyDownCommand", typeof(ICommand), typeof(KeyEventCommands),
            new PropertyMetadata(null, (d, e) => Hook(d, UIElement.PreviewKeyDownEvent, OnPreviewKeyDown)));

        public static readonly DependencyProperty PreviewKeyUpCommandProperty = DependencyProperty.RegisterAttached(
            "PreviewKeyUpCommand", typeof(ICommand), typeof(KeyEventCommands),
            new PropertyMetadata(null, (d, e) => Hook(d, UIElement.PreviewKeyUpEvent, OnPreviewKeyUp)));

        public static ICommand GetPreviewKeyDownCommand(DependencyObject d) => (ICommand)d.GetValue(PreviewKeyDownCommandProperty);
        public static void SetPreviewKeyDownCommand(DependencyObject d, ICommand value) => d.SetValue(PreviewKeyDownCommandProperty, value);
        public static ICommand GetPreviewKeyUpCommand(DependencyObject d) => (ICommand)d.GetValue(PreviewKeyUpCommandProperty);
        public static void SetPreviewKeyUpCommand(DependencyObject d, ICommand value) => d.SetValue(PreviewKeyUpCommandProperty, value);

        private static void Hook(DependencyObject d, RoutedEvent routedEvent, KeyEventHandler handler)
        {
            // Removing first keeps one handler however often the command is rebound.
            var element = (UIElement)d;
            // Removing a handler that is not attached does nothing, so the first binding goes
            // through the same two steps.
            element.RemoveHandler(routedEvent, handler);
            element.AddHandler(routedEvent, handler);
        }

        /// <summary>
        /// The KeyEventArgs go as the command parameter, so the command can set Handled to stop the
        /// key from going further.
        /// </summary>
        private static void OnPreviewKeyDown(object sender, KeyEventArgs e) =>
            GetPreviewKeyDownCommand((DependencyObject)sender)?.Execute(e);

        private static void OnPreviewKeyUp(object sender, KeyEventArgs e) =>
            GetPreviewKeyUpCommand((DependencyObject)sender)?.Execute(e);
    }
}
