/*
 * Builds a collapsible Radzen panel with a fixed "Counter" title in its header and a body chosen
 * from shared binding state at render time. When the gRPC link is marked alive, the body shows
 * TotalAmount and one CounterComponent for each entry in Counters. Otherwise it shows a single
 * prompt to connect to the payment service. BindedData, TotalAmount and Counters come from
 * CountersBase, so this class only lays out the markup.
 */
using draveza.service.client;
using draveza.tool.payment.Model;
using draveza.tool.payment.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Radzen.Blazor;

namespace draveza.tool.payment.Components
{
	public class Counters : CountersBase
	{
		private const string ScopeAttribute = "b-nhtal32lh7";

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Header and body are passed as render fragments that the panel invokes when it draws
			// itself. Each fragment gets its own builder, so its sequence numbers are separate
			// from those of the outer builder.
			RenderFragment header = headerBuilder =>
			{
				headerBuilder.AddMarkupContent(3, "<div class=\"row\" b-nhtal32lh7><div class=\"col\" b-nhtal32lh7><div class=\"section-title\" b-nhtal32lh7><h5 class=\"section-title-text\" b-nhtal32lh7>Counter</h5></div></div></div>");
			};

			RenderFragment content = contentBuilder =>
			{
				contentBuilder.OpenElement(5, "div");
				contentBuilder.AddAttribute(6, "class", "card-body");
				contentBuilder.AddAttribute(7, ScopeAttribute);

				contentBuilder.OpenElement(8, "div");
				contentBuilder.AddAttribute(9, "class", "form-group container");
				contentBuilder.AddAttribute(10, ScopeAttribute);

				// The flag is read only when the body renders, so switching between the two
				// branches needs a later re-render.
				if (BindedData.IsGrpcAlive)
				{
					contentBuilder.OpenElement(11, "div");
					contentBuilder.AddAttribute(12, "class", "row");
					contentBuilder.AddAttribute(13, ScopeAttribute);
					contentBuilder.OpenElement(14, "div");
					contentBuilder.AddAttribute(15, "class", "col");
					contentBuilder.AddAttribute(16, ScopeAttribute);
					contentBuilder.AddContent(17, "Current Amount : ");
					contentBuilder.AddContent(18, TotalAmount);
					contentBuilder.CloseElement();
					contentBuilder.CloseElement();

					contentBuilder.AddMarkupContent(19, "\n                    ");

					contentBuilder.OpenElement(20, "div");
					contentBuilder.AddAttribute(21, "class", "row");
					contentBuilder.AddAttribute(22, ScopeAttribute);
					contentBuilder.OpenElement(23, "div");
					contentBuilder.AddAttribute(24, "class", "col counter-list");
					contentBuilder.AddAttribute(25, ScopeAttribute);
					// Every child uses sequence 26 and has no key, so children are matched by
					// position between renders. An empty Counters list leaves the column empty.
					foreach (Counter counter in this.Counters)
					{
						contentBuilder.OpenComponent<CounterComponent>(26);
						contentBuilder.AddAttribute(27, "CurrentCounter", counter);
						contentBuilder.CloseComponent();
					}
					contentBuilder.CloseElement();
					contentBuilder.CloseElement();
				}
				else
				{
					contentBuilder.AddMarkupContent(28, "<div class=\"row\" b-nhtal32lh7><div class=\"col\" b-nhtal32lh7>Connect to payment service to see counters</div></div>");
				}

				contentBuilder.CloseElement();
				contentBuilder.CloseElement();
			};

			builder.OpenComponent<RadzenPanel>(0);
			builder.AddAttribute(1, "AllowCollapse", true);
			builder.AddAttribute(2, "HeaderTemplate", header);
			builder.AddAttribute(4, "ChildContent", content);
			builder.CloseComponent();
		}
	}
}
