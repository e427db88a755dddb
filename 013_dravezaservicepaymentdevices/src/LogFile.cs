/*
 * Appends timestamped lines to one log file per day and deletes old daily files. The folder, base
 * name and level are static, shared by every caller and read on each write, so changing them
 * redirects or filters all later lines. WriteLine filters by level, creates the folder if needed,
 * opens the day's file through OpenLogFile, writes one line and closes the file again. PurgeLogs
 * finds files by the same name pattern that OpenLogFile builds and parses the date back out of the
 * name.
 */
using System;
using System.Globalization;
using System.IO;


namespace draveza.service.payment.devices
{

    class LogFile
    {
        static private string m_LogFilePath = @"\draveza\static\logs";
        static private string m_LogName = "ixdara";
        /// <summary>
        /// With the default NONE, only NONE-level calls pass the filter in WriteLine, so nothing
        /// else is written until LogLevel is raised.
        /// </summary>
        static private eLogLevel m_LogLevel = eLogLevel.NONE;

        public static string LogFilePath
        {
            get => m_LogFilePath;
            set => m_LogFilePath = value;
        }

        public static string LogFileName
        {
            get => m_LogName;
            set => m_LogName = value;
        }
        public static eLogLevel LogLevel
        {
            get => m_LogLevel;
            set => m_LogLevel = value;
        }

        /// <summary>
        /// A message is written only when its level is at or below LogLevel. For example, with
        /// WARNING set, ERROR is written and NOTICE is dropped.
        /// </summary>
        public enum eLogLevel
        {
            NONE,
            FATAL,
            ERROR,
            WARNING,
            NOTICE,
            DEBUG
        }
        /// <summary>
        /// Returns false only when the file cannot be opened. A filtered message returns true, and
        /// an exception while creating the folder or writing is swallowed and also returns true.
        /// </summary>
        public static bool WriteLine(eLogLevel level, String module, String texte)
        {
            TextWriter? wr = null;
            if (level > m_LogLevel)
            {
                return true;
            }
            try
            {
                var date = DateTime.Now;
                if (!Directory.Exists(m_LogFilePath))
                {
                    Directory.CreateDirectory(m_LogFilePath);
                }

                wr = OpenLogFile();
                if (wr == null)
                {
                    return false;
                }

                // Gives "dd/MM/yyyy HH:mm:ss.fff - LEVEL - module - text". The '/' in the format
                // becomes the current culture's date separator.
                wr.Write(date.ToString("dd/MM/yyyy HH:mm:ss.fff") + " - ");
                wr.Write(level + " - ");
                wr.Write(module + " - ");
                wr.WriteLine(texte);

            }
            catch (Exception)
            {
            }
            finally
            {
                // Closing after every line flushes it and releases the file, so each call reopens
                // it.
                if (wr != null)
                {
                    wr.Close();
                    wr = null;
                }
            }
            return true;
        }

        public static String BufferToString(byte[] buffer)
        {
            return BufferToString(buffer, 0, buffer.Length);
        }
        /// <summary>
        /// Returns an empty string instead of throwing when the range falls outside the buffer.
        /// </summary>
        public static String BufferToString(byte[] buffer, Int32 offset, Int32 length)
        {
            Int32 i;
            String result = "";

            if (buffer == null)
            {
                return "";
            }

            if (buffer.Length == 0)
            {
                return "";
            }
            if (offset >= buffer.Length)
            {
                return "";
            }
            if (offset + length > buffer.Length)
            {
                return "";
            }
            for (i = offset; i < offset + length; ++i)
            {
                // There is no zero padding: byte 10 becomes "0xA " and 255 becomes "0xFF ". A
                // space also follows the last byte.
                result += "0x" + string.Format("{0:X}", buffer[i]) + " ";
            }

            return result;
        }

        /// <summary>
        /// The name is the base name, an underscore, today's yyyyMMdd and ".log", so a new file
        /// starts each day. AppendText creates the file or appends to it, and any failure yields
        /// null.
        /// </summary>
        static TextWriter? OpenLogFile()
        {
            String logFileName;
            var date = DateTime.Now;
            logFileName = m_LogName + "_" + date.ToString(@"yyyyMMdd") + ".log";
            try
            {
                return (System.IO.File.AppendText(Path.Combine(m_LogFilePath, logFileName)));
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Deletes each file whose name date is on or before dateDebut. The parsed date is
        /// midnight, so a file from the same calendar day is deleted whenever dateDebut has a later
        /// time of day.
        /// </summary>
        public static void PurgeLogs(DateTime dateDebut)
        {
            String[] fileEntries;
            try
            {
                // If the folder is missing or unreadable, nothing is purged.
                fileEntries = Directory.GetFiles(m_LogFilePath, m_LogName + "_*.log");
            }
            catch
            {
                return;
            }

            foreach (String fileName in fileEntries)
            {
                // If the eight characters after the prefix are not a yyyyMMdd date, this throws,
                // the error is only logged, and the loop moves on to the next file.
                try
                {
                    // Remove path
                    string fName = Path.GetFileName(fileName);
                    // test date extracted from file name
                    if (DateTime.Compare(DateTime.ParseExact(fName.Substring(m_LogName.Length + 1, 8), "yyyyMMdd", CultureInfo.InvariantCulture), dateDebut) <= 0)
                    {
                        WriteLine(eLogLevel.NOTICE, "LogFile", "Deleting old log file " + fName);
                        System.IO.File.Delete(fileName);
                    }
                }
                catch (Exception except)
                {
                    WriteLine(eLogLevel.ERROR, "LogFile", "Error trying to purge log files " + except.Message);
                }
            }
        }
    }

}
