/*
 * Razor component base with a single input, CurrentCounter, which a parent sets as a component
 * parameter.
 */
using draveza.tool.payment.Model;
using Microsoft.AspNetCore.Components;

namespace draveza.tool.payment.Components
{
    public class CounterBase : ComponentBase
    {
        [Parameter]
        public Counter CurrentCounter { get; set; }
    }
}
