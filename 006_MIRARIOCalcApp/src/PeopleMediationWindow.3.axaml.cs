using Avalonia.Controls;

namespace MIRARIO.Calc.App;

/// <summary>
/// Форма задачи индивидуального посредничества.
/// </summary>
public partial class PeopleMediationWindow : Window
{
}
