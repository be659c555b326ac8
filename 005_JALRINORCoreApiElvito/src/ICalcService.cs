using System.Data.Common;
using JALRINOR.Core.Api.Elvito.Models.Calc;



namespace JALRINOR.Core.Api.Elvito
{
    public interface ICalcService
    {
        string current { get; }

        /// <summary>
        /// 数据加载计算方法
        /// </summary>
        /// <param name="data">Json格式</param>
        /// <returns></returns>
        string CaseCalcForJson(string data);

        /// <summary>
        /// 数据加载计算方法
        /// </summary>
        /// <param name="data">Model对象</param>
        /// <returns></returns>
        CalcNumberResult CaseCalcModel(string data);
        /// <summary>
        /// 数据加载计算方法(所有中间结果及数值)
        /// </summary>
        /// <param name="data">Json格式</param>
        /// <returns></returns>
        string CaseCalcNumbersForJson(string data);

        string FyfCalcForJson(string data);
    }

}
