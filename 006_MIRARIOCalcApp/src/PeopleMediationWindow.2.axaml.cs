/*
 * Builds the window by loading its controls from the paired Avalonia markup when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MIRARIO.Calc.App;

public partial class PeopleMediationWindow : Window
{
    public PeopleMediationWindow()
    {
        InitializeComponent();
    }
}
