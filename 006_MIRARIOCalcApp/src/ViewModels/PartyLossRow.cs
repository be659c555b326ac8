namespace MIRARIO.Calc.App.ViewModels;

/// <summary>监看面板里一方的损失合计行。</summary>
public sealed record PartyLossRow(string Label, string Amount);
