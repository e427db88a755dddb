using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Draveza.Board;
using Xunit;
using static Draveza.Board.ProtocolTypes;

namespace Board.Tests
{
    /// <summary>014 VelbeTroBoard, each call against the board stand-in on a pty.</summary>
    public class VelbeTroBoardTests : IAsyncLifetime
    {
        readonly BoardStandIn _standIn = new BoardStandIn("--version 3");
        readonly VelbeTroBoard _board = new VelbeTroBoard();

        public async Task InitializeAsync()
        {
            if (await _board.Initialize(_standIn.Port, 115200)) return;
            _standIn.Dispose(); // xunit skips DisposeAsync when InitializeAsync fails
            Assert.Fail("the board port did not open (is LD_PRELOAD set to libptyioctl.so?)");
        }

        public async Task DisposeAsync()
        {
            await _board.Close();
            _standIn.Dispose();
        }

        /// <summary>
        /// WaitAsync throws TimeoutException after 5 seconds, so a missing event fails the test
        /// instead of hanging it.
        /// </summary>
        static async Task<T> Within<T>(TaskCompletionSource<T> raised) => await raised.Task.WaitAsync(TimeSpan.FromSeconds(5));

        [Fact]
        public async Task GetBoardInformation()
        {
            var info = await _board.GetBoardInformation(BoardType.Board1);

            Assert.Equal(1, info.BoardId);
            Assert.Equal(3, info.Version);
        }

        [Fact]
        public async Task StartWasherThenItsStatus()
        {
            var (ok, answer) = await _board.StartWasher(BoardType.Board1, relayId: 1, period10ms: 50, nbPulses: 3);

            Assert.True(ok);
            Assert.Equal("011", Encoding.ASCII.GetString(answer));
            _standIn.Expect(l => l == "MACHINE 1 STARTED 3 pulses of 500 ms");
            // Relay 2 was never started, so only relay 1 reads as running.
            Assert.Equal(new Dictionary<int, bool> { [1] = true, [2] = false }, await _board.GetWasherStatus(BoardType.Board1, new[] { 1, 2 }));
        }

        [Fact]
        public async Task StartDryer()
        {
            var (ok, _) = await _board.StartDryer(BoardType.Board1, relayId: 2, pulseNumber: 4, period10ms: 20);

            Assert.True(ok);
            // 20 tens of milliseconds give 200 ms pulses.
            _standIn.Expect(l => l == "MACHINE 2 STARTED 4 pulses of 200 ms");
        }

        [Fact]
        public async Task IncrementCounterThenCounterStatus()
        {
            var (ok, _) = await _board.IncrementCounter(BoardType.Board1, relayId: 5, period10ms: 10, amount: 2);

            Assert.True(ok);
            // An amount of 2 shows up as 2 pulses, and 10 tens of milliseconds as 100 ms.
            _standIn.Expect(l => l == "MACHINE 5 STARTED 2 pulses of 100 ms");
            Assert.Equal(new Dictionary<int, bool> { [5] = true, [6] = false }, await _board.GetCounterStatus(BoardType.Board1, new[] { 5, 6 }));
        }

        [Fact]
        public async Task StartOptionOnAndOff()
        {
            var (ok, answer) = await _board.StartOption(BoardType.Board1, relayId: 7, period10ms: 3000, state: true);
            Assert.True(ok);
            Assert.Equal("071", Encoding.ASCII.GetString(answer));
            // With state true, 3000 tens of milliseconds give an on time of 30000 ms.
            _standIn.Expect(l => l == "RELAY 7 ON for 30000 ms");
            Assert.True((await _board.GetWasherStatus(BoardType.Board1, new[] { 7 }))[7]);

            (ok, _) = await _board.StartOption(BoardType.Board1, relayId: 7, period10ms: 0, state: false);
            Assert.True(ok);
            // The off call uses period 0, and the relay then reads as off through the washer
            // status query.
            Assert.False((await _board.GetWasherStatus(BoardType.Board1, new[] { 7 }))[7]);
        }

        [Fact]
        public async Task ResetBoard()
        {
            Assert.True(await _board.ResetBoard(BoardType.Board1));
            _standIn.Expect(l => l == "RESET");
        }

        [Fact]
        public async Task CoinAcceptorOnGivesCoinsThenOff()
        {
            var coin = new TaskCompletionSource<int>();
            // TrySetResult is used so that a second event on the same source doesn't throw. The
            // handler is attached before the acceptor is turned on, so the first coin can't be
            // missed.
            _board.OnCoinInsertionEvent += channel => coin.TrySetResult(channel);

            Assert.True(await _board.ActivateCoinAcceptor(BoardType.Board1, true));
            _standIn.Send("coin 12");
            Assert.Equal(12, await Within(coin));

            Assert.True(await _board.ActivateCoinAcceptor(BoardType.Board1, false));
            _standIn.Expect(l => l == "COIN ACCEPTOR DISABLED");
        }

        [Fact]
        public async Task BillValidatorOnGivesBillsThenOff()
        {
            var bill = new TaskCompletionSource<int>();
            _board.OnBillInsertionEvent += pulses => bill.TrySetResult(pulses);

            Assert.True(await _board.ActivateBillValidator(BoardType.Board1, true));
            _standIn.Send("bill 25");
            Assert.Equal(25, await Within(bill));

            Assert.True(await _board.ActivateBillValidator(BoardType.Board1, false));
            _standIn.Expect(l => l == "BILL VALIDATOR DISABLED");
        }

        [Fact]
        public async Task InputChangeIsRaised()
        {
            var input = new TaskCompletionSource<(int, bool)>();
            _board.OnInputChangedEvent += (id, state) => input.TrySetResult((id, state));

            _standIn.Send("input 12 1");

            Assert.Equal((12, true), await Within(input));
        }

        [Fact]
        public async Task BoardThatDoesNotAnswerFails()
        {
            Assert.False(await _board.ActivateCoinAcceptor(BoardType.Board2, true, retryTimes: 1));
        }
    }

    public class VelbeTroBoardOpenTests
    {
        [Fact]
        public async Task InitializeOnMissingPortFails()
        {
            Assert.False(await new VelbeTroBoard().Initialize("/nonexistent/ttyVelbetro", 115200));
        }
    }
}
