namespace JALRINOR.Core.Api.Elvito.Models.Calc
{
    public class CalcPcxmModel
    {
        /// <summary>
        /// 赔偿类型
        /// </summary>
        public int code { get; set; }
        /// <summary>
        /// 赔偿金额
        /// </summary>
        public double costs { get; set; }
        /// <summary>
        /// 赔偿公式
        /// </summary>
        public string formula { get; set; }
    }
}
