using System;
using System.Device.Gpio;

namespace draveza.toolkit.Devices.Gpio
{
    /// <summary>
    /// Adapter for <see cref="GpioController"/>
    /// </summary>
    public interface IGpioController : IDisposable
    {
        /// <summary>
        /// Opens a given pin for exclusive access.
        /// </summary>
        /// <param name="pinNumber">Pin to be opened for exclusive access.</param>
        /// <param name="mode">Pin's mode.</param>
        void OpenPin(int pinNumber, PinMode mode);

        /// <summary>
        /// Writes the value to a previously opened pin.
        /// </summary>
        /// <param name="pinNumber">Pin to write to.</param>
        /// <param name="value">Value to write.</param>
        void Write(int pinNumber, PinValue value);
        
        /// <summary>
        /// Register a callback for pin events.
        /// </summary>
        /// <param name="pinNumber">The pin number for which to register the callback.</param>
        /// <param name="eventTypes">The event type for which to call the callback.</param>
        /// <param name="callback">The callback to call when specified event occurs.</param>
        void RegisterCallbackForPinValueChangedEvent(int pinNumber, PinEventTypes eventTypes, PinChangeEventHandler callback);

        /// <summary>
        /// Unregister a callback for pin events.
        /// </summary>
        /// <param name="pinNumber">The pin number for which to unregister the callback.</param>
        /// <param name="callback">The callback to unregister. This callback should have 
        /// previously been registered via calls to RegisterCallbackForPinValueChangedEvent.</param>
        void UnregisterCallbackForPinValueChangedEvent(int pinNumber, PinChangeEventHandler callback);

        /// <summary>
        /// Checks if the given pin is open.
        /// </summary>
        /// <param name="pinNumber">The pin to check.</param>
        /// <returns>true if the pin is open, false otherwise.</returns>
        bool IsPinOpen(int pinNumber);
        
        /// <summary>
        /// Closes the given pin - the pin goes back to high impedance.
        /// </summary>
        /// <param name="pinNumber">Pin to be set to high impedance.</param>
        void ClosePin(int pinNumber);
    }
}
