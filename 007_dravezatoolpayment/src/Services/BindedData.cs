/*
 * Holds the page state that components share: the gRPC connection, availability and liveness
 * flags, the selected devices, the last selected device and the payment status. Each property
 * stores its value and then raises its event with that value, so a subscriber such as CountersBase
 * can read it either from the argument or from the property.
 */
using System.Collections.ObjectModel;
using draveza.model.Payment;
using draveza.tool.payment.Model;

namespace draveza.tool.payment.Services
{
    /// <summary>
    /// Each setter raises its event, every time it is set; PaymentStatus only when it changes.
    /// </summary>
    public class BindedData : IBindedData
    {
        private bool _isGrpcConnected;
        private bool _isGrpcAvailable;
        private bool _isGrpcAlive;
        /// <summary>
        /// Starts empty, so readers never get null before a set. Adding or removing items raises no
        /// OnSelectedDeviceChange; only replacing the whole collection does.
        /// </summary>
        private ObservableCollection<PaymentDevice> _selectedDevices = new ObservableCollection<PaymentDevice>();
        private PaymentDevice _lastSelectedDevice;
        /// <summary>
        /// Starts at the enum's default value, so a first set to that same value raises nothing.
        /// </summary>
        private EPaymentStatus _paymentStatus;

        public event IBindedData.OnGrpcConnectionChangeHandler OnGrpcConnectionChange;
        public event IBindedData.OnGrpcAvailabilityChangeHandler OnGrpcAvailabilityChange;
        public event IBindedData.OnGrpcAliveChangeHandler OnGrpcAliveChange;
        public event IBindedData.OnSelectedDeviceChangeHandler OnSelectedDeviceChange;
        public event IBindedData.OnLastSelectedDeviceChangeHandler OnLastSelectedDeviceChange;
        public event IBindedData.OnPaymentStatusChangeHandler OnPaymentStatusChange;

        public bool IsGrpcConnected
        {
            get => _isGrpcConnected;
            set { _isGrpcConnected = value; OnGrpcConnectionChange?.Invoke(value); }
        }

        public bool IsGrpcAvailable
        {
            get => _isGrpcAvailable;
            set { _isGrpcAvailable = value; OnGrpcAvailabilityChange?.Invoke(value); }
        }

        public bool IsGrpcAlive
        {
            get => _isGrpcAlive;
            // Raised even when the value is unchanged: each true makes CountersBase fetch the
            // counters again.
            set { _isGrpcAlive = value; OnGrpcAliveChange?.Invoke(value); }
        }

        public ObservableCollection<PaymentDevice> SelectedDevices
        {
            get => _selectedDevices;
            set { _selectedDevices = value; OnSelectedDeviceChange?.Invoke(value); }
        }

        public PaymentDevice LastSelectedDevice
        {
            get => _lastSelectedDevice;
            set { _lastSelectedDevice = value; OnLastSelectedDeviceChange?.Invoke(value); }
        }

        /// <summary>
        /// The same status comes back from GetStatus and from the status stream; only a change is
        /// passed on.
        /// </summary>
        public EPaymentStatus PaymentStatus
        {
            get => _paymentStatus;
            set
            {
                if (_paymentStatus == value) return;
                _paymentStatus = value;
                OnPaymentStatusChange?.Invoke(value);
            }
        }
    }
}
