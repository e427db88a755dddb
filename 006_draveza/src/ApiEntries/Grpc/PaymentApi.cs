/*
 * Exposes a payment service as a gRPC service. Each unary call forwards to the injected
 * IPaymentService, casting enums between the proto types and the device types and wrapping the
 * result in a reply message. Each of the four streaming Listen methods subscribes a private
 * handler to a service event. That handler stores the event data under a lock and signals an
 * AutoResetEvent, and the Listen loop wakes, copies and clears the data, and writes it to the
 * response stream until the call is cancelled. Money, message and refusal events each keep only
 * one pending value in shared fields, while status changes go through a queue so that none are
 * dropped.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Draveza.Protos.CustomTypes;
using Device = draveza.service.payment.device;
using draveza.service.payment.Infrastructure.Logging;
using Draveza.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ApiEntries.Grpc
{
    /// <summary>
    /// Implements IDisposable only to release the four wait handles that connect event handlers to
    /// their Listen loops.
    /// </summary>
    public class PaymentApi : ServicePayment.ServicePaymentBase, IDisposable
    {
        private readonly Services.IPaymentService _payment;

        /// <summary>
        /// Each handle links one event handler to one Listen loop and starts unsignaled. As an
        /// AutoResetEvent, a successful WaitOne consumes the signal.
        /// </summary>
        private readonly AutoResetEvent _arMoneyInserted = new AutoResetEvent(false);
        private readonly AutoResetEvent _arStatusChanged = new AutoResetEvent(false);
        private readonly AutoResetEvent _arMessageReceived = new AutoResetEvent(false);
        private readonly AutoResetEvent _arPaymentRefusedReceived = new AutoResetEvent(false);
        /// <summary>
        /// Assigned in the constructor and taken by both OnStatusChanged and ListenStatusChanged
        /// around every access to StatusQueue.
        /// </summary>
        private readonly object _statusQueueLock;
        /// <summary>
        /// Guards the insertion, refusal and message fields below, which an event handler sets and
        /// a Listen loop reads and clears on different threads.
        /// </summary>
        private readonly object _currentEventLock = new object();

        /// <summary>
        /// Keeps every status change in arrival order until ListenStatusChanged drains it, so a
        /// burst of changes between two wakeups is still sent in full.
        /// </summary>
        private Queue<Device.PaymentStatus> StatusQueue { get; }

        /// <summary>
        /// Holds a single pending insertion, so a later OnMoneyInserted call replaces values that
        /// ListenMoneyInserted has not yet read. OnPaymentRefused writes these same three fields.
        /// </summary>
        private decimal _currentInsertedAmount;
        private Device.PaymentType _currentInsertedPaymentType;
        private string _currentInsertedDeviceId;

        /// <summary>
        /// Holds the single pending device message written by OnMessageReceived and read by
        /// ListenMessageReceived.
        /// </summary>
        private Device.PaymentType _currentMessagePaymentType;
        private string _currentMessageDeviceId;
        private string _currentMessage;
        /// <summary>
        /// Written only by OnPaymentRefused and sent by ListenPaymentRefused alongside the shared
        /// device id and payment type.
        /// </summary>
        private int _currentRefusedStatus;

        private readonly ILogger<PaymentApi> _logger;

        private Guid _guid;

        private bool _disposedValue;

        public PaymentApi(Services.IPaymentService payment, ILogger<PaymentApi> logger)
        {
            // The logger is assigned before the try block so that the catch below can use it.
            _logger = logger;
            try
            {
                _payment = payment;
                _statusQueueLock = new object();
                StatusQueue = new Queue<Device.PaymentStatus>();
                _guid = Guid.NewGuid();
            }
            catch (Exception e)
            {
                _logger.LogGenericError("Error ctor paymentService", e);
            }
        }

        /// <summary>
        /// Returns true without calling the payment service, so the reply shows only that this gRPC
        /// endpoint answers.
        /// </summary>
        public async override Task<PaymentBoolMessage> IsAlive(Empty request, ServerCallContext context)
        {
            return await Task.FromResult(new PaymentBoolMessage() { Data = true });
        }

        public async override Task<PaymentBoolMessage> IsAvailable(Empty request, ServerCallContext context)
        {
            var message = new PaymentBoolMessage();
            message.Data = await _payment.IsAvailableAsync();
            return message;
        }

        public async override Task<PaymentBoolMessage> OpenSession(PaymentOpenResumeMessage request, ServerCallContext context)
        {
            var message = new PaymentBoolMessage();
            // Each proto payment type is cast to the device enum by its numeric value, so the two
            // enums must keep matching numbers.
            var result = await _payment.OpenSessionAsync(request.Amount, request.PaymentTypes
                .Select(paymentType => (Device.PaymentType)paymentType)
                .ToList());
            message.Data = result;
            return message;
        }

        public async override Task<PaymentBoolMessage> CloseSession(Empty request, ServerCallContext context)
        {
            var message = new PaymentBoolMessage();
            message.Data = await _payment.CloseSessionAsync();
            return message;
        }

        public async override Task<PaymentBoolMessage> SuspendSession(Empty request, ServerCallContext context)
        {
            var message = new PaymentBoolMessage();
            message.Data = await _payment.SuspendSessionAsync();
            return message;
        }

        public async override Task<PaymentBoolMessage> ForceOneInitialization(PaymentType request, ServerCallContext context)
        {
            var message = new PaymentBoolMessage();
            // The value is cast by number to the device enum, with the same matching-number rule
            // as OpenSession.
            message.Data = await _payment.ForceOneInitializationAsync((Device.PaymentType)request.PaymentType_);
            return message;
        }

        public async override Task<PaymentBoolMessage> ResumeSession(PaymentOpenResumeMessage request, ServerCallContext context)
        {
            var message = new PaymentBoolMessage();
            // Converts the payment types the same way as OpenSession and passes the amount through
            // unchanged.
            var result = await _payment.ResumeSessionAsync(request.Amount, request.PaymentTypes
                .Select(paymentType => (Device.PaymentType)paymentType)
                .ToList());
            message.Data = result;
            return message;
        }

        public async override Task<PaymentBoolMessage> Refund(PaymentDecimalMessage request, ServerCallContext context)
        {
            var message = new PaymentBoolMessage();
            message.Data = await _payment.RefundAsync(request.Data);
            return message;
        }

        /// <summary>
        /// Reads the amount synchronously and returns it as an already completed task.
        /// </summary>
        public override Task<PaymentDecimalMessage> GetInsertedAmount(Empty request, ServerCallContext context)
            => Task.FromResult(new PaymentDecimalMessage() { Data = _payment.GetInsertedAmount() });

        public async override Task<PaymentStringMessage> GetConfiguredPaymentDevices(Empty request, ServerCallContext context)
        {
            // The device configuration is serialized to JSON so it fits in the single string field
            // of the reply, and the client has to parse it back.
            return await Task.FromResult(new PaymentStringMessage()
            {
                Data = JsonSerializer.Serialize(_payment.GetConfiguredPaymentDevices())
            });
        }

        public async override Task<PaymentTypeListMessage> GetAvailablePaymentDevices(Empty request, ServerCallContext context)
        {
            var message = new PaymentTypeListMessage();
            // Awaits the available device list and adds each entry to the repeated field as a
            // proto payment type.
            message.PaymentTypes.AddRange(
                (await _payment.GetAvailablePaymentDevices())
                .Cast<ProtoEPaymentType>());
            return message;
        }

        public override Task<Empty> SetLanguage(PaymentStringMessage request, ServerCallContext context)
        {
            _payment.SetLanguage(request.Data);
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> SendInfo(PaymentStringMessage request, ServerCallContext context)
        {
            _payment.SendInfo(request.Data);
            return Task.FromResult(new Empty());
        }

        public override Task<PaymentMinMaxAmountMessage> GetMinMaxAmount(PaymentType request, ServerCallContext context)
        {
            // The service fills min and max through out parameters, and both are copied into the
            // reply.
            _payment.GetMinMaxAmount(out decimal min, out decimal max, (Device.PaymentType)request.PaymentType_);
            var message = new PaymentMinMaxAmountMessage()
            {
                Min = min,
                Max = max
            };
            return Task.FromResult(message);
        }

        public override Task<PaymentStatusMessage> GetStatus(Empty request, ServerCallContext context)
            => Task.FromResult(new PaymentStatusMessage() { Status = (ProtoEPaymentStatus)_payment.GetStatus() });

        public override Task<PaymentBoolMessage> IsInternetNeeded(PaymentInternetNeededMessage request, ServerCallContext context)
            => Task.FromResult(new PaymentBoolMessage() { Data = _payment.IsInternetNeeded((Device.PaymentType)request.PaymentType) });

        /// reference: https://stackoverflow.com/questions/50144400/calling-async-method-within-an-event-handler
        ///            https://stackoverflow.com/questions/13329257/thread-safe-async-event-signalling-event-handling-handleable-events-and-deadlo
        public async override Task ListenMoneyInserted(Empty request, IServerStreamWriter<PaymentMoneyInsertedMessage> responseStream, ServerCallContext context)
        {
            try
            {
                // The handler is attached before the loop starts, so insertions raised before this
                // call began are not streamed.
                _payment.MoneyInsertedEvent += OnMoneyInserted;
                // The loop ends when the client cancels or the call ends and the token is
                // triggered.
                while (!context.CancellationToken.IsCancellationRequested)
                {
                    // The one second timeout makes the loop check the cancellation token at least
                    // once per second even when no money is inserted.
                    if (_arMoneyInserted.WaitOne(1000))
                    {
                        PaymentMoneyInsertedMessage message;
                        // Reading the three fields under the same lock that OnMoneyInserted takes
                        // keeps amount, device id and type from two different events from being
                        // mixed.
                        lock (_currentEventLock)
                        {
                            message = new PaymentMoneyInsertedMessage
                            {
                                Amount = _currentInsertedAmount,
                                DeviceId = _currentInsertedDeviceId,
                                PaymentType = (ProtoEPaymentType)_currentInsertedPaymentType
                            };
                            // Fields are cleared before the write, so an event that lands during
                            // the write keeps its values and its signal for the next pass.
                            _currentInsertedAmount = 0;
                            _currentInsertedDeviceId = string.Empty;
                            _currentInsertedPaymentType = default;
                            _arMoneyInserted.Reset();
                        }
                        // The write happens outside the lock so a slow client does not block the
                        // event handler.
                        await responseStream.WriteAsync(message);
                        message = null;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogGenericError("Error in ListenMoneyInserted ", e);
            }
            finally
            {
                // Detaching in finally, on cancellation or error, stops the service from calling
                // this handler once the stream has ended.
                _payment.MoneyInsertedEvent -= OnMoneyInserted;
            }
        }

        public async override Task ListenMessageReceived(Empty request, IServerStreamWriter<PaymentMessageReceivedMessage> responseStream, ServerCallContext context)
        {
            try
            {
                // Follows the same subscribe, wait, copy, write and unsubscribe cycle as
                // ListenMoneyInserted.
                _payment.MessageReceivedEvent += OnMessageReceived;
                while (!context.CancellationToken.IsCancellationRequested)
                {
                    if (_arMessageReceived.WaitOne(1000))
                    {
                        PaymentMessageReceivedMessage message;
                        lock (_currentEventLock)
                        {
                            // The fields are read under _currentEventLock so that the device id,
                            // type and text all come from the same OnMessageReceived call.
                            message = new PaymentMessageReceivedMessage
                            {
                                DeviceId = _currentMessageDeviceId,
                                PaymentType = (ProtoEPaymentType)_currentMessagePaymentType,
                                Message = _currentMessage ?? string.Empty,
                            };
                            _currentMessageDeviceId = string.Empty;
                            _currentMessagePaymentType = default;
                            _arMessageReceived.Reset();
                        }
                        await responseStream.WriteAsync(message);
                        message = null;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogGenericError("Error", e);
            }
            finally
            {
                _payment.MessageReceivedEvent -= OnMessageReceived;
            }
        }

        /// <summary>
        /// Enqueues under the lock and signals after releasing it. Because the queue keeps every
        /// entry, one wakeup of ListenStatusChanged can drain several statuses.
        /// </summary>
        private void OnStatusChanged(Device.PaymentStatus status)
        {
            lock (_statusQueueLock)
            {
                StatusQueue.Enqueue(status);
            }
            _arStatusChanged.Set();
        }

        /// <summary>
        /// Overwrites the pending message fields and signals while still holding the lock, so the
        /// listener never sees the signal before the fields are set.
        /// </summary>
        private void OnMessageReceived(Device.PaymentType paymenttype, string deviceid, string message)
        {
            lock (_currentEventLock)
            {
                _currentMessagePaymentType = paymenttype;
                _currentMessageDeviceId = deviceid;
                _currentMessage = message;
                _arMessageReceived.Set();
            }
        }

        /// <summary>
        /// Sets the three insertion fields and the signal together under the lock, as in
        /// OnMessageReceived.
        /// </summary>
        private void OnMoneyInserted(Device.PaymentType paymenttype, string deviceid, decimal amount)
        {
            lock (_currentEventLock)
            {
                _currentInsertedAmount = amount;
                _currentInsertedPaymentType = paymenttype;
                _currentInsertedDeviceId = deviceid;
                _arMoneyInserted.Set();
            }
        }

        private void OnPaymentRefused(Device.PaymentType paymenttype, string deviceid, int status)
        {
            // -1 marks the shared fields as a refusal rather than an insertion. ListenPaymentRefused
            // sends the device id, payment type and status, so this amount never reaches the client.
            lock (_currentEventLock)
            {
                _currentInsertedAmount = -1.0m;
                _currentInsertedPaymentType = paymenttype;
                _currentInsertedDeviceId = deviceid;
                _currentRefusedStatus = status;
                _arPaymentRefusedReceived.Set();
            }
        }

        public override async Task ListenStatusChanged(Empty request, IServerStreamWriter<PaymentStatusMessage> responseStream, ServerCallContext context)
        {
            // Unlike the other Listen methods, this subscription happens before the try, but the
            // finally below still detaches it.
            _payment.StatusChangedEvent += OnStatusChanged;
            try
            {
            while (!context.CancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Waits up to one second for a signal, as the other Listen loops do, so
                    // cancellation is noticed promptly.
                    if (_arStatusChanged.WaitOne(1000))
                    {
                        // This initial value is always replaced by the queue snapshot below.
                        Device.PaymentStatus[] currentStatusArray = { Device.PaymentStatus.None };

                        lock (_statusQueueLock)
                        {
                            // The queue is copied and emptied in one locked step, and the writes
                            // happen after the lock is released. For example, if statuses A, B and
                            // C are queued before the wakeup, the array holds all three and they
                            // are sent in that order.
                            currentStatusArray = StatusQueue.ToArray();
                            StatusQueue.Clear();
                        }
                        foreach (var currentStatus in currentStatusArray)
                        {
                            PaymentStatusMessage message = new PaymentStatusMessage { Status = (ProtoEPaymentStatus)currentStatus };
                            await responseStream.WriteAsync(message);
                            message = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any error while waiting or writing is logged and ends the stream by
                    // returning, and the finally block then detaches the handler.
                    _logger.LogGenericError("Error", e);
                    return;
                }
            }
            }
            finally
            {
                _payment.StatusChangedEvent -= OnStatusChanged;
            }
        }

        public async override Task ListenPaymentRefused(Empty request, IServerStreamWriter<PaymentRefusedMessage> responseStream, ServerCallContext context)
        {
            try
            {
                // Follows the same subscribe, wait, copy, write and unsubscribe cycle as
                // ListenMoneyInserted.
                _payment.PaymentRefusedEvent += OnPaymentRefused;

                while (!context.CancellationToken.IsCancellationRequested)
                {
                    if (_arPaymentRefusedReceived.WaitOne(1000))
                    {
                        PaymentRefusedMessage message;
                        lock (_currentEventLock)
                        {
                            // The device id and type come from the insertion fields, which
                            // OnPaymentRefused fills together with _currentRefusedStatus.
                            message = new PaymentRefusedMessage
                            {
                                DeviceId = _currentInsertedDeviceId,
                                PaymentType = (ProtoEPaymentType)_currentInsertedPaymentType,
                                Status = _currentRefusedStatus
                            };
                            // Clears the shared insertion fields, including the -1 amount marker
                            // left by OnPaymentRefused.
                            _currentInsertedAmount = 0;
                            _currentInsertedDeviceId = string.Empty;
                            _currentInsertedPaymentType = default;
                            _arPaymentRefusedReceived.Reset();
                        }
                        await responseStream.WriteAsync(message);
                        message = null;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogGenericError("Error in ListenPaymentRefused ", e);
            }
            finally
            {
                _payment.PaymentRefusedEvent -= OnPaymentRefused;
            }
        }

        public async override Task<PaymentBoolMessage> AskIfTicketMissing(PaymentTicketMissingMessage request, ServerCallContext context)
        {
            var message = new PaymentBoolMessage();
            // The requested payment types are cast by number to the device enum before the service
            // is asked.
            var result = await _payment.AskIfTicketMissing(request.PaymentTypes
                .Select(paymentType => (Device.PaymentType)paymentType)
                .ToList());
            message.Data = result;
            return message;
        }

        public async override Task<PaymentStringMessage> GetDevices(Empty request, ServerCallContext context)
        {
            var message = new PaymentStringMessage();
            // Serializes the device information to JSON for the single string field, in the same
            // way as GetConfiguredPaymentDevices.
            message.Data = System.Text.Json.JsonSerializer.Serialize(await _payment.GetDevicesInfo());
            return message;
        }

        public async override Task<PaymentDecimalMessage> GetTotalCounterValue(Empty request, ServerCallContext context)
        {
            var message = new PaymentDecimalMessage();
            var result = await _payment.GetTotalCounterValueAsync();
            // The service result is converted to the proto decimal type through DecimalValue's
            // explicit conversion.
            message.Data = (DecimalValue)result;
            return message;
        }

        public override async Task<PaymentDecimalMessage> GetCounterValue(PaymentTypeMessage request, ServerCallContext context)
        {
            var message = new PaymentDecimalMessage();
            var result = await _payment.GetCounterValueAsync((Device.PaymentType)request.PaymentType);
            message.Data = (DecimalValue)result;
            return message;
        }

        public override async Task<PaymentBoolMessage> SetCounterValue(SetCounterMessage request, ServerCallContext context)
        {
            var message = new PaymentBoolMessage();
            // Casts the payment type by number and passes the amount on to the service, returning
            // its success flag.
            var result = await _payment.SetCounterValueAsync((Device.PaymentType)request.PaymentType, request.Amount);
            message.Data = result;
            return message;
        }

        public async override Task<PaymentBoolMessage> DisableCounterForOneSession(Empty request, ServerCallContext context)
        {
            var message = new PaymentBoolMessage();
            message.Data = await _payment.DisableCounterForOneSession();
            return message;
        }

        public async override Task<PaymentBoolMessage> CanRefund(Empty request, ServerCallContext context)
        {
            var message = new PaymentBoolMessage();
            message.Data = await _payment.CanRefund();
            return message;
        }
        public async override Task<PaymentBoolMessage> CanSessionBeClosed(Empty request, ServerCallContext context)
        {
            var message = new PaymentBoolMessage();
            message.Data = await _payment.CanSessionBeClosed();
            return message;
        }

        #region IDisposable Support
        /// <summary>
        /// When called with disposing true, releases the four wait handles once. _disposedValue
        /// makes any later call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _arMoneyInserted.Dispose();
                    _arStatusChanged.Dispose();
                    _arMessageReceived.Dispose();
                    _arPaymentRefusedReceived.Dispose();
                }

                _disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // The call to GC.SuppressFinalize follows the standard dispose pattern after the
            // handles are released.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
