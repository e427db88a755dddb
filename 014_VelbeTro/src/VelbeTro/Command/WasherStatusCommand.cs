/*
 * Asks a board for the on/off state of the listed relays or inputs with an RI frame, then pairs
 * each reply byte with the requested ID at the same position.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Draveza.Board;
using static Draveza.Board.ProtocolTypes;

namespace VelbeTro.Command
{
    public class WasherStatusCommand
    {
        public async Task<Dictionary<int, bool>> Read(IDravezaBoardProtocol protocol, BoardType destination, int[] Integerinputs)
        {
            var Integerdatas = new List<byte>();
            // IDs are appended in request order, because the reply is matched back to them by
            // position.
            foreach (var input in Integerinputs) { Integerdatas.AddRange(FrameHelpers.IntegerToASCIIBytes(input, 2)); }

            var frame = new CommandFrame
            {
                Source = (byte)'E',
                Destination = (byte)destination,
                CommandId = "RI",
                DataSize = Integerdatas.Count,
                Data = Integerdatas.ToArray()
            };
            var dd = await protocol.SendFrameWithAnswer(frame, 2000);
            if(dd.Item1)
            {
                var washerStatuses = new Dictionary<int, bool>();
                for (var i = 0; i < dd.Item2.Length; i++)
                {
                    // Reply byte i belongs to Integerinputs[i]; the character '1' means true and
                    // any other byte means false.
                    washerStatuses[Integerinputs[i]] = dd.Item2[i]=='1';
                }
                return washerStatuses;
            }
            // A failed exchange returns null rather than an empty dictionary.
            return null;
        }
    }
}
