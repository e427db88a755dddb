/*
 * Holds text for an attendant or cardholder display and renders its lines as one string, with each
 * line followed by CRLF.
 */
using System;

namespace payment_device_vellemex
{
    class DisplayNotification
    {
        public enum eDisplayType
        {
            ATTENDANT = 0,
            CARDHOLDER = 1
        };

        public eDisplayType displayType;
        public String[] displayLines;
        public uint minDisplayTime;

        public string GetMessage()
        {
            string displayText = "";

            // If displayLines is null the result is an empty string; for lines {"A","B"} it is
            // "A\r\nB\r\n".
            if (displayLines != null)
            {
                foreach (String line in displayLines)
                {
                    displayText += line + "\r\n";
                }
            }

            return displayText;
        }
        public override string ToString()
        {
            // Prefixes the target display name before the same CRLF-joined lines.
            String output = "DisplayNotification to " + displayType.ToString() + " message=";
            if (displayLines != null)
            {
                foreach (String line in displayLines)
                {
                    output += line + "\r\n";
                }
            }

            return output;
        }
    }
}
