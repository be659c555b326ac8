namespace MIRARIO.Calc.Core.Model;

using System.Globalization;

/// <summary>交通中的一方当事人（名称 + 运输方式）。</summary>
public sealed record TrafficParty(string Name, int TransportMode)
{
    /// <summary>机动车。</summary>
    public bool IsMotorVehicle => TransportMode == TransportModes.MotorVehicle;
}

/// <summary>运输方式编码。</summary>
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

    /// <summary>乘客编码前缀。</summary>
    public const int PassengerCodePrefix = 4;

    /// <summary>非乘客哨兵值。</summary>
    public const int NoPassengerCar = 9999;

    /// <summary>乘坐第 <paramref name="carTransportMode"/> 类运输的第 <paramref name="carNo"/> 辆时的当事人编码，等于 <c>int.Parse($"4{carTransportMode}{carNo}")</c>。</summary>
    public static int PassengerCode(int carTransportMode, int carNo) => int.Parse($"{PassengerCodePrefix}{carTransportMode}{carNo}", CultureInfo.InvariantCulture);

    /// <summary>是否为乘客编码（运输方式 &gt; 5）。</summary>
    public static bool IsPassenger(int mode) => mode > Other;

    /// <summary>乘客编码 → 机动车序号下标；非乘客返回 <see cref="NoPassengerCar"/>。</summary>
    public static int PassengerCarIndex(int mode) => IsPassenger(mode) ? (mode % 10) - 1 : NoPassengerCar;
}
