/*
 * Builds an "AR" frame from the PC to the chosen board that carries a relay id, an on/off flag and
 * a period. It sends the frame and waits for an answer, returning the protocol's success flag and
 * answer bytes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Draveza.Board.Command
{
    public class StartOptionCommand
    {
        public async Task<(bool, byte[])> Start(IDravezaBoardProtocol protocol,ProtocolTypes.BoardType destination, int relayId, bool on, int period10ms)
        {
            // The fields go in this order: relay id, then flag (1 for on, 0 for off), then period.
            // DataSize is set to the total number of bytes appended.
            List<byte> data = new List<byte>();
            data.AddRange(FrameHelpers.IntegerToASCIIBytes(relayId, 2));
            data.AddRange(FrameHelpers.IntegerToASCIIBytes(on? 1:0, 1));
            data.AddRange(FrameHelpers.GetBase64ASCIIBytes(period10ms, 2));
            CommandFrame fr = new CommandFrame()
            {
                Source = (byte)ProtocolTypes.BoardType.PC,
                Destination = (byte)destination,
                CommandId = "AR",
                DataSize = data.Count,
                Data = data.ToArray()
            };
            return await protocol.SendFrameWithAnswer(fr, 15000);
        }
    }
}
