/*
 * Exact rational arithmetic on BigInteger. Every Fraction is kept with a positive denominator and
 * in lowest terms, and addition works through the least common multiple of the denominators.
 * Program sums 1/2, 1/3 and 1/6 as a demonstration.
 */
using System;
using System.Linq;
using System.Numerics;

namespace JALRINOR.Core.Api.Elvito.Helpers
{
    public class Fraction
    {
        public BigInteger Numerator { get; private set; }

        public BigInteger Denominator { get; private set; }

        public Fraction(BigInteger numerator, BigInteger denominator)
        {
            if (denominator == 0)
            {
                throw new ArgumentException("分母不能为零");
            }

            // Moving the sign to the numerator keeps the denominator positive, which Simplify and
            // LCM rely on.
            if (denominator < 0)
            {
                numerator = -numerator;
                denominator = -denominator;
            }

            Numerator = numerator;
            Denominator = denominator;

            Simplify();
        }

        private void Simplify()
        {
            // A zero numerator gives divisor equal to the denominator, so 0/5 becomes 0/1.
            var divisor = BigInteger.GreatestCommonDivisor(BigInteger.Abs(Numerator), Denominator);

            Numerator /= divisor;
            Denominator /= divisor;
        }

        public static Fraction operator +(Fraction a, Fraction b)
        {
            var lcm = LCM(a.Denominator, b.Denominator);

            // Example: 1/2 + 1/3 uses lcm 6, giving (3 + 2)/6 = 5/6; adding 1/6 gives 6/6, reduced
            // to 1 and printed without a slash.
            return new Fraction(a.Numerator * (lcm / a.Denominator) + b.Numerator * (lcm / b.Denominator), lcm);
        }

        private static BigInteger LCM(BigInteger a, BigInteger b)
        {
            return a * b / BigInteger.GreatestCommonDivisor(a, b);
        }

        public override string ToString()
        {
            return Denominator == 1 ? Numerator.ToString() : $"{Numerator}/{Denominator}";
        }
    }

    internal class Program
    {
        private static void Main()
        {
            var nums = new[] { 2, 3, 6 };
            var expressionText = string.Join(" + ", nums.Select(i => $"1/{i}"));
            var result = new Fraction(0, 1);

            foreach (var num in nums)
            {
                var fraction = new Fraction(1, num);

                result += fraction;
            }


            Console.WriteLine("表达式: " + expressionText);
            Console.WriteLine($"计算结果: {result}");

        }
    }
}
