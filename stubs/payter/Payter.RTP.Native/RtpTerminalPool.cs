// Stand-in for the Payter vendor SDK (namespace Payter.RTP.Native), which cannot be had.
// It holds only the members that 005_paymentdevicepayterpvp/src/CBThread.cs calls, written from that caller.
// The terminal behind it is the simulated terminal in stubs/payter/terminal, reached over TCP through
// RtpClientAdapter.Connect; the line protocol between the two is described in Client/RtpClientAdapter.cs.
using System;

namespace Payter.RTP.Native
{
    public enum ConnectEventType
    {
        Connect,
        Disconnect
    }

    public enum PaymentStatusType
    {
        Authorized,
        Canceled,
        Refused,
        Pending,
        RemovedCard,
        WaitingCard
    }

    public enum EmvTxnStatusType
    {
        Approved,
        CallYourBank,
        Declined
    }

    public delegate void ConnectionEventHandler(RtpTerminalPool sender, ITerminal terminal, ConnectEventType type);
    public delegate void PayEventHandler(RtpTerminalPool sender, ITerminal terminal, PaymentStatusType status);
    public delegate void EmvEventHandler(RtpTerminalPool sender, ITerminal terminal, EmvTxnStatusType status, byte[] tlv);

    /// <summary>
    /// One terminal connection. Results of EmvTransaction and EmvCancel come back as pool events.
    /// </summary>
    public interface ITerminal
    {
        /// <summary>The terminal's state ("Idle", "Busy"), or "" when it does not answer.</summary>
        string GetStatus();
        void EmvTransaction(byte[] txnData);
        void EmvCancel();
        /// <summary>Captures the approved transaction described by tlv; throws when the terminal refuses it.</summary>
        void EmvClearing(int clearingType, byte[] tlv, int timeoutMs);
    }

    /// <summary>
    /// Receives the events of the terminals connected through an RtpClientAdapter.
    /// </summary>
    public class RtpTerminalPool
    {
        public event ConnectionEventHandler ConnectionEvent;
        public event PayEventHandler PayEvent;
        public event EmvEventHandler EmvEvent;

        internal void RaiseConnection(ITerminal terminal, ConnectEventType type) => ConnectionEvent?.Invoke(this, terminal, type);
        internal void RaisePay(ITerminal terminal, PaymentStatusType status) => PayEvent?.Invoke(this, terminal, status);
        internal void RaiseEmv(ITerminal terminal, EmvTxnStatusType status, byte[] tlv) => EmvEvent?.Invoke(this, terminal, status, tlv);
    }
}
