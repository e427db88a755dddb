/*
 * Asks a board for its id and version by sending a "BI" frame with no payload. It waits up to 2000
 * for the answer and turns the answer bytes into a BoardInformation.
 */
using Draveza.Board;
using System;
using System.Threading.Tasks;

namespace VelbeTro.Command
{
    class BoardInformationCommand
    {
        public async Task<BoardInformation> Read(IDravezaBoardProtocol protocol, ProtocolTypes.BoardType destination)
        {
            CommandFrame fr = new CommandFrame()
            {
                Source = (byte)ProtocolTypes.BoardType.PC,
                Destination = (byte)destination,
                CommandId = "BI",
                DataSize = 0
            };
            var answer = await protocol.SendFrameWithAnswer(fr, 2000);
            if (answer.Item1)
            {
                BoardInformation result = new BoardInformation();
                result.Build(answer.Item2);
                return result;
            }
            // Null means the protocol did not report a successful answer.
            return null;
        }
    }
}
