using System.Collections.Generic;
using System.Text.Json;

namespace draveza.model
{
    /// <summary>
    /// JSON representation of the datas stored in the temporary buffer file
    /// </summary>
    public class StatisticsData
    {
        /// <summary>
        /// Datetime format used trough the all file
        /// </summary>
        public const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// List of transactions in the buffer
        /// </summary>
        public List<StatisticsTransaction> Transactions { get; set; }

        public StatisticsData()
        {
            // Starts empty so transactions can be appended and serialized without a null check.
            Transactions = new List<StatisticsTransaction>();
        }

        /// <summary>
        /// Serializes the whole buffer, transactions included, with default System.Text.Json
        /// options.
        /// </summary>
        public override string ToString() => JsonSerializer.Serialize(this);
    }
}
