/*
 * Turns a decimal amount into Chinese uppercase currency text by pushing characters onto a
 * Stack<char> from the end of the text backwards, so the built string reads in reverse push order.
 * DecimalFormatter rounds to cents and calls GetFractionStack for the cent digits. It then calls
 * GetIntegerStack, which handles the integer part four digits at a time, lowest group first, and
 * takes group markers from a position counter.
 */
using System;
using System.Collections.Generic;

namespace JALRINOR.Core.Api.Elvito.Helpers
{
    /// <summary>
    /// RMB数字List转换类
    /// </summary>
    public class ConvertRMB
    {
        /// <summary>
        /// 数字：零壹贰叁肆伍陆柒捌玖
        /// </summary>
        private static readonly string DigitText = "零壹贰叁肆伍陆柒捌玖";
        /// <summary>
        /// 进制：元拾佰仟万亿兆京垓秭穰
        /// </summary>
        private static readonly string PositionText = "元拾佰仟万亿兆京垓秭穰";
        /// <summary>
        /// 附加信息："分角整负"
        /// </summary>
        private static readonly string OtherText = "分角整负";

        /// <summary>
        /// 获取小数字符串
        /// </summary>
        /// <param name="num"></param>
        private static void GetFractionStack(int num, Stack<char> stack)
        {
            // num is 0–99: the tens digit counts ten-cent units and the units digit counts cents;
            // a zero digit is left out, so 5 yields only the cent pair.
            var jiao = Math.DivRem(num, 10, out int fen);
                    
            if (fen != 0)
            {
                stack.Push(OtherText[0]);
                stack.Push(DigitText[fen]);
            }

            if (jiao != 0)
            {
                stack.Push(OtherText[1]);
                stack.Push(DigitText[jiao]);
            }
        }

        /// <summary>
        /// 获取整数字符串
        /// </summary>
        /// <param name="num"></param>
        /// <param name="stack"></param>
        private static void GetIntegerStack(decimal num, int position, Stack<char> stack)
        {
            int digit = 0;
            if (num < 10000)
            {
                int numInt = decimal.ToInt32(num);
                for (int i = 0; i < 4; i++)
                {
                    // begin is true when the lower digit was zero, and digit starting at 0 makes
                    // it true for the units. Zero runs collapse to one zero character and trailing
                    // zeros add none: 1005 pushes 5, one zero, the thousands marker, then 1.
                    bool begin = digit == 0;
                    numInt = Math.DivRem(numInt, 10, out digit);
                    if (digit != 0)
                    {
                        if (i > 0)
                        {
                            stack.Push(PositionText[i]);
                        }
                    }
                    else if (begin)
                    {
                        if (numInt == 0)
                        {
                            break;
                        }
                        continue;
                    }
                    stack.Push(DigitText[digit]);
                }
            }
            else
            {
                GetIntegerStack(decimal.Remainder(num, 10000), position, stack);
                int i = -1;
                int j = 4;
                // The marker index is 4 plus the lowest set bit of position: 1 gives 4, 2 gives 5,
                // 3 gives 4 again, 4 gives 6.
                do
                {
                    i++;
                }
                while ((position & (1 << i)) == 0);
                i += j;
                // Pops markers left on top by lower groups that were empty; for 100000000 the
                // first marker is removed before the next is pushed.
                while (stack.Peek() == PositionText[j++])
                {
                    stack.Pop();
                }
                stack.Push(PositionText[i]);
                GetIntegerStack(decimal.Divide(num, 10000), position + 1, stack);
            }
        }

        /// <summary>
        /// 获取转换数据
        /// </summary>
        /// <param name="input">要转换的数值</param>
        /// <returns></returns>
        public static string DecimalFormatter(decimal input)
        {
            Stack<char> stack = new Stack<char>(60);
            bool isNegative = input < 0;
            // Adding 0.005 and then truncating rounds half up to cents: 2.345 gives fraction 35.
            input = (isNegative ? -input : input) + 0.005m;
            decimal integer = decimal.Truncate(input);
            int fraction = decimal.ToInt32((input - integer) * 100);
            if (fraction == 0)
            {
                stack.Push(OtherText[2]);
            }
            else
            {
                GetFractionStack(fraction, stack);
            }
            if (integer != 0)
            {
                stack.Push(PositionText[0]);
                GetIntegerStack(integer, 1, stack);
                // A group under 1000 pushes a leading zero for the gap; for the highest group that
                // zero is dropped, so 5 reads as the digit and unit only.
                if (stack.Peek() == DigitText[0])
                {
                    stack.Pop();
                }
            }
            else if (fraction == 0)
            {
                stack.Push(PositionText[0]);
                stack.Push(DigitText[0]);
            }
            if (isNegative)
            {
                stack.Push(OtherText[3]);
            }
            return new string(stack.ToArray() );
        }
    }
}
