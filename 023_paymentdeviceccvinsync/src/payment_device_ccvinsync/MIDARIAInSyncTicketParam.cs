/*
 * Ticket header and footer lines from JSON; each defaults to five null entries and is replaced
 * wholesale by any array in the file.
 */
using System;

namespace payment_device_ccvinsync
{
    class MIDARIAInSyncTicketParam
    {
        public String[] TicketHeader { get; set; }

        public String[] TicketFooter { get; set; }

        public MIDARIAInSyncTicketParam()
        {
            TicketHeader = new String[5];
            TicketFooter = new String[5];
        }
    }
}
