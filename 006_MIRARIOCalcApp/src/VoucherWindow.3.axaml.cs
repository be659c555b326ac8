using Avalonia.Controls;

namespace MIRARIO.Calc.App;

public partial class VoucherWindow : Window
{
}
