using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.Core.Model;

/// <summary>
/// 结构化案件记录（保存体）：一次事故 + 其下所有交通参与人。它是“保存 / 载入”
/// 的唯一载体。
/// 计算引擎只读它并派生出 <see cref="PartyLoss"/>；自身不含任何计算逻辑。
/// </summary>
public sealed record CaseRecord(
    string CaseId,
    string AccidentTime,
    string RegionCode,
    TrafficInsuranceStandard Standard,
    IReadOnlyList<CasePartyRecord> Parties,
    string? AccidentAddress = null,
    string? Description  = null)
{
    /// <summary>派生引擎所需的、按序号排序的各方损失。</summary>
    public IReadOnlyList<PartyLoss> ToPartyLosses() =>
        Parties.OrderBy(p => p.Seq).Select(p => p.ToPartyLoss()).ToArray();
}

/// <summary>
/// 一方交通参与人的身份：名称 + 运输方式。
/// </summary>
public sealed record TrafficParty(string Name, int TransportMode)
{
    /// <summary>该方是否为机动车。</summary>
    public bool IsMotorVehicle => TransportMode == TransportModes.MotorVehicle;
}

/// <summary>交通账的运输方式 / 编组码口径。</summary>
public static class TransportModes
{
    /// <summary>机动车。</summary>
    public const int MotorVehicle = 1;

    /// <summary>非机动车。</summary>
    public const int NonMotorVehicle = 2;

    /// <summary>行人。</summary>
    public const int Pedestrian = 3;

    /// <summary>其他。</summary>
    public const int Other = 5;

    /// <summary>乘客编组前缀：编组码 = 前缀 '4' + 客车运输方式 + 客车车内顺序号。</summary>
    public const int PassengerCodePrefix = 4;

    /// <summary>非乘客时的客车顺序号返回值。</summary>
    public const int NoPassengerCar = 9999;

    /// <summary>
    /// 由 (客车运输方式, 客车车内顺序号) 依次拼接前缀 4、客车运输方式、客车车内顺序号，
    /// 构造乘客编组码。
    /// 例：客车运输方式 1、车内序号 12 → 4112。
    /// </summary>
    public static int PassengerCode(int carTransportMode, int carNo) =>
        int.Parse($"{PassengerCodePrefix}{carTransportMode}{carNo}",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>判定一个运输方式是否为乘客（运输方式 &gt; 其他）。</summary>
    public static bool IsPassenger(int mode) => mode > Other;

    /// <summary>从乘客的运输方式重建客车车内顺序号（= 运输方式 mod 10 − 1）；非乘客返回 <see cref="NoPassengerCar"/>。</summary>
    public static int PassengerCarIndex(int mode) =>
        IsPassenger(mode) ? mode % 10 - 1 : NoPassengerCar;
}
