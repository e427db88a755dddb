using System;
using System.Device.Gpio;

namespace draveza.toolkit.Devices.Gpio
{
    /// <summary>
    /// Concrete adapter for <see cref="GpioController"/>
    /// </summary>
    public class ConcreteGpioController : IGpioController
    {
        /// <summary>
        /// Owned by this adapter and disposed only through Dispose.
        /// </summary>
        private GpioController _gpioController;
        
        public ConcreteGpioController()
        {
            _gpioController = new GpioController();
        }

        /// <summary>
        /// Opens a given pin for exclusive access.
        /// </summary>
        /// <param name="pinNumber">Pin to be opened for exclusive access.</param>
        /// <param name="mode">Pin's mode.</param>
        public void OpenPin(int pinNumber, PinMode mode)
        {
            // Write, callbacks and ClosePin act on pins opened here, through this same controller.
            _gpioController.OpenPin(pinNumber, mode);
        }

        /// <summary>
        /// Writes the value to a previously opened pin.
        /// </summary>
        /// <param name="pinNumber">Pin to write to.</param>
        /// <param name="value">Value to write.</param>
        public void Write(int pinNumber, PinValue value)
        {
            _gpioController.Write(pinNumber, value);
        }

        /// <summary>
        /// Closes the pin - the pin goes back to high impedance.
        /// </summary>
        public void Dispose()
        {
            // Disposing the wrapped controller also releases the pins it opened. SuppressFinalize
            // keeps a derived finalizer from running afterwards.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Register a callback for pin events.
        /// </summary>
        /// <param name="pinNumber">The pin number for which to register the callback.</param>
        /// <param name="eventTypes">The event type for which to call the callback.</param>
        /// <param name="callback">The callback to call when specified event occurs.</param>
        public void RegisterCallbackForPinValueChangedEvent(int pinNumber, PinEventTypes eventTypes, PinChangeEventHandler callback)
        {
            _gpioController.RegisterCallbackForPinValueChangedEvent(pinNumber, eventTypes, callback);
        }

        /// <summary>
        /// Unregister a callback for pin events.
        /// </summary>
        /// <param name="pinNumber">The pin number for which to unregister the callback.</param>
        /// <param name="callback">The callback to unregister. This callback should have 
        /// previously been registered via calls to RegisterCallbackForPinValueChangedEvent.</param>
        public void UnregisterCallbackForPinValueChangedEvent(int pinNumber, PinChangeEventHandler callback)
        {
            _gpioController.UnregisterCallbackForPinValueChangedEvent(pinNumber, callback);
        }

        /// <summary>
        /// Checks if the given pin is open.
        /// </summary>
        /// <param name="pinNumber">The pin to check.</param>
        /// <returns>true if the pin is open, false otherwise.</returns>
        public bool IsPinOpen(int pinNumber)
        {
            return _gpioController.IsPinOpen(pinNumber);
        }
        
        /// <summary>
        /// Closes the given pin - the pin goes back to high impedance.
        /// </summary>
        /// <param name="pinNumber">Pin to be set to high impedance.</param>
        public void ClosePin(int pinNumber)
        {
            _gpioController.ClosePin(pinNumber);
        }

        /// <summary>
        /// Disposes the underlying controller.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // A disposing value of false means finalization. In that case the managed controller
            // is not touched.
            if (disposing && _gpioController != null)
            {
                _gpioController.Dispose();
            }
        }
    }
}
