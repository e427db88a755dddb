/*
 * Enables or disables the coin acceptor. The one-byte payload is the coin-acceptor device code,
 * and the command is "SN" when on is true, "EN" otherwise. Only the send result is returned, and
 * no answer is read.
 */
using System;
using System.Collections.Generic;
using Draveza.Board;
using System.Threading.Tasks;

namespace VelbeTro.Command
{
    public class ActivateCoinAcceptorCommand
    {
        public async Task<bool> Start(IDravezaBoardProtocol protocol, ProtocolTypes.BoardType destination, bool on)
        {
            List<byte> data = new List<byte>();
            data.Add((byte)ProtocolTypes.Device.CoinAcceptor);
            CommandFrame fr = new CommandFrame()
            {
                Source = (byte)ProtocolTypes.BoardType.PC,
                Destination = (byte)destination,
                CommandId = on? "SN": "EN",
                DataSize = data.Count,
                Data = data.ToArray()
            };
            return await protocol.SendFrame(fr);
        }
    }
}
