using draveza.model;
using draveza.model.Payment;
using draveza.tool.payment.Model;
using draveza.tool.payment.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using System.Linq.Expressions;
using System.Timers;

namespace draveza.tool.payment.Components
{
    public partial class PaymentSession : PaymentSessionBase
    {
    }
}
