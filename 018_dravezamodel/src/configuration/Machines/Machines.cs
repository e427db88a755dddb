/*
 * Program catalogue: each machine has an id, model, type and programs, and each program has an id,
 * temperature, price and add-ons.
 */
using System.Collections.Generic;

namespace draveza.model.configuration.Machines
{
    public class Machine
    {
        public string Id { get; set; }
        public string Model { get; set; }
        public MachineType Type { get; set; }
        public List<Program> Programs { get; set; }
    }

    public class Program
    {
        public string Id { get; set; }
        public string Temperature { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Each list entry is its own string-to-decimal map.
        /// </summary>
        public List<Dictionary<string, decimal>> AddOns { get; set; }
    }
}
