using System.Collections.Generic;

namespace JALRINOR.Core.Api.Elvito.Models.Calc
{
    /// <summary>
    /// Input record for one party in a case, deserialized from the request JSON; the integer codes
    /// follow the value lists in the member comments.
    /// </summary>
    public class CalcModel
    {
        /// <summary>
        /// 当事人姓名
        /// </summary>
        public string xm { get; set; }
        /// <summary>
        /// 角色，1：原告，2：被告，3：第三人 ，4：上诉人
        /// </summary>
        public int jtfs { get; set; }
        /// <summary>
        /// 是否实施侵权行为
        /// </summary>
        public int sgzr { get; set; }
        /// <summary>
        /// 责任比
        /// </summary>
        public int pcbl { get; set; }
        /// <summary>
        /// 都是共同被告
        /// </summary>
        public bool isSelf { get; set; }
        /// <summary>
        /// 是否诉讼求偿，1：全额，2限制可退，3，自愿承担，4是不考虑
        /// </summary>
        public int shqk { get; set; }
        /// <summary>
        /// 诉讼或自愿承担责任额拆分
        /// </summary>
        public string pcxm { get; set; }
        /// <summary>
        /// 求偿项目（如：医疗费、收入损失等）
        /// </summary>
        public List<CalcPcxmModel> pcxms { get; set; }

        /// <summary>
        /// 赔偿项目总金额
        /// </summary>
        public double pcxmje { get; set; }

        /// <summary>
        /// 交强险赔偿金额，此金额应当事人补偿金额，由交强险赔付给受害人，计算在医疗费支出金额中
        /// </summary>
        public double jqpcje { get; set; }

        /// <summary>
        /// 该当事人交强险补偿金额
        /// </summary>
        public double sufferjqpcje { get; set; }

        /// <summary>
        /// 医疗费支出
        /// </summary>
        public double ylfze { get; set; }
        /// <summary>
        /// 生活损失支出
        /// </summary>
        public double scswze { get; set; }
        /// <summary>
        /// 财损支出
        /// </summary>
        public double csze { get; set; }
        /// <summary>
        /// 自己的赔偿金额
        /// </summary>
        public double selfpcje { get; set; }
        /// <summary>
        /// 责任赔偿金额
        /// </summary>
        public double zrpcje { get; set; }
        public CalcModel()
        {
        }
    }

    /// <summary>
    /// One compulsory-insurance transfer between two parties; payer and payee are positions in the
    /// party list.
    /// </summary>
    public class CalcJqpcItem {
        public int payer { get; set; }
        public int payee { get; set; }
        public string payerName { get; set; }
        public string payeeName { get; set; }
        /// <summary>
        /// 1：交强险
        /// </summary>
        public int category { get; set; }
        /// <summary>
        /// Stored as double, so sums of several transfers can carry binary rounding error.
        /// </summary>
        public double amount { get; set; }
    }
    /// <summary>
    /// One line of a party's damages breakdown, with the text of how its amount was worked out.
    /// </summary>
    public class CalcPartyItem {
        public int code { get; set; }
        public string name { get; set; }
        public double costs { get; set; }
        public string formula { get; set; }
    }

    /// <summary>
    /// 新增结果数值
    /// </summary>
    public class CalcPartyResult
    {
        /// <summary>
        /// 当事人顺序
        /// </summary>
        public int index { get; set; }
        /// <summary>
        /// 当事人姓名
        /// </summary>
        public string xm { get; set; }
        /// <summary>
        /// 程序序号
        /// </summary>
        public string cnxh { get; set; }
        /// <summary>
        /// 诉讼或自愿承担责任额拆分
        /// </summary>
        public List<CalcPartyItem> pcxms { get; set; }
        /// <summary>
        /// 角色，1：原告，2：被告，3：第三人 ，4：上诉人
        /// </summary>
        public int jtfs { get; set; }
        /// <summary>
        /// 是否实施侵权行为
        /// </summary>
        public int sgzr { get; set; }
        /// <summary>
        /// 责任比
        /// </summary>
        public int pcbl { get; set; }
        /// <summary>
        /// 都是共同被告
        /// </summary>
        public bool isSelf { get; set; }
        /// <summary>
        /// 是否诉讼求偿，1：全额，2限制可退，3，自愿承担，4是不考虑
        /// </summary>
        public int shqk { get; set; }

        /// <summary>
        /// 赔偿项目总金额
        /// </summary>
        public double pcxmje { get; set;}
        /// <summary>
        /// 医疗费支出
        /// </summary>
        public double ylfze { get; set; }
        /// <summary>
        /// 生活损失支出
        /// </summary>
        public double scswze { get; set; }
        /// <summary>
        /// 财损支出
        /// </summary>
        public double csze { get; set; }

        /// <summary>
        /// 交强险赔偿金额，此金额应当事人补偿金额，由交强险赔付给受害人，计算在医疗费支出金额中
        /// </summary>
        public double jqpcje { get; set; }

        /// <summary>
        /// 该当事人交强险补偿金额
        /// </summary>
        public double sufferjqpcje { get; set; }
        /// <summary>
        /// 自己的赔偿金额
        /// </summary>
        public double selfpcje { get; set; }
        /// <summary>
        /// 责任赔偿金额
        /// </summary>
        public double zrpcje { get; set; }
        /// <summary>
        /// 本次诉讼求偿金额
        /// </summary>
        public double hjcd { get; set; }
        /// <summary>
        /// 中间产生偏差，由哪一侧补差
        /// </summary>
        public double czje { get; set; }
        /// <summary>
        /// 是否应当收到压力
        /// </summary>
        public bool isReceive { get; set; }
        /// <summary>
        /// 是否应当支付产偿压力
        /// </summary>
        public bool isPay { get; set; }
    }
    /// <summary>
    /// 计算结果
    /// </summary>
    public class CalcNumberResult
    {
        // 当事人赔偿金额和赔偿原
        public List<CalcPartyResult> dsrs { get; set; }
        // 交强险赔偿计算结果集
        public List<CalcJqpcItem> jqpc { get; set; }
        // 赔偿总金额
        public double pczj { get; set; }
        // 应有交强险赔偿
        public double jqpczj { get; set; }
        // 承担责任赔偿总金额
        public double sypcje { get; set; }
        // 已有赔偿
        public double selfpcjezj { get; set; }
        //当事人基本信息
        public List<CalcJbxxItem> jbxx { get; set; }
        //赔偿项目信息
        public List<string> pcxmText { get; set; }
        //交强险信息
        public List<string> jqpcText { get; set; }
        //当事人赔偿数额信息
        public Dictionary<string,List<string>> zrpcText { get; set; }
        //填捕赔偿信息
        public List<string> tjpcText { get; set; }
        //总赔偿金额 根据币种等字段转换后的信息
        public string[] pczjText { get; set; }
        //总赔偿金额的结果文字
        public string pczjCn { get; set; }
    }
    /// <summary>
    /// 当事人基本信息
    /// </summary>
    public class CalcJbxxItem {
        //序号
        public string xh { get; set; }
        //姓名
        public string xm { get; set; }
        //角色类型：原告、被告等
        public string jtfs { get; set; }
        //是侵权人还是受害人
        public string sgzr { get; set; }
        //责任比
        public int pcbl { get; set; }
        //诉讼情况 全额 限制可退 自愿承担等
        public string shqk { get; set; }
        //是否共同被告
        public bool isSelf { get; set; }
    }
}
