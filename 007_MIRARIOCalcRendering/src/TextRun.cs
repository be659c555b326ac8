/*
 * Measured text pieces: runs carry font and width, and lines join their runs' text.
 */
using SkiaSharp;

namespace MIRARIO.Calc.Rendering;

public sealed record TextRun(string Text, SKFont Font, double Width, bool Underline = false);

public sealed record TextLine(IReadOnlyList<TextRun> Runs, double Width)
{
    public string Text => string.Concat(Runs.Select(r => r.Text));
}
