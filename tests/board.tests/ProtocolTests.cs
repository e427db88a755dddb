using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Draveza.Board;
using Xunit;
using static Draveza.Board.ProtocolTypes;

namespace Board.Tests
{
    /// <summary>009 DravezaBoardProtocol over DravezaSerialPort, against the board stand-in on a pty.</summary>
    public class ProtocolTests : IDisposable
    {
        readonly BoardStandIn _board = new BoardStandIn("--version 7");
        readonly DravezaSerialPort _port = new DravezaSerialPort();
        readonly DravezaBoardProtocol _protocol;
        readonly BlockingCollection<string> _notifications = new BlockingCollection<string>();

        public ProtocolTests()
        {
            if (!_port.Open(_board.Port, 115200))
            {
                _board.Dispose(); // xunit skips Dispose when the constructor fails
                Assert.Fail("the board port did not open (is LD_PRELOAD set to libptyioctl.so?)");
            }
            _protocol = new DravezaBoardProtocol(_port);
            // Each notification is queued as "id:data" with the data read as ASCII, so a coin
            // notification for 3 compares as "CI:3".
            _protocol.OnNotification += (id, data) => _notifications.Add(id + ":" + Encoding.ASCII.GetString(data));
        }

        public void Dispose()
        {
            _port.Close();
            _board.Dispose();
        }

        /// <summary>
        /// DataSize is taken from the data itself, so a frame with no bytes has size 0.
        /// </summary>
        static CommandFrame Command(string id, params byte[] data) => new CommandFrame
        {
            Source = (byte)BoardType.PC,
            Destination = (byte)BoardType.Board1,
            CommandId = id,
            DataSize = data.Length,
            Data = data,
        };

        /// <summary>
        /// Returns null when nothing arrives within ms, which lets a test assert that a
        /// notification did not come.
        /// </summary>
        string Notification(int ms = 5000) => _notifications.TryTake(out var n, ms) ? n : null;

        [Fact]
        public async Task CommandIsAcked()
        {
            Assert.True(await _protocol.SendFrame(Command("SN", (byte)Device.CoinAcceptor)));
            _board.Expect(l => l == "COIN ACCEPTOR ENABLED");
        }

        [Fact]
        public async Task NegativeAckFailsAtOnce()
        {
            var watch = Stopwatch.StartNew();
            Assert.False(await _protocol.SendFrame(Command("XX")));
            // The 4000 ms bound is what makes the refusal count as immediate rather than a slow
            // failure.
            Assert.True(watch.ElapsedMilliseconds < 4000);
        }

        [Fact]
        public async Task CommandWithAnswerIsAnsweredAndTheAnswerAcked()
        {
            var frame = Command("BI");
            var (ok, data) = await _protocol.SendFrameWithAnswer(frame, 2000);

            Assert.True(ok);
            Assert.Equal("ABAH", Encoding.ASCII.GetString(data)); // board 1, version 7
            _board.Expect(l => l == $"ACK #{frame.Id}");
        }

        [Fact]
        public async Task NotificationIsAckedOnceAndItsIdAgainAfterEn()
        {
            Assert.True(await _protocol.SendFrame(Command("SN", (byte)Device.CoinAcceptor)));

            _board.Send("coin 3");
            Assert.Equal("CI:3", Notification());
            _board.Expect(l => l.StartsWith("ACK #"));

            _board.Send("repeat");
            Assert.Null(Notification(1000));
            Assert.Null(_board.Next(l => l.StartsWith("ACK #"), 500));

            // After EN, the same repeated notification is raised again.
            Assert.True(await _protocol.SendFrame(Command("EN", (byte)Device.CoinAcceptor)));
            _board.Send("repeat");
            Assert.Equal("CI:3", Notification());
        }

        [Fact]
        public async Task BadFrameIsRefusedAndTheFramesAfterItGetThrough()
        {
            Assert.True(await _protocol.SendFrame(Command("SN", (byte)Device.CoinAcceptor)));

            _board.Send("bad");
            _board.Expect(l => l.StartsWith("NAK #") && l.EndsWith(" C"));

            _board.Send("coin 5");
            Assert.Equal("CI:5", Notification());
            var (ok, _) = await _protocol.SendFrameWithAnswer(Command("BI"), 2000);
            Assert.True(ok);
        }
    }
}
