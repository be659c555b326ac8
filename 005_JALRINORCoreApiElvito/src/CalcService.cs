/*
 * Computes how traffic-accident compensation is shared among the parties to a case, and separately
 * computes dependents' living expenses. Each case call deserializes the parties into calcList.
 * StartBasisCalc then totals each party's loss items into medical, death/injury and property
 * groups, gets compulsory-insurance payouts from the inherited GetJQXCalcResultNumbers and records
 * them on the parties. GetFormatZRPC splits what remains by liability percentage, and
 * GetFormatPCJS nets each party's own loss against what it bears. These steps must run in that
 * order, because each reads amounts the one before wrote into calcList and into instance fields
 * that are reset per run, so one instance cannot serve two calls at once. FyfCalcForJson shares
 * none of this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALRINOR.Core.Api.Elvito.Helpers;
using JALRINOR.Core.Api.Elvito.Models.Calc;

namespace JALRINOR.Core.Api.Elvito
{
    public class CalcService:CalcBasis,ICalcService
    {
        /// <summary>
        /// Parties of the current case; each call replaces the list, and later steps write their
        /// computed amounts back onto its items.
        /// </summary>
        private List<CalcModel> calcList;
        /// <summary>
        /// Compulsory-insurance payments as structured rows, one per payer, payee and non-zero
        /// category; rebuilt by StartBasisCalc.
        /// </summary>
        private List<CalcJqpcItem> jqpcItemList = new List<CalcJqpcItem>();
        /// <summary>
        /// Sum of all loss amounts of all parties, filled by StartBasisCalc from the per-code
        /// slots.
        /// </summary>
        private double pczj = 0;
        /// <summary>
        /// Total paid by compulsory insurance across all payer/payee rows, accumulated in
        /// GetFormatJQXPC.
        /// </summary>
        private double jqpczj = 0;
        private List<string> jqpcList;
        /// <summary>
        /// Sum of the parties' shares of their own losses, set by GetFormatZRPC.
        /// </summary>
        private double selfpcjeSum = 0;
        /// <summary>
        /// Loss left after insurance payouts and self shares; GetFormatZRPC splits it among the
        /// other parties.
        /// </summary>
        private double sypcje = 0;

        // 根据法规版本设置限额（默认V1）
        private readonly double YLFZRXE_A = 10000;
        /// <summary>
        /// Limits for the three insurance groups: the _A set applies to a motor vehicle with some
        /// fault, the _B set to a motor vehicle with no fault.
        /// </summary>
        private readonly double SCSWZRXE_A = 110000;
        private readonly double CSZRXE_A = 2000;
        private readonly double YLFZRXE_B = 1000;
        private readonly double SCSWZRXE_B = 11000;
        private readonly double CSZRXE_B = 100;

        /// <summary>
        /// Captured once at construction, so current returns the same time for the whole life of
        /// the instance.
        /// </summary>
        private readonly DateTime now = DateTime.Now;

        // 无参构造函数 - 默认使用旧标准
        public CalcService()
        {
        }

        // 根据版本设置限额
        public CalcService(string version)
        {
            // Readonly fields may still be assigned here, so "v2" replaces the defaults and any
            // other value keeps them.
            if (version == "v2")
            {
                YLFZRXE_A = 18000;
                SCSWZRXE_A = 180000;
                CSZRXE_A = 2000;
                YLFZRXE_B = 1800;
                SCSWZRXE_B = 18000;
                CSZRXE_B = 100;
            }
        }

        public string current
        {
            get
            {
                return now.ToString();
            }
        }
        /// <summary>
        /// Anonymous-object members are evaluated in written order, so GetFormatZRPC runs before
        /// GetFormatPCJS, which needs the zrpcje and selfpcje values it writes. Select is lazy, so
        /// count only advances as the serializer walks pcxm.
        /// </summary>
        public string CaseCalcForJson(string data)
        {
            calcList = JsonScriptSerialization.DeserializeForList<CalcModel>(data);
            StartBasisCalc();
            int count = 0;
            return JsonScriptSerialization.Serialize(new
            {
                pcxm = calcList.Select(a => new
                {
                    fty = GetCnNumber(count++) + "方",
                    xm = a.xm,
                    jtfs = GetJtfsStr(a.jtfs),
                    sgzr = GetSgzrStr(a.sgzr),
                    pcbl = a.pcbl,
                    shqk = GetShqkStr(a.shqk),
                    isSelf=a.isSelf
                }).AsEnumerable(),
                PCXMList = GetFormatPCXM(),
                JQPCList = jqpcList,
                ZRPCList = GetFormatZRPC(),
                PCJSList = GetFormatPCJS(),
                pczj = new[]{ ToMoney(pczj)
                ,ConvertRMB.DecimalFormatter(Convert.ToDecimal(pczj))}
            });
        }

        /// <summary>
        /// 计算并返回结构化的案件赔偿金额
        /// </summary>
        /// <param name="data">JSON 格式的当事人赔偿信息</param>
        /// <returns>当事人基础信息、各方赔偿明细和总赔偿金额的结构化结果</returns>
        public CalcNumberResult CaseCalcModel(string data)
        {
            // Rejects empty input before any shared state is touched, so an earlier result stays
            // intact.
            if (string.IsNullOrWhiteSpace(data))
            {
                throw new ArgumentException("data 不能为空。", nameof(data));
            }

            calcList = JsonScriptSerialization.DeserializeForList<CalcModel>(data);
            StartBasisCalc();

            var jbxx = new List<CalcJbxxItem>();
            int count = 0;

            foreach (var item in calcList)
            {
                jbxx.Add(new CalcJbxxItem
                {
                    xh = GetCnNumber(count++) + "方",
                    xm = item.xm,
                    jtfs = GetJtfsStr(item.jtfs),
                    sgzr = GetSgzrStr(item.sgzr),
                    pcbl = item.pcbl,
                    shqk = GetShqkStr(item.shqk),
                    isSelf = item.isSelf
                });
            }

            var pcxmText = GetFormatPCXM();
            // Falls back to an empty list so the result never carries a null text list.
            var jqpcText = jqpcList ?? new List<string>();
            // Must come before GetFormatPCJS and before the per-party loop, because it writes
            // selfpcje and zrpcje, which GetHjcd reads.
            var zrpcText = GetFormatZRPC();
            var tjpcText = GetFormatPCJS();

            var result = new CalcNumberResult
            {
                dsrs = new List<CalcPartyResult>(),
                jqpc = new List<CalcJqpcItem>(jqpcItemList),
                pczj = pczj,
                jqpczj = jqpczj,
                sypcje = sypcje,
                selfpcjezj = selfpcjeSum,
                jbxx = jbxx,
                pcxmText = pcxmText,
                jqpcText = jqpcText,
                zrpcText = zrpcText,
                tjpcText = tjpcText,
                pczjText = new[] { ToMoney(pczj), ConvertRMB.DecimalFormatter(Convert.ToDecimal(pczj)) },
                pczjCn = ConvertRMB.DecimalFormatter(Convert.ToDecimal(pczj))
            };

            for (var index = 0; index < calcList.Count; index++)
            {
                var item = calcList[index];
                // czje is the party's loss minus what it bears. For example, a loss of 30000.00
                // against 8000.00 borne gives 22000.00, so the party receives; a negative value
                // means it pays.
                var hjcd = GetHjcd(item);
                var czje = item.pcxmje - hjcd;
                var pcxms = new List<CalcPartyItem>();
                if (item.pcxms != null)
                {
                    foreach (var t in item.pcxms)
                    {
                        pcxms.Add(new CalcPartyItem
                        {
                            code = t.code,
                            name = t.code >= 0 && t.code <= 20 ? GetPcxmName(t.code) : string.Empty,
                            costs = t.costs,
                            formula = t.formula
                        });
                    }
                }

                result.dsrs.Add(new CalcPartyResult
                {
                    index = index,
                    xm = item.xm,
                    cnxh = GetCnNumberArray()[index],
                    jtfs = item.jtfs,
                    sgzr = item.sgzr,
                    pcbl = item.pcbl,
                    isSelf = item.isSelf,
                    shqk = item.shqk,
                    pcxms = pcxms,
                    pcxmje = item.pcxmje,
                    ylfze = item.ylfze,
                    scswze = item.scswze,
                    csze = item.csze,
                    jqpcje = item.jqpcje,
                    sufferjqpcje = item.sufferjqpcje,
                    selfpcje = item.selfpcje,
                    zrpcje = item.zrpcje,
                    hjcd = hjcd,
                    czje = czje,
                    isReceive = czje > 0,
                    isPay = czje < 0
                });
            }

            return result;
        }

        /// <summary>
        /// 计算并返回案件赔偿结构化模型的 JSON 字符串
        /// </summary>
        public string CaseCalcNumbersForJson(string data)
        {
            return JsonScriptSerialization.Serialize(CaseCalcModel(data));
        }

        /// <summary>
        /// What a party bears in total: compulsory insurance it paid out, its share of its own
        /// loss, and its liability share of the remainder.
        /// </summary>
        private double GetHjcd(CalcModel calcItem)
        {
            return calcItem.jqpcje + calcItem.selfpcje + calcItem.zrpcje;
        }
        /// <summary>
        /// 抚养费计算
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string FyfCalcForJson(string data)
        {
            //json反序列化数据到对象
            var fyf = JsonScriptSerialization.DeserializeString<FyfModel>(data);
            //复制被抚养人，按年限分段计算
            var bfyrs = fyf.bfyrs.Select(t => Extensions.Clone(t)).ToList();
            // Coefficient applied in the current segment: either the labour-loss percentage or the
            // capped share.
            decimal temp_xs = 0;
            decimal temp_pcnx = 0;
            decimal temp_pcbl = fyf.fyr.pcbl;
            decimal temp_pcbz = fyf.fyr.pcbz;
            // Number of dependents still receiving in the current segment; it is only written to
            // the console.
            int gtnfrs = 0;
            decimal ljnx = 0;       //已计算的年限
            // Segment labels are added only when the dependents have different year counts, and
            // their wording depends on whether any count has a fraction.
            bool isDiffYears = bfyrs.Min(t => t.pcnx) != bfyrs.Max(t => t.pcnx);
            bool hasDecimalYears = bfyrs.Any(t => t.pcnx % 1 != 0);
            // Each segment brings at least one dependent to zero years, so bfyrs.Count passes are
            // enough. An empty list fails earlier, in Min.
            for (int i = 0; i < bfyrs.Count; i++)
            {
                if (bfyrs.Where(t => t.pcnx > 0).Count() == 0)
                {
                    break;
                }
                //本段年限取剩余年限中最短的
                temp_pcnx = bfyrs.Where(t => t.pcnx > 0).Min(t => t.pcnx);
                temp_xs = bfyrs.Where(t => t.pcnx > 0).Sum(t => 1.00m / t.gtfyr);
                gtnfrs = bfyrs.Count(t => t.pcnx > 0);
                Console.WriteLine(string.Format("共同年份的被抚养人人数：{0}", gtnfrs));
                bool isAdjusted = false;
                string fsbds = string.Empty;
                decimal fsh = 0;
                // Example: pcbz 20000, pcbl 100; dependent A has 5 years with gtfyr 2, dependent B
                // has 10 years with gtfyr 1. Segment one spans 5 years, the share sum is 0.5 + 1 =
                // 1.5, and 1.5 × 100 = 150 > 100, so the coefficient becomes 1/1.5.
                if (temp_xs * temp_pcbl <= 100)
                {
                    temp_xs = temp_pcbl / 100;
                    Console.WriteLine(string.Format("不需要调整：temp_xs：{0}", temp_xs));
                }
                else
                {
                    //年赔偿总额超过基数，按份额分摊
                    temp_xs = 1.00m / temp_xs;
                    var items = bfyrs.Where(t => t.pcnx > 0).ToList();
                    var gtfyrs = items.Select(t => t.gtfyr).ToList();
                    fsbds = string.Join(" + ", gtfyrs.Select(n => string.Format("1/{0}", n)));
                    fsh = items.Sum(t => 1.00m / t.gtfyr);
                    Console.WriteLine(string.Format("需要调整：temp_xs：{0}", temp_xs));
                    Console.WriteLine("分数表达式: " + fsbds);
                    Console.WriteLine(string.Format("分数和: {0}", fsh));
                    Console.WriteLine(string.Format("最终结果: 1/({0}) = 1/{1} = {2}", fsbds, fsh, temp_xs));
                    isAdjusted = true;
                }
                foreach (var item in bfyrs.Where(t => t.pcnx > 0))
                {
                    // Remaining years shrink by the segment length, while je uses the segment
                    // length. In the example, B has 5 years left, so in segment two the sum is 1 ×
                    // 100 = 100, no cap applies, and B gets 20000 × 1 × 5 = 100000.
                    item.pcnx = item.pcnx - temp_pcnx;
                    decimal je = temp_pcbz * temp_xs * temp_pcnx / item.gtfyr;
                    item.fyf += je;
                    Console.WriteLine(string.Format("item.xm:{0},item.fyf:{1:0.00},temp_pcbz:{2},temp_xs:{3:0.00},temp_pcnx:{4},item.gtfyr:{5}", item.xm, item.fyf, temp_pcbz, temp_xs, temp_pcnx, item.gtfyr));
                    if (isDiffYears)
                    {
                        if (hasDecimalYears)
                        {
                            // ljnx is zero only in the first segment, so the decimal-year wording
                            // starts with "first N years" and later segments give a from–to range.
                            if (ljnx == 0)
                            {
                                item.jsgsStr = string.Format("前{0}年：", temp_pcnx);
                            }
                            else
                            {
                                item.jsgsStr += string.Format("{0}年后至{1}年：", ljnx, ljnx + temp_pcnx);
                            }
                        }
                        else
                        {
                            item.jsgsStr += string.Format("第{0}年至{1}年：", ljnx + 1, ljnx + temp_pcnx);
                        }
                    }
                    if (isAdjusted)
                    {
                        // Each segment's text ends in "|", which the jsgs property uses to split
                        // the steps.
                        item.jsgsStr += string.Format("{0:0.00}元 = {1:0.00}元/年 × 1/{2} ÷（{3}）× {4}年（因本段扶养份额合计 × 丧失劳动能力程度 {5:0.##}% = {6:0.##} > 1，即年赔偿总额超过基数，故按基数封顶后按份额分摊，本段不再乘该系数）|", je, temp_pcbz, item.gtfyr, fsbds, temp_pcnx, temp_pcbl, fsh * temp_pcbl / 100);
                    }
                    else
                    {
                        item.jsgsStr += string.Format("{0:0.00}元 = {1:0.00}元/年 × 1/{2} × {3:0.##}% × {4}年|", je, temp_pcbz, item.gtfyr, temp_pcbl, temp_pcnx);
                    }
                }
                // ljnx holds the years already covered, so the next segment's label starts where
                // this one ends.
                ljnx += temp_pcnx;
            }
            // The clones now hold zero years, so the originals supply the input data and the
            // clones supply the totals, matched on xh and rounded to two decimals.
            fyf.bfyrs = fyf.bfyrs.Join(bfyrs, a => a.xh, b => b.xh, (a, b) => new BfyrModel
            {
                xh = a.xh,
                xm = a.xm,
                pcnx = a.pcnx,
                gtfyr = a.gtfyr,
                fyf = TwoDecimal(b.fyf),
                jsgsStr = b.jsgsStr
            }).ToList();
            return JsonScriptSerialization.Serialize(fyf);
        }

        private void StartBasisCalc()
        {
            // Reset so that a second call on the same instance does not add to the previous case's
            // totals.
            pczj = 0;       //重置为零
            jqpczj = 0;     //重置为零
            jqpcItemList = new List<CalcJqpcItem>();
            selfpcjeSum = 0;//重置为零
            sypcje = 0;     //重置为零
            int total = calcList.Count();
            string[] cnnum = new string[total];
            double[] ylfze = new double[total];
            double[] scswze = new double[total];
            double[] csze = new double[total];
            int[] jtfs = new int[total];
            int[] sgzr = new int[total];
            double[] ylfstartzrxe = new double[total];
            double[] scswstartzrxe = new double[total];
            double[] csstartzrxe = new double[total];
            // Per party, one slot for each item code 0 to 20, holding name, formula and amount in
            // indexes 1 to 3; an item code outside 0 to 20 does not fit.
            object[,,] pcdataArray = new object[total, 21, 4];
            double pcxm_jine = 0;
            for (int i = 0; i < total; i++)
            {
                //当前方所使用的编号（如：①）
                cnnum[i] = GetCnNumber(i);
                //交通方式
                jtfs[i] = calcList[i].jtfs;
                //事故责任
                sgzr[i] = calcList[i].sgzr;
                //交强险赔偿限额
                if (jtfs[i] == 1)
                {
                    // sgzr 5 is no fault in GetSgzrStr, so codes 1 to 4 get the higher limits.
                    if (sgzr[i] < 5)
                    {
                        ylfstartzrxe[i] = YLFZRXE_A;
                        scswstartzrxe[i] = SCSWZRXE_A;
                        csstartzrxe[i] = CSZRXE_A;
                    }
                    else
                    {
                        ylfstartzrxe[i] = YLFZRXE_B;
                        scswstartzrxe[i] = SCSWZRXE_B;
                        csstartzrxe[i] = CSZRXE_B;
                    }
                }
                else
                {
                    // Parties other than a motor vehicle (jtfs 1) have no compulsory-insurance
                    // limit.
                    csstartzrxe[i] = 0;
                    ylfstartzrxe[i] = 0;
                    scswstartzrxe[i] = 0;
                }
                pcxm_jine = 0;
                // A party with a null pcxms has no items and a zero total.
                foreach (var item in calcList[i].pcxms ?? new List<CalcPcxmModel>())
                {
                    pcdataArray[i, item.code, 1] = GetPcxmName(item.code);
                    pcdataArray[i, item.code, 2] = item.formula;
                    pcdataArray[i, item.code, 3] = item.costs;
                    pcxm_jine += item.costs;
                }
                calcList[i].pcxmje = pcxm_jine;

                for (int j = 0; j < 21; j++)
                {
                    // Empty slots become 0 so every code can be read as a number.
                    if (pcdataArray[i, j, 3] == null) pcdataArray[i, j, 3] = 0;
                    pcxm_jine = Convert.ToDouble(pcdataArray[i, j, 3]);
                    // Codes 1–3 and 15 form the medical group, codes 4–14 the death/injury group,
                    // and codes 16–18 the property group. Codes 0, 19 and 20 join no group but
                    // still count toward pczj.
                    if ((j > 0 && j < 4) || j == 15)
                    {
                        ylfze[i] += pcxm_jine;
                    }
                    if (j > 3 && j < 15)
                    {
                        scswze[i] += pcxm_jine;
                    }
                    if (j > 15 && j < 19)
                    {
                        csze[i] += pcxm_jine;
                    }
                    pczj = pczj + pcxm_jine;
                }
                calcList[i].ylfze = ylfze[i];
                calcList[i].scswze = scswze[i];
                calcList[i].csze = csze[i];
            }
            // The same helper runs once per group with that group's totals and limits, and each
            // call returns payer/payee rows.
            var ylfjqx = GetJQXCalcResultNumbers(cnnum, jtfs, ylfze, ylfstartzrxe);
            var scswjqx = GetJQXCalcResultNumbers(cnnum, jtfs, scswze, scswstartzrxe);
            var csjqx = GetJQXCalcResultNumbers(cnnum, jtfs, csze, csstartzrxe);
            jqpcList = GetFormatJQXPC(total, ylfjqx, scswjqx, csjqx);
        }
            
        private List<string> GetFormatJQXPC(int count,
            List<CalcBasis.JqxRow> ylfjqx, List<CalcBasis.JqxRow> scswjqx, List<CalcBasis.JqxRow> csjqx)
        {
            List<string> JQPCList = new List<string>();
            double rowTotal = 0;
 
            // Rows of the three groups are matched by position, and payer and payee names are
            // taken from the property row.
            for (int i = 0; i < csjqx.Count; i++)
            {
                var jqx_ylf_curRow = ylfjqx[i];
                var jqx_sw_curRow = scswjqx[i];
                var jqx_cs_curRow = csjqx[i];
                rowTotal = jqx_ylf_curRow.Amount + jqx_sw_curRow.Amount + jqx_cs_curRow.Amount;
                for (int c = 0; c < count; c++)
                {
                    // A payer label adds the row total to that party's jqpcje, and a payee label
                    // adds it to that party's sufferjqpcje.
                    if (jqx_cs_curRow.PayerName == GetCnNumberArray()[c])
                    {
                        calcList[c].jqpcje += rowTotal;
                    }
                    if (jqx_cs_curRow.PayeeName == GetCnNumberArray()[c])
                    {
                        calcList[c].sufferjqpcje += rowTotal;
                    }
                }
                if (rowTotal > 0)
                {
                    // The text lists death/injury as the first item and medical as the second,
                    // while the structured rows use category 1 for medical and 2 for death/injury.
                    JQPCList.Add( jqx_cs_curRow.PayerName + "交强险对" + jqx_cs_curRow.PayeeName + "赔偿：第一项" + ToMoney(jqx_sw_curRow.Amount) + "元，第二项" + ToMoney(jqx_ylf_curRow.Amount) + "元，第三项" + ToMoney(jqx_cs_curRow.Amount) + "元，合计：" + ToMoney(rowTotal) + "元");
                    AddJqpcItem(jqx_cs_curRow, 1, jqx_ylf_curRow.Amount);
                    AddJqpcItem(jqx_cs_curRow, 2, jqx_sw_curRow.Amount);
                    AddJqpcItem(jqx_cs_curRow, 3, jqx_cs_curRow.Amount);
                }

                jqpczj += rowTotal;
            }
            return JQPCList;
        }

        private void AddJqpcItem(CalcBasis.JqxRow row, int category, double amount)
        {
            // Zero amounts get no structured row, even when the row's other groups are paid.
            if (amount == 0)
            {
                return;
            }

            jqpcItemList.Add(new CalcJqpcItem
            {
                payer = row.PayerIndex,
                payee = row.PayeeIndex,
                payerName = row.PayerName,
                payeeName = row.PayeeName,
                category = category,
                amount = amount
            });
        }

        private List<string> GetFormatPCXM()
        {
            List<string> reList = new List<string>();
            int total = calcList.Count();
            string[] lines = new string[total];
            for (var i = 0; i < total; i++)
            {
                lines[i] = GetCnNumberArray()[i] + "方";
                // A party with no items gets a line ending in "no loss" and no total.
                if (calcList[i].pcxms != null && calcList[i].pcxms.Count() > 0)
                {
                    foreach (var item in calcList[i].pcxms)
                    {
                        string formula = "";
                        if (!string.IsNullOrEmpty(item.formula))
                        {
                            // An expression the DataTable can evaluate is shown as a calculation.
                            // For example, "100*3" with costs 300 gives "100×3=300.00元". Any other
                            // text is shown in parentheses as a note.
                            if (IsFormula(item.formula))
                            {
                                formula = (item.formula + "=").Replace("*", "×").Replace("/", "÷");
                            }
                            else
                            {
                                formula = "（" + item.formula + "）";
                            }
                        }
                        lines[i] += GetPcxmName(item.code) + formula + ToMoney(item.costs) + "元，";
                    }
                    lines[i] += "合计：" + ToMoney(calcList[i].pcxmje) + "元";
                }
                else
                {
                    lines[i] += "无损失";
                }
                reList.Add(lines[i]);
            }
            return reList;
        }

        /// <summary>
        /// Any exception from DataTable.Compute counts as "not a formula"; the computed value is
        /// discarded.
        /// </summary>
        private bool IsFormula(string exp)
        {
            bool isFlag = true;
            System.Data.DataTable dataTable = new System.Data.DataTable();
            try
            {
                dataTable.Compute(exp, "");
            }
            catch
            {
                isFlag = false;
            }
            return isFlag;
        }

        private Dictionary<String, List<string>> GetFormatZRPC()
        {
            //按责任
            int total = calcList.Count();
            var reDic = new Dictionary<string, List<string>>();
            CalcModel cur;
            double selfpcje = 0;
            var selfpc = new List<string>();
            for (var i = 0; i < total; i++)
            {
                cur = calcList[i];
                // Only a party marked isSelf with a positive percentage bears part of its own
                // loss, after the insurance it received is deducted.
                if (cur.isSelf && cur.pcbl > 0)
                {
                    //自身 && 有份额（有责任赔偿）
                    double ownLoss = cur.pcxmje - cur.sufferjqpcje;
                    if (ownLoss > 0)
                    {
                        // Example: a loss of 30000 with 10000 received from insurance and pcbl 30
                        // gives 0.3 × 20000 = 6000.
                        var n = cur.pcbl * 0.01 * ownLoss;
                        calcList[i].selfpcje = n;
                        selfpcje += n;
                        selfpc.Add(GetCnNumberArray()[i] + "方承担自身损失的责任赔偿：" + ToMoney(ownLoss) + "×" + cur.pcbl.ToString() + "%＝" + ToMoney(n) + "元");
                    }
                }
            }
            reDic.Add("selfpc", selfpc); selfpcjeSum = selfpcje;
            // Example: pczj 50000, jqpczj 20000 and self shares 6000 leave 24000, so a party with
            // pcbl 70 bears 16800.
            double sy = pczj - jqpczj - selfpcje;
            sypcje = sy;
            var allpc = new List<string>();
            // When nothing is left, no zrpcje is assigned and the list stays empty.
            if (sy > 0)
            {
                for (var i = 0; i < total; i++)
                {
                    cur = calcList[i];
                    if (!cur.isSelf && cur.pcbl > 0)
                    {
                        var n = cur.pcbl * 0.01 * sy;
                        allpc.Add(GetCnNumberArray()[i] + "方承担的责任赔偿：" + ToMoney(sy) + "×" + cur.pcbl.ToString() + "%＝" + ToMoney(n) + "元");
                        calcList[i].zrpcje = n;
                    }
                }
            }
            reDic.Add("allpc", allpc);
            return reDic;
        }

        private List<string> GetFormatPCJS()
        {
            List<string> reList = new List<string>();
            int total = calcList.Count();
            CalcModel cur;
            double Hj = 0;
            string TJSTR = ""; string description = "";
            double TJSTRCD = 0;
            for (var i = 0; i < total; i++)
            {
                cur = calcList[i];
                Hj = GetHjcd(cur);
                TJSTR = ""; description = ""; TJSTRCD = 0;
                // [＋] marks a party whose loss exceeds what it bears (it collects the difference),
                // and [－] marks the reverse.
                if (cur.pcxmje > Hj)
                {
                    TJSTR = "[＋]";
                    description = "应向其他方收取";
                    TJSTRCD = cur.pcxmje - Hj;
                }
                else if (cur.pcxmje < Hj)
                {
                    TJSTR = "[－]";
                    description = "应向其他方支付";
                    TJSTRCD = Hj - cur.pcxmje;
                }
                // Parties with neither a loss nor any amount borne get no line.
                if (cur.pcxmje + Hj != 0)
                {
                    var subOne = Hj > 0 ? (cur.pcxmje > 0 ? "与自身损失相抵后，" : "自身无损失，") : "自身有损失，";
                    var pre = TJSTR + GetCnNumberArray()[i] + "方合计承担" + ToMoney(Hj) + "元" + (cur.jqpcje > 0 ? "（其中交强险" + ToMoney(cur.jqpcje) + "元）" : "") + "，" + subOne;
                    reList.Add(description.Length == 0 ? pre + "无需再向其他方支付或收取。" : pre + description + ToMoney(TJSTRCD) + "元"); ;
                }
            }
            return reList;
        }

        private string ToMoney(object value)
        {
            try
            {
                // Any value that cannot be converted to double becomes "0.00" instead of throwing.
                return String.Format("{0:0.00}", Convert.ToDouble(value));
            }
            catch
            {
                return "0.00";
            }
        }

        private decimal TwoDecimal(object value)
        {
            // Rounds by formatting to two decimals and parsing back.
            return Convert.ToDecimal(ToMoney(value));
        }

        private string GetCnNumber(int index)
        {
            return GetCnNumberArray()[index];
        }

        private string[] GetCnNumberArray()
        {
            // Builds a new array on each call; an index above 11 is out of range.
            return  new string[] { "甲" ,"乙" ,"丙", "丁", "戊", "己" ,"庚","辛","壬","癸","子","丑" };
        }
        private string GetPcxmName(int index)
        {
            return GetPcxmArray()[index];
        }
        private string[] GetPcxmArray()
        {
            // The index is the item code: 0 is blank, and 20 means no loss.
            return new string[]{ "", "医疗费" ,"后续治疗费","住院伙食补助费","护理费","误工费","残疾赔偿金","康复费"
            ,"残疾辅助器具费","被扶养人生活费","死亡赔偿金","丧葬费","住宿费","交通费","精神损害抚慰金","必要的营养费"
            ,"车辆损失费","施救费","其它财产损失费","交强险项目外费用","无损失"};
        }
        private string GetJtfsStr(int code)
        {
            string[] jtfsArray = { "机动车", "非机动车", "行人", "乘v车", "其他" };
            // Codes 1 to 5 map straight to the array, so 0 or a negative code is out of range. A
            // higher code fills the "v" with a party label: 12 gives 12 % 10 − 1 = 1, which is 乙.
            if (code < 6)
            {
                return jtfsArray[code - 1];
            }
            else
            {
                return jtfsArray[3].Replace("v", GetCnNumberArray()[code % 10 - 1]);
            }
        }
        private string GetSgzrStr(int code)
        {
            // Codes run from 1 (full fault) to 5 (no fault); any other code is out of range.
            return new string[] { "全责", "主责", "同等", "次责", "无责" }[code-1];
        }

        /// <summary>
        /// 伤害情况
        /// </summary>
        private string GetShqkStr(int code)
        {
            // Codes run from 1 to 5; any other code is out of range.
            return new string[] { "无残疾", "残疾", "死亡", "财损", "无损失" }[code-1];
        }

        #region 扶养费相关


        /// <summary>
        /// Input and output shape of the dependent calculation: one supporter with an annual
        /// standard and a percentage, plus the dependents.
        /// </summary>
        [Serializable]
        internal class FyfModel
        {
            /// <summary>
            /// 当事人抚养人
            /// </summary>
            public FyrModel fyr { get; set; }
            /// <summary>
            /// 被抚养人
            /// </summary>
            public List<BfyrModel> bfyrs { get; set; }

        }

        [Serializable]
        internal class FyrModel
        {
            /// <summary>
            /// 赔偿标准
            /// </summary>
            public decimal pcbz { get; set; }
            /// <summary>
            /// 赔偿比例
            /// </summary>
            public decimal pcbl { get; set; }
        }

        [Serializable]
        internal class BfyrModel
        {
            /// <summary>
            /// 序号
            /// </summary>
            public int xh { get; set; }
            /// <summary>
            /// 姓名
            /// </summary>
            public string xm { get; set; }
            /// <summary>
            /// 赔偿年限
            /// </summary>
            public decimal pcnx { get; set; }
            /// <summary>
            /// 共同赔偿被扶养人数（扶养份额的分母）
            /// </summary>
            public int gtfyr { get; set; }
            /// <summary>
            /// 扶养费
            /// </summary>
            public decimal fyf { get; set; }

            /// <summary>
            /// 计算过程，大部分时候只有一段计算过程字符串，因为计算过程分段，所以用“|”穿起来
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public string jsgsStr { get; set; }

            /// <summary>
            /// 计算过程，已经分段处理
            /// </summary>
            public string[] jsgs
            {
                get
                {
                    var temps = new string[] { };
                    if (!string.IsNullOrEmpty(jsgsStr))
                    {
                        // The trailing "|" is trimmed first so splitting leaves no empty last
                        // step. For example, "a|b|" gives ["a","b"], and an empty string gives an
                        // empty array.
                        temps = jsgsStr.TrimEnd('|').Split('|');
                    }
                    return temps;
                }
            }
        }

        #endregion
      


    }
}
