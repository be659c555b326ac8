/*
 * Pairs an integer value with display text, which ToString returns.
 */
namespace MIRARIO.Calc.App.ViewModels;

public record OptionItem(int Value, string Text)
{
    public override string ToString() => Text;
};
