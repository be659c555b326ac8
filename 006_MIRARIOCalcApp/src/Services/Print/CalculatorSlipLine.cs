namespace MIRARIO.Calc.App.Services.Print;

/// <summary>便笺上的一条计算记录：公式与结果。</summary>
public sealed record CalculatorSlipLine(string Expression, string Result);
