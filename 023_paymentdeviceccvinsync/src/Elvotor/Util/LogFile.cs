using System;
using System.Globalization;
using System.IO;

namespace Elvotor.Util
{
    /// <summary>
    /// Static logger shared by the whole process; a path, name or level set by any caller applies
    /// to every later write.
    /// </summary>
    class LogFile
    {
        // *** CONSTANTS ***

        // Change the next line to where log file should be written
        private static string m_LogFilePath = "e:\\logs";
        private static string m_LogName = "ixdara";

        public static string LogFilePath { get { return m_LogFilePath; } set { m_LogFilePath = value; } }
        public static string LogFileName { get { return m_LogName; } set { m_LogName = value; } }
        public static eLogLevel LogLevel { get { return m_LogLevel; } set { m_LogLevel = value; } }

        // level of debugging show : none < ... < debug
        public  enum eLogLevel
        {
            /// <summary>
            /// Order matters: a line is written only when its level is at or below LogLevel, so
            /// with NONE configured only NONE-level lines pass.
            /// </summary>
            NONE = 0,
            FATAL,
            ERROR,
            WARNING,
            NOTICE,
            DEBUG
        }
        
        // what must be shown (nothing by default, safety !)
        private static LogFile.eLogLevel m_LogLevel = eLogLevel.NONE;

        /// <summary>
        /// Write a line into the log file
        /// </summary>
        /// <param name="level">log level of this writing</param>
        /// <param name="module">name of the caller</param>
        /// <param name="texte">text to write</param>
        /// <returns>if writing is ok</returns>
        public static bool WriteLine(eLogLevel level, String module, string texte)
        {
            TextWriter tw = null;

            // Lines above the configured level are dropped but still return true.
            if (level <= m_LogLevel)
            {
                try
                {
                    DateTime now = DateTime.Now;

                    if (!Directory.Exists(m_LogFilePath))
                    {
                        Directory.CreateDirectory(m_LogFilePath);
                    }

                    // The file is reopened and closed for every line, so the name follows the
                    // current day and a new file starts after midnight.
                    tw = OpenLogFile();
                    if (tw == null)
                    {
                        // False only when the file cannot be opened; any later write error is
                        // swallowed and true is returned.
                        return false;
                    }

                    tw.Write(now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " - ");
                    tw.Write(level.ToString() + " - ");
                    tw.Write(module + " - ");
                    tw.WriteLine(texte);
                }
                catch (Exception)
                {
                    // nothing is done, log writing must not generate a fatal error
                }
                finally
                {
                    if (tw != null)
                    {
                        tw.Close();
                        tw = null;
                    }
                }
            }
            return true;
        }

        public static string BufferToString(byte[] buffer)
        {
            int i;
            string bufferstr = "";

            if (buffer == null)
            {
                return ("");
            }
            if (buffer.Length == 0)
            {
                return "";
            }
            
            for (i = 0; i < buffer.Length; i++)
            {
                // {0:X} does not pad, so bytes 0x0A, 0xFF give "0xA 0xFF " with a trailing space.
                bufferstr += "0x" + String.Format("{0:X}", buffer[i]) + " ";
            }
            return bufferstr;
        }

        /// <summary>
        /// Open or create the log file
        /// </summary>
        /// <returns>writer on the log file, null on error</returns>
        private static TextWriter OpenLogFile()
        {
            DateTime now = DateTime.Now;
            string fileName;

            // One file per day, named name_yyyyMMdd.log inside LogFilePath.
            fileName = m_LogName + "_" + now.ToString("yyyyMMdd") + ".log";

            try
            {
                return File.AppendText(Path.Combine(m_LogFilePath, fileName));
            }
            catch
            {
                // nothing is done, log writing must not generate a fatal error so we return null
                return null;
            }
        }

        /// <summary>
        /// Purge log files below a date
        /// </summary>
        /// <param name="dateDebut">min date to remove</param>
        public static void PurgeLogs(DateTime dateDebut)
        {
            string fileName;
            string[] fileNames;

            try
            {
                fileNames = Directory.GetFiles(m_LogFilePath, m_LogName + "_*.log");
            }
            catch
            {
                return;
            }

            foreach (string currentFileName in fileNames)
            {
                try
                {
                    // Keeps only the file name. The eight characters after "name_" must
                    // parse as yyyyMMdd, otherwise the exception is logged and the file is kept.
                    fileName = Path.GetFileName(currentFileName);
                    // A parsed date is midnight, so a file from the cutoff day is deleted when
                    // dateDebut carries a time of day.
                    if (DateTime.Compare(DateTime.ParseExact(fileName.Substring(m_LogName.Length + 1, 8), "yyyyMMdd", CultureInfo.InvariantCulture), dateDebut)
                        <= 0)
                    {
                        LogFile.WriteLine(eLogLevel.NOTICE, "LogFile", "Deleting old log file " + fileName);
                        File.Delete(currentFileName);
                    }
                }
                catch(Exception ex)
                {
                    LogFile.WriteLine(eLogLevel.ERROR, "LogFile", "Error trying to purge log files " + ex.Message);
                }
            }
        }
    }
}
