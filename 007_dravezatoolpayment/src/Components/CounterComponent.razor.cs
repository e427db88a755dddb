/*
 * Renders one counter as nested row and column divs around a paragraph that reads the counter's
 * type, " : " and its amount. CurrentCounter is set by the parent list, which passes each Counter
 * in as a component attribute, and it must be non-null because both of its members are read
 * directly.
 */
using draveza.service.client;
using draveza.tool.payment.Model;
using draveza.tool.payment.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;

namespace draveza.tool.payment.Components
{
    public class CounterComponent : CounterBase
    {
        private const string ScopeAttribute = "b-hqhidlsy96";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The same ScopeAttribute constant is added to all three elements. The fixed sequence
            // numbers 0 to 11 let the renderer match frames between renders.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.AddAttribute(2, ScopeAttribute);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col");
            builder.AddAttribute(5, ScopeAttribute);

            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "counterText");
            builder.AddAttribute(8, ScopeAttribute);
            builder.AddContent(9, CurrentCounter.Type);
            builder.AddContent(10, " : ");
            builder.AddContent(11, CurrentCounter.Amount);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
