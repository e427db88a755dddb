/*
 * Sends the same "PR" relay-pulse frame as the washer and counter commands, carrying relay id,
 * pulse count and period. It allows 2000 for the answer and returns the protocol's success flag
 * and answer bytes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Draveza.Board;

namespace VelbeTro.Command
{
    public class StartDryerCommand
    {
        public async Task<(bool success, byte[] data)> Start(IDravezaBoardProtocol protocol,ProtocolTypes.BoardType destination, int relayId, int pulseNumber, int period10Ms)
        {
            // Here the parameters already arrive in payload order: relay, pulses, then period.
            List<byte> data = new List<byte>();
            data.AddRange(FrameHelpers.IntegerToASCIIBytes(relayId, 2));
            data.AddRange(FrameHelpers.IntegerToASCIIBytes(pulseNumber, 2));
            data.AddRange(FrameHelpers.GetBase64ASCIIBytes(period10Ms, 2));
            CommandFrame fr = new CommandFrame()
            {
                Source = (byte)ProtocolTypes.BoardType.PC,
                Destination = (byte)destination,
                CommandId = "PR",
                DataSize = data.Count,
                Data = data.ToArray()
            };
            return await protocol.SendFrameWithAnswer(fr, 2000);
        }
    }
}
