/*
 * Static logger that appends timestamped lines to one file per day and filters them by a
 * process-wide level. The file's directory, base name and level are static fields shared by every
 * caller. WriteLine checks the level, creates the directory if needed, opens the day's file
 * through OpenLogFile on each call and closes it in finally. PurgeLogs reads the date back out of
 * each matching file name and deletes the old files, logging each deletion through WriteLine.
 * BufferToString formats bytes as hex text for log messages.
 */
using System;

using System.IO;
using System.Runtime.CompilerServices;


namespace Elvotor.Util
{
    internal class LogFile
    {
        static private string m_LogFilePath = @"e:\logs";
        static public string LogFilePath
        {
            get { return m_LogFilePath; }
            set { m_LogFilePath = value; }
        }

        static private string m_LogName = "ixdara";
        static public string LogFileName
        {
            get { return m_LogName; }
            set { m_LogName = value; }
        }

        /// <summary>
        /// Declaration order sets the numbers WriteLine compares: NONE 0 through DEBUG 5.
        /// </summary>
        public enum eLogLevel
        {
            NONE,
            FATAL,
            ERROR,
            WARNING,
            NOTICE,
            DEBUG,
        };

        /// <summary>
        /// At NONE, only messages logged at NONE pass the filter, so FATAL through DEBUG are
        /// dropped until LogLevel is set.
        /// </summary>
        static private eLogLevel m_LogLevel = eLogLevel.NONE;
        static public eLogLevel LogLevel
        {
            get { return m_LogLevel; }
            set { m_LogLevel = value; }
        }



        static public bool WriteLine(eLogLevel level, string module, string texte)
        {
            TextWriter w = null;

            // A message passes when its rank is at or below LogLevel. With LogLevel WARNING (3),
            // ERROR (2) is written and NOTICE (4) is skipped.
            if ((byte)level <= (byte)m_LogLevel)
            {
                try
                {
                    DateTime now = DateTime.Now;

                    if (!System.IO.Directory.Exists(m_LogFilePath))
                    {
                        System.IO.Directory.CreateDirectory(m_LogFilePath);
                    }

                    // The writer is opened per call and closed in finally, so no handle stays open
                    // between calls and the file name is recomputed each time, moving to a new
                    // file when the date changes.
                    w = OpenLogFile();
                    if (w == null)
                        return false;

                    // Produces day/month/year hour:minute:second.millisecond, then the level name,
                    // module and text, separated by " - ".
                    w.Write(now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " - ");
                    w.Write(level.ToString() + " - ");
                    w.Write(module + " - ");
                    w.WriteLine(texte);

                }
                catch (System.Exception)
                {
                    // An exception returns true, like a successful write; only a null writer gives
                    // false.
                    return true;
                }
                finally
                {
                    if (w != null)
                    {
                        w.Close();
                        w = null;
                    }
                }
            }

            return true;
        }

        public static string BufferToString(byte[] buffer)
        {
            return BufferToString(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Returns "" for a null or empty buffer, an offset past the end, or a span running past
        /// the end. Bytes print in uppercase hex without padding: 0x0A, 0xFF gives "0xA 0xFF ".
        /// </summary>
        public static string BufferToString(byte[] buffer, int offset, int length)
        {
            int i;
            string output = "";

            if (buffer == null)
                return "";

            if (buffer.Length == 0)
                return "";

            if (offset >= buffer.Length)
                return "";

            if ((offset + length) > buffer.Length)
                return "";


            for (i = offset; i < (offset + length); i++)
            {
                output = output + "0x" + string.Format("{0:X}", buffer[i]) + " ";
            }

            return output;

        }

        static private TextWriter OpenLogFile()
        {
            DateTime now = DateTime.Now;
            // The layout is base name, underscore, eight date digits, ".log". PurgeLogs parses the
            // date back out of this layout.
            string fileName = m_LogName + "_" + now.ToString("yyyyMMdd") + ".log";

            try
            {
                // AppendText creates the file if it is absent and appends otherwise. Any failure
                // becomes null, which WriteLine reports as false.
                return File.AppendText(System.IO.Path.Combine(m_LogFilePath, fileName));
            }
            catch
            {
                return null;
            }
        }

        public static void PurgeLogs(DateTime dateDebut)
        {
            string[] liste;

            try
            {
                // If the directory cannot be listed, nothing is purged.
                liste = Directory.GetFiles(m_LogFilePath, m_LogName + "_*.log");
            }
            catch
            {
                return;
            }

            foreach (string fileName in liste)
            {
                try
                {
                    string baseName = Path.GetFileName(fileName);

                    // Takes the eight characters after "name_" as a date at midnight. Comparing it
                    // with a cutoff that carries a time of day with <= 0 deletes files dated on
                    // the cutoff day too. Names that do not parse throw, and the error is logged
                    // in the catch below.
                    if (DateTime.Compare(DateTime.ParseExact(baseName.Substring(m_LogName.Length + 1, 8), "yyyyMMdd",
                                                             System.Globalization.CultureInfo.InvariantCulture), dateDebut) <= 0)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, "LogFile", "Deleting old log file " + baseName);
                        File.Delete(fileName);
                    }

                }
                catch (System.Exception ex)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, "LogFile", "Error trying to purge log files " + ex.Message);
                }
            }

        }
    }
}
