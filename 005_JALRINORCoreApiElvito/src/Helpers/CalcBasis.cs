/*
 * Splits amounts owed among parties in an n×n matrix. Each party whose code is 1 is a payer with a
 * cap in zrxeS, and every other party j is a payee owed zeS[j], except an index derived from j's
 * code. GetJQXCalcResultNumbers works in three stages: it gives shares in proportion to the
 * payer's cap, scales each row down to that cap, then hands any leftover cap to payees still
 * short, and returns one JqxRow per payer–payee pair. GetJQXCalcResult flattens those rows into a
 * string table, and the sum helpers assume square arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALRINOR.Core.Api.Elvito.Helpers
{
    public abstract class CalcBasis
    {
        /// <summary>
        /// 呈现基础数据，简单易读
        /// </summary>
        /// <param name="cnxhS"></param>
        /// <param name="jtfsS"></param>
        /// <param name="zeS"></param>
        /// <param name="zrxeS"></param>
        /// <returns></returns>
        protected List<JqxRow> GetJQXCalcResultNumbers(string[] cnxhS, int[] jtfsS, double[] zeS, double[] zrxeS)
        {
            // hdsscd holds each payer's cap, hsc the raw proportional shares and syhdsscd the
            // capped shares; rows for parties whose code is not 1 stay zero.
            double[] hdsscd = new double[zrxeS.Length];
            double[,] hsc = new double[cnxhS.Length, cnxhS.Length];
            double[,] syhdsscd = new double[cnxhS.Length, cnxhS.Length];

            double hs = 0;
            double res = 0;

            for (int i = 0; i < cnxhS.Length; i++)
            {
                if (jtfsS[i] == 1)
                {
                    for (int j = 0; j < cnxhS.Length; j++)
                    {
                        // 9999 is used as a sentinel, so the i != cr test below only excludes a
                        // real index when j's code is above 5.
                        int cr = 9999;
                        if (jtfsS[j] > 5)
                        {
                            // For codes above 5 the last decimal digit minus one gives an index to
                            // exclude, e.g. code 13 gives index 2.
                            cr = GetCCR(jtfsS[j]);
                        }

                        if (i != j && i != cr)
                        {
                            hdsscd[i] = zrxeS[i];

                            // The denominator is the sum of all caps except payee j's and the
                            // excluded index, and share = zeS[j] × payer cap / that sum. Example:
                            // zeS[j] 300, payer cap 100, other caps summing 300 gives a share of
                            // 100. A zero sum yields an infinite or NaN double rather than an
                            // exception.
                            hs = SumExcept(zrxeS, j, cr);
                            res = zeS[j] * hdsscd[i] / hs;
                            hsc[i, j] = res;
                        }
                    }
                    // Runs only after the loop above has filled the whole of row i, because SumRow
                    // needs every raw share of the row.
                    for (int j = 0; j < cnxhS.Length; j++)
                    {
                        int cr = 9999;
                        if (jtfsS[j] > 5)
                        {
                            cr = GetCCR(jtfsS[j]);
                        }
                        if (i != j && i != cr)
                        {
                            hdsscd[i] = zrxeS[i];
                            res = GetCell(hsc, i, j);
                            // When the raw shares exceed the cap they are scaled proportionally:
                            // cap 100 with shares 80 and 60 (sum 140) gives 57.14 and 42.86, so
                            // the row sums to exactly the cap.
                            if (SumRow(hsc, i) > hdsscd[i])
                            {
                                res = hdsscd[i] * res / SumRow(hsc, i);
                            }
                            syhdsscd[i, j] = res;
                        }
                    }

                }
            }

            List<JqxRow> rList = new List<JqxRow>();

            // A separate pass, so that every payer row of syhdsscd is complete before the column
            // sums count what other payers already cover.
            for (int i = 0; i < cnxhS.Length; i++)
            {
                if (jtfsS[i] == 1)
                {
                    for (int j = 0; j < cnxhS.Length; j++)
                    {
                        double unmet = 0;
                        double sycd = 0;   //剩余债务
                        double extra = 0;   //本次可偿
                        double unmetSum = 0;    //各受偿方未获赔合计
                        int cr = 9999;
                        if (jtfsS[j] > 5)
                        {
                            cr = GetCCR(jtfsS[j]);
                        }
                        if (i != j && i != cr)
                        {
                            res = GetCell(syhdsscd, i, j);
                            // Only a payer whose capped row sums below its cap has leftover cap
                            // (sycd) to hand out; otherwise the capped share is the result.
                            if (hdsscd[i] > SumRow(syhdsscd, i))
                            {
                                sycd = hdsscd[i] - SumRow(syhdsscd, i);
                                // unmet is what payee j is still owed after every payer's capped
                                // share; unmetSum totals that for each payee this payer has a
                                // positive share with.
                                unmet = zeS[j] - SumColumn(syhdsscd, j);
                                unmetSum = SumUnmetOfPayees(syhdsscd, i, zeS);
                                // A leftover smaller than the total unmet is split in proportion
                                // to each payee's unmet amount: sycd 30, unmet 20, unmetSum 40
                                // gives extra 15. Otherwise each payee gets its full unmet amount.
                                if (sycd < unmetSum)
                                {
                                    extra = sycd * unmet / unmetSum;
                                }
                                else
                                {
                                    extra = unmet;
                                }
                                res += extra;
                            }

                            // Every eligible pair is emitted, including pairs whose amount is
                            // zero.
                            rList.Add(new JqxRow
                            {
                                PayerIndex = i,
                                PayeeIndex = j,
                                PayerName = cnxhS[i],
                                PayeeName = cnxhS[j],
                                Amount = res,
                            });
                        }
                    }
                }
            }

            return rList;
        }

        /// <summary>
        /// 读取计算程序结果，简单易用
        /// </summary>
        /// <param name="cnxhS"></param>
        /// <param name="jtfsS"></param>
        /// <param name="zeS"></param>
        /// <param name="zrxeS"></param>
        /// <returns></returns>
        protected string[,] GetJQXCalcResult(string[] cnxhS, int[] jtfsS, double[] zeS, double[] zrxeS)
        {
            // Each output row holds payer name, payee name, amount formatted in the current
            // culture, and payer index; the payee index is not copied.
            List<JqxRow> rList = GetJQXCalcResultNumbers(cnxhS, jtfsS, zeS, zrxeS);
            string[,] rValue = new string[rList.Count, 4];

            for (int i = 0; i < rList.Count; i++)
            {
                rValue[i, 0] = rList[i].PayerName;
                rValue[i, 1] = rList[i].PayeeName;
                rValue[i, 2] = rList[i].Amount.ToString();
                rValue[i, 3] = rList[i].PayerIndex.ToString();
            }

            return rValue;
        }

        #region**********计算程序中的方法**************************************
        /// <summary>
        /// 计算除两个指定位置外的总额
        /// </summary>
        /// <param name="pcArray"></param>
        /// <param name="id"></param>
        /// <param name="id2"></param>
        /// <returns></returns>
        protected double SumExcept(double[] pcArray, int id, int id2)
        {
            double rval = 0;
            // If an excluded index lies outside the array, as the 9999 sentinel does, nothing
            // extra is skipped.
            for (int i = 0; i < pcArray.Length; i++)
            {
                if (i != id && i != id2)
                {
                    rval += pcArray[i];
                }
            }
            return rval;
        }

        /// <summary>
        /// 按行读取该行和，固定第一维，循环第二维
        /// </summary>
        /// <param name="hdsscdjeArray"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        protected double SumRow(double[,] hdsscdjeArray, int id)
        {
            double rval = 0;
            // GetLength(0) is used as the row length, so this relies on the array being square, as
            // every matrix built above is.
            for (int i = 0; i < hdsscdjeArray.GetLength(0); i++)
            {
                rval += hdsscdjeArray[id, i];
            }
            return rval;
        }

        /// <summary>
        /// 读取数组内固定位置数值
        /// </summary>
        protected double GetCell(double[,] pcArray, int id, int id2)
        {
            return pcArray[id, id2];
        }

        /// <summary>
        /// 按列求和，固定第二维，循环第一维
        /// </summary>
        /// <param name="pcArray"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        protected double SumColumn(double[,] pcArray, int id)
        {
            double rval = 0;
            for (int i = 0; i < pcArray.GetLength(0); i++)
            {
                rval += pcArray[i, id];
            }
            return rval;
        }

        /// <summary>
        /// 求总额对应正数的和
        /// </summary>
        protected double SumUnmetOfPayees(double[,] pcArray, int id, double[] totals)
        {
            double rval = 0;
            double payeeTotals = 0;

            // payeeTotals sums totals[j] over payees j ≠ id where row id is positive. rval sums
            // those same payees' column entries over every row, so the difference is what those
            // payees are still owed in total. Example: totals 300 and 200 with columns summing 350
            // gives 150.
            for (int i = 0; i < pcArray.GetLength(0); i++)
            {
                if (i == id)
                {
                    for (int j = 0; j < pcArray.GetLength(0); j++)
                    {
                        if (j != id && pcArray[i, j] > 0)
                        {
                            payeeTotals += totals[j];
                        }
                    }
                }

                for (int j = 0; j < pcArray.GetLength(0); j++)
                {
                    if (j != id && pcArray[id, j] > 0)
                    {
                        rval += pcArray[i, j];
                    }
                }
            }
            rval = payeeTotals - rval;

            return rval;
        }

        /// <summary>
        /// 替身人
        /// </summary>
        protected int GetCCR(int id)
        {
            // Keeps the last decimal digit and subtracts one, e.g. 27 gives 6; a last digit of 0
            // gives -1, which matches no index.
            return id % 10 - 1;
        }
        #endregion

        /// <summary>
        /// One payer–payee result; Amount is the capped share plus any leftover assigned to this
        /// payee.
        /// </summary>
        protected class JqxRow {
            public int PayerIndex { get; set; }
            public int PayeeIndex { get; set; }
            public string PayerName { get; set; }
            public string PayeeName { get; set; }

            /// <summary>
            /// 压力
            /// </summary>
            public double Amount { get; set; }
        }
    }
}
