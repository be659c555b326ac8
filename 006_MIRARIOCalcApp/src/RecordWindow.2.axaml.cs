/*
 * Gives the record window a parameterless constructor that builds its content from the matching
 * XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Services;
using MIRARIO.Printing;

namespace MIRARIO.Calc.App;

public partial class RecordWindow : Window
{
    public RecordWindow()
    {
        // Controls declared in the markup exist only after this call returns.
        AvaloniaXamlLoader.Load(this);
    }
}
