/*
 * Declares a shared state contract for payment tooling: gRPC connection, availability and liveness
 * flags, the selected payment devices, the most recently selected device and the current payment
 * status. Each of these six properties has a matching event whose delegate carries a value of that
 * property's type, so consumers can subscribe to changes.
 */
using draveza.tool.payment.Model;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace draveza.tool.payment.Services
{
    public interface IBindedData
    {
        bool IsGrpcConnected { get; set; }
        bool IsGrpcAvailable { get; set; }
        bool IsGrpcAlive { get; set; }
        /// <summary>
        /// Both setter replacement and in-place edits matter here, since the collection raises its
        /// own change notifications apart from OnSelectedDeviceChange.
        /// </summary>
        ObservableCollection<PaymentDevice> SelectedDevices { get; set; }
        PaymentDevice LastSelectedDevice { get; set; }
        draveza.model.Payment.EPaymentStatus PaymentStatus { get; set; }
        public event OnGrpcConnectionChangeHandler OnGrpcConnectionChange;
        public event OnGrpcAvailabilityChangeHandler OnGrpcAvailabilityChange;
        public event OnGrpcAliveChangeHandler OnGrpcAliveChange;
        public event OnSelectedDeviceChangeHandler OnSelectedDeviceChange;
        public event OnLastSelectedDeviceChangeHandler OnLastSelectedDeviceChange;
        public event OnPaymentStatusChangeHandler OnPaymentStatusChange;
        public delegate void OnGrpcConnectionChangeHandler(bool connected);
        public delegate void OnGrpcAvailabilityChangeHandler(bool available);
        public delegate void OnGrpcAliveChangeHandler(bool isAlive);
        /// <summary>
        /// Takes IList rather than ObservableCollection, so handlers see the selection only as a
        /// plain list.
        /// </summary>
        public delegate void OnSelectedDeviceChangeHandler(IList<PaymentDevice> selectedDevices);
        public delegate void OnLastSelectedDeviceChangeHandler(PaymentDevice selectedDevice);
        public delegate void OnPaymentStatusChangeHandler(draveza.model.Payment.EPaymentStatus status);
    }
}
