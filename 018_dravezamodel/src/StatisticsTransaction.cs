using System;
using System.Collections.Generic;
using System.Text.Json;

namespace draveza.model
{
    /// <summary>
    /// JSON representation of datas stored in the temporary buffer file
    /// </summary>
    public class StatisticsTransaction
    {
        /// <summary>
        /// Unique ID of the transaction
        /// </summary>
        public string TransactionId { get; set; }

        /// <summary>
        /// Current transaction date/time interval
        /// </summary>
        public DateTime DateTime { get; set; }

        /// <summary>
        /// Name of the ID of the launderette
        /// </summary>
        public string LaundryName { get; set; }

        /// <summary>
        /// New ID of the launderette
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Machine type
        /// </summary>
        public MachineType Type { get; set; }

        public decimal TotalPrice { get; set; }
        public decimal PayedPrice { get; set; }
        public string PromotionCode { get; set; }
        /// <summary>
        /// Held as text, unlike the decimal price fields above it.
        /// </summary>
        public string PromotionAmount { get; set; }
        public string ProgramId { get; set; }
        public string Temperature { get; set; }
        public string Duration { get; set; }
        public bool ReceiptReclaimed { get; set; }
        public string ReceiptType { get; set; }

        public List<MachineOption> Options { get; set; }
        public List<MoneyDetails> MoneyDetails { get; set; }
        public OptinType Optin { get; set; }
        /// <summary>
        /// ExitStatus has no string converter, so it is written as a number, 0 for Success.
        /// </summary>
        public ExitStatus Status { get; set; }

        /// <summary>
        /// Options, MoneyDetails and Optin are null unless set, and are then written as null.
        /// </summary>
        public override string ToString() => JsonSerializer.Serialize(this);
    }
}
