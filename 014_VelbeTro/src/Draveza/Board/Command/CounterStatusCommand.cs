/*
 * Asks the board for the on/off state of a list of counter inputs and returns the answer keyed by
 * input number. Each requested number becomes two ASCII digits in one "RI" frame sent from the PC
 * to the chosen board. The reply is read byte by byte, and the result is null when no valid answer
 * arrives within 2000 ms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Draveza.Board.Command
{
    /// <summary>
    /// Reads the state of counter relays
    /// </summary>
    public class CounterStatusCommand
    {
        public async Task<Dictionary<int,bool>> Read(IDravezaBoardProtocol protocol, ProtocolTypes.BoardType destination, int[] Integerinputs)
        {
            // Create Buffer Data
            var taskDatas = new List<byte>();

            // Creates command Frame
            foreach (int input in Integerinputs)
            {
                // Each input takes exactly two characters, so input 7 is sent as the digits for
                // "07", and a list of three inputs gives a six-byte payload.
                taskDatas.AddRange(FrameHelpers.IntegerToASCIIBytes(input, 2));
            }

            CommandFrame com = new()
            {
                Source = (byte)ProtocolTypes.BoardType.PC,
                Destination = (byte)destination,
                CommandId = "RI",
                DataSize = taskDatas.Count,
                Data = taskDatas.ToArray()
            };

            var (result, res) = await protocol.SendFrameWithAnswer(com, 2000);
            if (result)
            {
                Dictionary<int, bool> returned = new();
                for (int i = 0; i < res.Length; i++)
                {
                    // Reply byte i is matched to the i-th requested input by position, so the
                    // reply must follow the request order.
                    returned[Integerinputs[i]] = (res[i] == 49); //Ascii Code for 1
                }
                return returned;   
            }
            return null;
        }
       
    }
}
