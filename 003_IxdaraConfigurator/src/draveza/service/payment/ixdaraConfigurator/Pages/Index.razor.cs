/*
 * Renders the configuration page by hand with a RenderTreeBuilder and handles its save. On
 * initialization it loads the configuration and edits its first merchant entry; until then only a
 * loading message is shown. The form is bound to that entry, so its data annotations are
 * validated, and only a valid submit reaches the handler. The handler fills in derived fields,
 * stamps today's date, saves through the service and reports the outcome in a browser alert.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using IxdaraConfigurator.Data;

namespace draveza.service.payment.ixdaraConfigurator.Pages
{
    public partial class Index
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h1>Ixdara Configurator</h1>");

            // The first render can happen while OnInitializedAsync is still awaiting. Blazor
            // renders again once it finishes, and the form then appears.
            if (ixdara == null)
            {
                builder.AddMarkupContent(1, "<p><em>Loading...</em></p>");
                return;
            }

            builder.OpenComponent<EditForm>(2);
            builder.AddAttribute(3, "Model", merchant);
            builder.AddAttribute(4, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmit));
            // The EditContext argument is unused; the form body always reads the page's merchant
            // field.
            builder.AddAttribute(5, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder => BuildFormContent(formBuilder)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Sequence numbers are fixed literals so the diff can match frames between renders. Each
        /// text input gets one number here and opens its own region, so the numbers inside
        /// BuildTextInput do not clash with these.
        /// </summary>
        private void BuildFormContent(RenderTreeBuilder builder)
        {
            var model = merchant!;

            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "card");
            builder.AddMarkupContent(3, "<h5 class=\"card-header\">\n        Contract informations\n      </h5>");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "card-body");
            BuildTextInput(builder, 6, "ilotInput", "Ilot", "Ilot", model.NumIlot, value => model.NumIlot = value, () => model.NumIlot);
            // IdStation is an int, so T is int and the binder converts the typed text to int
            // through BindConverter.
            BuildTextInput(builder, 7, "stationInput", "Station", "Station", model.IdStation, value => model.IdStation = value, () => model.IdStation);
            BuildTextInput(builder, 8, "signatureInput", "Signature", "Signature", model.Signature, value => model.Signature = value, () => model.Signature);
            // The field is read-only in the browser, and the handler overwrites this date with
            // today's date on every save.
            BuildTextInput(builder, 9, "dateInput", "Installation Date", "dd/MM/yy", model.InstallationDate, value => model.InstallationDate = value, () => model.InstallationDate, readOnly: true);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(10, "<br>");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "card");
            builder.AddMarkupContent(13, "<h5 class=\"card-header\">\n        Server informations\n      </h5>");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "card-body");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "container");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "row");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "col");
            BuildTextInput(builder, 22, "primaryIpInput", "Primary IP", "ip address", model.ServerIpAddressPrimary, value => model.ServerIpAddressPrimary = value, () => model.ServerIpAddressPrimary);
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "col");
            BuildTextInput(builder, 25, "primaryPortInput", "Primary Port", "port", model.ServerPortPrimary, value => model.ServerPortPrimary = value, () => model.ServerPortPrimary);
            builder.CloseElement();

            // A full-width empty column forces the secondary server fields onto a new row of the
            // grid.
            builder.AddMarkupContent(26, "<div class=\"w-100\"></div>");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "col");
            BuildTextInput(builder, 29, "secondaryIpInput", "Secondary IP", "ip address", model.ServerIpAddressSecondary, value => model.ServerIpAddressSecondary = value, () => model.ServerIpAddressSecondary);
            builder.CloseElement();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "col");
            BuildTextInput(builder, 32, "secondaryPortInput", "Secondary Port", "port", model.ServerPortSecondary, value => model.ServerPortSecondary = value, () => model.ServerPortSecondary);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(33, "<br>\n\n    <br>\n    ");
            builder.AddMarkupContent(34, "<button type=\"submit\" class=\"btn btn-primary\">Save</button>");
        }

        /// <summary>
        /// The method is generic over the field type so string and int properties share one
        /// builder. The field expression tells ValidationMessage which model property's errors to
        /// show.
        /// </summary>
        private void BuildTextInput<T>(RenderTreeBuilder builder, int sequence, string id, string label, string placeholder, T value, Action<T> setValue, Expression<Func<T>> field, bool readOnly = false)
        {
            // A region starts a new sequence space, so the numbers 0 to 12 below only need to be
            // unique within each call.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-group");
            builder.AddMarkupContent(2, $"<label for=\"{id}\">{label}</label>\n          ");
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "type", "text");
            builder.AddAttribute(5, "class", "form-control");
            builder.AddAttribute(6, "id", id);
            builder.AddAttribute(7, "placeholder", placeholder);
            if (readOnly)
            {
                // Adds readonly as a valueless boolean attribute; when readOnly is false, this
                // frame is absent.
                builder.AddAttribute(8, "readonly");
            }
            // The value attribute, the onchange binder and SetUpdatesAttributeName together do
            // what @bind does. The text is formatted into the input, a change event passes the
            // converted value to setValue, and the renderer knows that the event updates the value
            // attribute.
            builder.AddAttribute(9, "value", BindConverter.FormatValue(value));
            builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenComponent<ValidationMessage<T>>(11);
            builder.AddAttribute(12, "For", field);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        protected override async Task OnInitializedAsync()
        {
            ixdara = await IxdaraService.GetIxdaraDataAsync();
            // First throws if the list is null or empty.
            merchant = ixdara.MerchantParams!.First();

            // This date is only for display, because submit replaces it.
            if (String.IsNullOrEmpty(merchant.InstallationDate))
            {
                merchant.InstallationDate = DateTime.Now.ToString("dd/MM/yy");
            }
        }

        /// <summary>
        /// Runs only after DataAnnotationsValidator passes. The date is stamped before the save
        /// because the signature check includes it, so the entered signature must be computed for
        /// today's date in dd/MM/yy form.
        /// </summary>
        private async Task HandleValidSubmit()
        {
            // The refund limits always mirror the amount limits: MinAmount 100 and MaxAmount 5000
            // give MinRefund 100 and MaxRefund 5000.
            merchant!.MinRefund = merchant.MinAmount;
            merchant!.MaxRefund = merchant.MaxAmount;
            merchant!.InstallationDate = DateTime.Now.ToString("dd/MM/yy");

            // The whole configuration is saved, including the global block and any further
            // merchant entries exactly as they were loaded.
            var result = await IxdaraService.SaveIxdaraDataAsync(ixdara!);

            string resultMsg = string.Empty;
            switch (result)
            {
                case SaveResult.Success:
                    resultMsg = "Configuration has been saved successfully";
                    break;
                case SaveResult.BadSignature:
                    resultMsg = "Invalid signature";
                    break;
                case SaveResult.CantWriteFile:
                    resultMsg = "Can't save file on disk";
                    break;
                default:
                    resultMsg = "Unknown error";
                    break;
            }

            // Shows the message through JS interop with the browser's alert function.
            await jsRuntime!.InvokeVoidAsync("alert", resultMsg);
        }
    }
}
