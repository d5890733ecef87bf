namespace Valbevel.Common5d.UI.NormsClassifier.Views;

/// <summary>
///     Окно подбора классификации норм; всё поведение в ClassificationWindowViewModel
/// </summary>
public partial class ClassificationWindow
{
   public ClassificationWindow() => InitializeComponent();
}
