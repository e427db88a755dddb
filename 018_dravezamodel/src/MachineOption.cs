/*
 * One option chosen for a machine cycle, with its name and a decimal price.
 */
namespace draveza.model
{
    public class MachineOption
    {
        public string OptionName { get; set; }
        public decimal OptionPrice { get; set; }
    }
}
