/*
 * Holds the simulated state of one GPIO pin: its number, value, mode and open flag, plus its
 * change callbacks grouped by the event types they were registered under.
 */
using System.Collections.Generic;
using System.Device.Gpio;

namespace draveza.mocks
{
    public class Pin
    {
        public int PinNumber {get;set;}
        
        public PinValue PinValue {get;set;}
        public bool IsOpened {get;set;}
        public PinMode PinMode {get;set;}

        public IDictionary<PinEventTypes, IList<PinChangeEventHandler>> PinValueChangeHandlers {get;set;} = new Dictionary<PinEventTypes, IList<System.Device.Gpio.PinChangeEventHandler>>();

    }
}
