/*
 * Creates the control for one applicant row: a size-13 text block whose text is bound to a
 * DisplayText property.
 */
#nullable enable
using Avalonia.Controls;
using Avalonia.Data;

namespace MIRARIO.Calc.App
{
    public partial class ApplicationWindow : global::Avalonia.Controls.Window
    {
        private static Control BuildApplicantItem(object? item)
        {
            var obj = new global::Avalonia.Controls.TextBlock();
            // The path is resolved at runtime against the text block's DataContext.
            obj.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new Binding("DisplayText"));
            obj.FontSize = 13;
            return obj;
        }
    }
}
