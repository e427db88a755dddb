/*
 * Sends a "PR" frame that pulses a relay a given number of times at a given period. It waits up to
 * 10000 for the answer and passes back the protocol's success flag and answer bytes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Draveza.Board;

namespace VelbeTro.Command
{
    public class IncrementCounter
    {
        public async Task<(bool success, byte[] data)> Start(IDravezaBoardProtocol protocol, ProtocolTypes.BoardType destination, int relayId, int period10Ms, int nbPulses)
        {
            // The payload order is relay id, pulse count, then period, even though the method
            // takes the period before the count.
            List<byte> data = new List<byte>();
            data.AddRange(FrameHelpers.IntegerToASCIIBytes(relayId, 2));
            data.AddRange(FrameHelpers.IntegerToASCIIBytes(nbPulses, 2));
            data.AddRange(FrameHelpers.GetBase64ASCIIBytes(period10Ms, 2));
            CommandFrame fr = new CommandFrame()
            {
                Source = (byte)ProtocolTypes.BoardType.PC,
                Destination = (byte)destination,
                CommandId = "PR",
                DataSize = data.Count,
                Data = data.ToArray()
            };
            return await protocol.SendFrameWithAnswer(fr, 10000);
        }
    }
}
