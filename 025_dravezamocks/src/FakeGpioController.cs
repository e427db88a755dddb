/*
 * Simulates a GPIO controller in memory. Each pin number maps to one Pin in Pins, which is created
 * by the first open, callback registration or unregistration for that number. A write to an output
 * pin compares the old and new values to find a rising or falling edge, then calls the handlers
 * registered for matching event types synchronously. Closing a pin drops its handlers, and
 * disposal closes every open pin and then empties Pins.
 */
using draveza.toolkit.Devices.Gpio;
using System;
using System.Collections.Generic;
using System.Device.Gpio;
using System.Linq;

namespace draveza.mocks
{
    public class FakeGpioController : IGpioController
    {
        /// <summary>
        /// The list is public and settable, so a test can seed or inspect pins directly; every
        /// lookup takes the first pin with a matching number.
        /// </summary>
        public IList<Pin> Pins {get;set;} = new List<Pin>();

        public FakeGpioController()
        {
        }

        public void OpenPin(int pinNumber, PinMode mode)
        {
            var pin = Pins.FirstOrDefault(p => p.PinNumber == pinNumber);
            if(pin == null)
            {
                // A pin first seen here is created already open, with the requested mode.
                pin = AddPin(pinNumber, mode, true);

            }
            // An existing pin takes the requested mode as well.
            pin.PinMode = mode;
            pin.IsOpened = true;
        }

        public void Write(int pinNumber, PinValue value)
        {
            var pin = Pins.FirstOrDefault(p => p.PinNumber == pinNumber);
            // Only a pin number this controller has never seen is rejected here.
            if(pin == null)
            {
                throw new InvalidOperationException($"Can not write to pin {pinNumber} because it is not open.");
            }

            if(pin.PinMode != PinMode.Output)
            {
                throw new InvalidOperationException($"Can not write to pin {pinNumber} because it is not set to Output mode.");
            }

            var oldValue = pin.PinValue;

            pin.PinValue = value;


            // None stays when the value is unchanged, for example when High is written to a pin
            // that is already High.
            PinEventTypes eventType = PinEventTypes.None;

            // Si valeur change
            if(oldValue == PinValue.High && value == PinValue.Low)
            {
                eventType = PinEventTypes.Falling;
            }
            else if (oldValue == PinValue.Low && value == PinValue.High)
            {
                eventType = PinEventTypes.Rising;
            }


            // Handlers are matched when their key equals the type or shares a flag with it. Adding an empty list keeps the indexer from
            // throwing for a type nobody registered.
            if(!pin.PinValueChangeHandlers.ContainsKey(eventType))
            {
                pin.PinValueChangeHandlers.Add(eventType, new List<PinChangeEventHandler>());
            }



            // A handler registered under Rising | Falling runs for a High-to-Low write, because
            // its key shares the Falling flag. With None, only the None key matches, since None
            // has no flags to share. The keys are copied with ToList first, so a handler that
            // registers under a new event type does not change the collection being enumerated.
            foreach(var key in pin.PinValueChangeHandlers.Keys.Where(k => k == eventType || (k & eventType) != 0).ToList())
            foreach(var h in pin.PinValueChangeHandlers[key])
            {
                // The arguments carry the derived edge, not the key the handler was registered
                // under.
                var arg = new PinValueChangedEventArgs(eventType, pin.PinNumber);
                h.Invoke(this, arg);
            }

        }

        #region IDispose Implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void RegisterCallbackForPinValueChangedEvent(int pinNumber, PinEventTypes eventTypes, PinChangeEventHandler callback)
        {
            var pin = Pins.FirstOrDefault(p => p.PinNumber == pinNumber);
            if(pin == null)
            {
                // Registering on an unknown pin creates it closed and in Input mode. A later
                // OpenPin reuses the same Pin, so the callback is kept.
                pin = AddPin(pinNumber);
            }

            if(!pin.PinValueChangeHandlers.ContainsKey(eventTypes))
            {
                pin.PinValueChangeHandlers.Add(eventTypes, new List<PinChangeEventHandler>());
            }
            pin.PinValueChangeHandlers[eventTypes].Add(callback);
        
        }

        public void UnregisterCallbackForPinValueChangedEvent(int pinNumber, PinChangeEventHandler callback)
        {
            var pin = Pins.FirstOrDefault(p => p.PinNumber == pinNumber);
            if(pin == null)
            {
                pin = AddPin(pinNumber);
            }

            // The callback is removed from the list of every event type, whatever type it was
            // registered under; lists left empty stay in the dictionary.
            foreach(var ph in pin.PinValueChangeHandlers)
            {
                ph.Value.Remove(callback);
            }
        }

        public bool IsPinOpen(int pinNumber)
        {
            var isOpen = true;
            // An unknown pin counts as not open.
            var pin = Pins.FirstOrDefault(p => p.PinNumber == pinNumber);
            if(pin == null)
            {
                isOpen = false;
            }
            else{
                isOpen = pin.IsOpened;
            }

            return isOpen;
        }

        public void ClosePin(int pinNumber)
        {
            if(!IsPinOpen(pinNumber))
            {
                throw new InvalidOperationException($"Can not close pin {pinNumber} because it is not open.");
            }

            var pin = Pins.FirstOrDefault(p => p.PinNumber == pinNumber);
            if(pin == null)
            {
                throw new InvalidOperationException($"Can not close pin {pinNumber} because it is not open.");
            }

            // All handlers are dropped, so a pin that is opened again starts with no callbacks.
            pin.IsOpened = false;
            foreach(var ph in pin.PinValueChangeHandlers)
            {
                ph.Value.Clear();
            }
            pin.PinValueChangeHandlers.Clear();
        }

        protected virtual void Dispose(bool disposing)
        {
            // ClosePin throws for pins that are not open; the catch skips them, so every open pin
            // is still closed before the list is emptied.
            foreach(var p in Pins){
                try
                {
                    ClosePin(p.PinNumber);
                }
                catch(InvalidOperationException)
                {

                }
            }

            Pins.Clear();
        }
        #endregion

        #region private

        /// <summary>
        /// Callers reach this only after their own lookup found no pin, so the duplicate check does
        /// not fire on those paths.
        /// </summary>
        private Pin AddPin(int pinNumber, PinMode mode = PinMode.Input, bool isOpened = false)
        {
            var pin = Pins.FirstOrDefault(p => p.PinNumber == pinNumber);
            if(pin != null)
            {
                throw new Exception("Canno add pin : pin with same number already added");
            }

            pin = new Pin(){    PinNumber = pinNumber,
                                PinMode = mode,
                                IsOpened = isOpened
            };

            Pins.Add(pin);

            return pin;
        }

        #endregion
    }

}
