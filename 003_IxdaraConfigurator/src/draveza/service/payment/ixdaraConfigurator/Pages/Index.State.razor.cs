/*
 * Holds the Index page's state: the loaded configuration, its first merchant entry under edit, and
 * the JS runtime used for alerts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using IxdaraConfigurator.Data;

namespace draveza.service.payment.ixdaraConfigurator.Pages
{
    [Route("/")]
    public partial class Index : ComponentBase
    {
        private IxdaraData? ixdara;
        private MerchantParamsData? merchant;

        [Inject]
        private IJSRuntime? jsRuntime { get; set; }

    }
}
