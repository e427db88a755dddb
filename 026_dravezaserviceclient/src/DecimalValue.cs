/*
 * Converts between decimal and the two-field proto form: whole units plus billionths, both
 * carrying the same sign.
 */
using System;

namespace Draveza.Protos.CustomTypes
{
    /// <summary>
    /// Conversions between the proto DecimalValue (units + nanos) and System.Decimal.
    /// </summary>
    public partial class DecimalValue
    {
        private const decimal NanoFactor = 1_000_000_000;

        public DecimalValue(long units, int nanos)
        {
            Units = units;
            Nanos = nanos;
        }

        public static implicit operator decimal(DecimalValue value)
        {
            // A null message reads as 0; units 1 with nanos 500000000 gives 1.5.
            return value is null ? 0m : value.Units + value.Nanos / NanoFactor;
        }

        public static implicit operator DecimalValue(decimal value)
        {
            // ToInt64 truncates toward zero, so -1.25 gives units -1 and nanos -250000000. ToInt32
            // drops any digits past the ninth decimal.
            var units = decimal.ToInt64(value);
            var nanos = decimal.ToInt32((value - units) * NanoFactor);
            return new DecimalValue(units, nanos);
        }
    }
}
