using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Valbevel.Common5d.Utils;
using WinFormsHelp = System.Windows.Forms.Help;
using WinFormsForm = System.Windows.Forms.Form;
using WinFormsControl = System.Windows.Forms.Control;

namespace Valbevel.Common5d.UI.Help
{
   public static class HelpProvider
   {
      /// <summary>
      /// The owner window of the help, made on the first F1.
      /// </summary>
      private static WinFormsForm _helpOwner;

      #region Constructors
      /// <summary>
      /// Class-level binding on FrameworkElement: the Help command (F1) from any element reaches
      /// these handlers. The static constructor runs on first use of HelpProvider, for example when
      /// XAML sets one of its attached properties.
      /// </summary>
      static HelpProvider() => CommandManager.RegisterClassCommandBinding(
         typeof(FrameworkElement),
         new CommandBinding(ApplicationCommands.Help, Executed, CanExecute));

      #endregion

      #region Dependency Properties
      /// <summary>
      ///    Присоединенное свойство работы с файлом справки для объекта
      /// </summary>
      public static readonly DependencyProperty FilenameProperty = DependencyProperty.RegisterAttached(
         "Filename",
         typeof(string),
         typeof(HelpProvider));

      /// <summary>
      ///    Идентификатор раздела справки для присоединенного свойства TopicIdProperty
      /// </summary>
      public static readonly DependencyProperty TopicIdProperty = DependencyProperty.RegisterAttached(
         "TopicId",
         typeof(int?),
         typeof(HelpProvider),
         new PropertyMetadata(null));
      #endregion

      #region Static Methods

      /// <summary>
      ///    Получить путь к файлу справки, обрабатывая своим присоединенным свойством объекта в визуальном дереве
      /// </summary>
      public static string GetFilename(DependencyObject d) => (string)d.GetValue(FilenameProperty);

      /// <summary>
      ///    Получить идентификатор раздела справки, обрабатывая своим присоединенным свойством объекта в визуальном дереве
      /// </summary>
      public static int? GetTopicId(DependencyObject d) => (int?)d.GetValue(TopicIdProperty);

      /// <summary>
      ///    Задать путь к файлу справки, обрабатывая своим присоединенным свойством объекта в визуальном дереве
      /// </summary>
      public static void SetFilename(DependencyObject d, string value) => d.SetValue(FilenameProperty, value);

      /// <summary>
      ///    Задать идентификатор раздела справки, обрабатывая своим присоединенным свойством объекта в визуальном дереве
      /// </summary>
      public static void SetTopicId(DependencyObject d, int? value) => d.SetValue(TopicIdProperty, value);

      /// <summary>
      /// Help is enabled only when a Filename is found up the visual tree and that file exists at
      /// the resolved path.
      /// </summary>
      private static void CanExecute(object sender, CanExecuteRoutedEventArgs args)
      {
         if (sender is not FrameworkElement target) 
            return; // return not handled

         var filename = FindFilename(target);
         args.CanExecute = !string.IsNullOrEmpty(filename) && File.Exists(GetFullPath(filename));
      }

      private static void Executed(object sender, ExecutedRoutedEventArgs args)
      {
         // Uses OriginalSource, the element the command started from, not the element holding the
         // binding, so the nearest TopicId applies.
         var target = args.OriginalSource as DependencyObject;
         var topicId = FindTopicId(target);
         var filename = FindFilename(target);
         // A WinForms form with a created handle serves as the owner window that ShowHelp
         // requires; one form serves every call.
         var owner = _helpOwner ??= new WinFormsForm();
         owner.CreateControl();

         if (topicId != null)
         {
            // Formatted invariantly so the topic number never carries culture-specific characters.
            var topicNumber = topicId.Value.ToString(CultureInfo.InvariantCulture);

            WinFormsHelp.ShowHelp(owner, GetFullPath(filename), System.Windows.Forms.HelpNavigator.TopicId, topicNumber);
         }
         else
            WinFormsHelp.ShowHelp(owner, GetFullPath(filename));

         args.Handled = true;
      }

      /// <summary>
      /// Walks up the visual parents; the nearest non-empty Filename wins, and null is returned
      /// past the root.
      /// </summary>
      private static string FindFilename(DependencyObject sender)
      {
         if (sender == null) 
            return null;

         var filename = GetFilename(sender);
         return !string.IsNullOrEmpty(filename) ? filename : FindFilename(VisualTreeHelper.GetParent(sender));
      }

      private static int? FindTopicId(DependencyObject sender)
      {
         if (sender == null) 
            return null;

         var topicId = GetTopicId(sender);
         return topicId != null ? topicId : FindTopicId(VisualTreeHelper.GetParent(sender));
      }

      private static string GetFullPath(string fileName)
      {
         // The registry path is used first, else the assembly directory. The parent of that
         // directory then becomes the base for the help file name.
         var path = RegistryTools.GetServerPathFromRegistry();
         if (string.IsNullOrEmpty(path))
            path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

         var fullPath = Path.GetDirectoryName(path);
         return Path.Combine(fullPath, fileName);
      }

      #endregion
   }
}
