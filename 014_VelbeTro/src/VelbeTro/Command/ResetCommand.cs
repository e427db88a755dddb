/*
 * Sends an "RE" frame with no payload from the PC to the chosen board, without waiting for an
 * answer.
 */
using Draveza.Board;
using System;
using System.Threading.Tasks;

namespace VelbeTro.Command
{
    public class ResetCommand
    {
        public async Task<bool> Start(IDravezaBoardProtocol protocol, ProtocolTypes.BoardType destination)
        {
            CommandFrame fr = new CommandFrame()
            {
                Source = (byte)ProtocolTypes.BoardType.PC,
                Destination = (byte)destination,
                CommandId = "RE",
                DataSize = 0,
                Data = null
            };
            bool success = await protocol.SendFrame(fr);
            // After a successful send, the call waits one second before returning true. A failed
            // send returns false at once.
            if (success)
            {
                await Task.Delay(1000);
            }
            return success;
        }
    }
}
