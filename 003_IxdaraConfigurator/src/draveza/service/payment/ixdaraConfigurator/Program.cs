using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace draveza.service.payment.ixdaraConfigurator
{
    /// <summary>
    /// Hosts the configurator page, which edits {DRAVEZA_ROOT}/configuration/services/payment/payment-device-ixdara.json.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddRazorComponents().AddInteractiveServerComponents();

            var app = builder.Build();
            app.UseAntiforgery();
            app.MapStaticAssets();
            app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
            app.Run();
        }
    }
}
