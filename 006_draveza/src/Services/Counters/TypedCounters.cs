/*
 * Holds one amount per payment type in a list. It serves as the counters read from and written to
 * the counter file, and as in-memory session and running totals. Lookups use the first entry of a
 * type, and setting a missing type appends a new entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using draveza.service.payment.device;

namespace Services.Counters
{
    public class TypedCounters
    {
        /// <summary>
        /// The public setter lets JsonSerializer assign the list read from the file.
        /// </summary>
        public IList<TypedCounter> Counters { get; set; } = new List<TypedCounter>();

        /// <summary>
        /// Sums every entry, including any duplicates of a type; an empty list gives 0.
        /// </summary>
        public decimal TotalAmount => Counters.Sum(c => c.Amount);

        public override string ToString()
        {
            var builder = new StringBuilder();

            foreach (var counter in Counters)
            {
                builder.Append(counter.Type)
                    .Append('=')
                    .Append(counter.Amount)
                    .Append(Environment.NewLine);
            }
            
            builder.Append("Total=").Append(TotalAmount);
            
            return builder.ToString();
        }
        
        /// <summary>
        /// Returns 0 for a type that has no entry.
        /// </summary>
        public decimal GetAmount(PaymentType type)
        {
            var amount = 0M;
            
            var counter = Counters.FirstOrDefault(c => c.Type == type);

            if (counter != null)
            {
                amount = counter.Amount;
            }

            return amount;
        }

        public void SetAmount(PaymentType type, decimal amount)
        {
            var counter = Counters.FirstOrDefault(c => c.Type == type);

            if (counter == null)
            {
                counter = new TypedCounter
                {
                    Type = type,
                    Amount = amount
                };
                
                Counters.Add(counter);
            }
            else
            {
                counter.Amount = amount;
            }
        }
    }
}
