/*
 * Starts the payment service when the host starts: StartAsync awaits its initialization and logs
 * whether it succeeded, and stopping does nothing.
 */
using System.Threading;
using System.Threading.Tasks;

using draveza.service.payment.Infrastructure.Logging;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Services;

using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace draveza.service.payment
{
    public class InitializeHostedService : IHostedService
    {
        private readonly IPaymentService _paymentService;
        private readonly ILogger _logger;
        
        public InitializeHostedService(
            ILogger<InitializeHostedService> logger, IPaymentService paymentService)
        {
            _paymentService = paymentService;
            _logger = logger;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // Only the returned flag is logged; an exception from initialization propagates to the
            // host.
            var initialized = await _paymentService.InitializeAsync();
            
            _logger.LogInitializingPayment(initialized);
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
