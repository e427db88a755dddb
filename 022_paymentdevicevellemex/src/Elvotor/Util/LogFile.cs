/*
 * Writes timestamped, level-filtered text lines to one log file per day and deletes old daily
 * files. All state is static: the folder, base name and threshold level are shared by every caller
 * and read on each call, so a change takes effect on the next line written. WriteLine creates the
 * folder if needed, opens the day's file through OpenLogFile, appends one line and closes the file
 * again. PurgeLogs lists files by the same name pattern OpenLogFile builds and parses the date
 * back out of each name.
 */
using System;
using System.IO;


namespace Elvotor.Util
{
    class LogFile
    {
        /// <summary>
		/// Log file path
		/// </summary>
        public static string LogFilePath
        {
            set
            {
                m_LogFilePath = value;
            }
            get
            {
                return m_LogFilePath;
            }
        }
        /// <summary>
		/// Log file name
		/// </summary>
        public static string LogFileName
        {
            set
            {
                m_LogName = value;
            }
            get
            {
                return m_LogName;
            }
        }
		private static string m_LogFilePath = "e:\\logs";
		private static string m_LogName = "ixdara";

		public enum eLogLevel
		{
			NONE = 0,
			FATAL = 1,
			ERROR = 2,
			WARNING = 3,
			NOTICE = 4,
			DEBUG = 5
		};
		/// <summary>
		/// With the default NONE, only lines logged at level NONE pass the check in WriteLine, so
		/// every other level is dropped until LogLevel is raised.
		/// </summary>
		private static eLogLevel m_LogLevel = eLogLevel.NONE;
		/// <summary>
		/// Log level
		/// </summary>
        public static eLogLevel LogLevel
		{
			set
			{
				m_LogLevel = value;
			}
			get
			{
				return m_LogLevel;
			}
		}
		/// <summary>
		/// write in log file
		/// </summary>
		public static bool WriteLine(eLogLevel level, string module, string texte)
		{
			TextWriter writer = null;

			/* Check log level */
			if (level <= m_LogLevel)
			{
				try
				{
					DateTime DateHeureDebutCre = DateTime.Now;

                    /* Create directory if needed */
                    if (false == Directory.Exists(m_LogFilePath))
                    {
                        Directory.CreateDirectory(m_LogFilePath);
                    }

                    /* Open log file */
                    writer = OpenLogFile();
					if (writer == null)
					{
						// The finally block still runs here; this is the only path that returns
						// false, since exceptions below are swallowed and the method then returns
						// true.
						return false;
					}
					/* write date */
					writer.Write(DateHeureDebutCre.ToString("dd/MM/yyyy HH:mm:ss.fff") + " - ");
					/* write log level */
					writer.Write(level.ToString() + " - ");
					/* write module */
					writer.Write(module + " - ");
					/* write text */
					writer.WriteLine(texte);
				}
				catch (Exception ex)
				{
					ex.ToString();
				}
				finally
				{
					if (writer != null)
					{
						writer.Close();
						writer = null;
					}
				}
			}

			return true;
		}
		/// <summary>
		/// convert buffer in string
		/// </summary>
		public static string BufferToString(byte[] buffer)
		{
			if (buffer == null)
			{
				return "";
			}

			return BufferToString(buffer, 0, buffer.Length);
		}
		/// <summary>
		/// convert buffer in string
		/// </summary>
		public static string BufferToString(byte[] buffer, int offset, int length)
		{
			string val = "";
			int i;
			if (buffer == null)
			{
				return "";
			}
			if (length == 0)
			{
				return "";
			}
			// A range that runs past the end of the buffer gives an empty string rather than an
			// exception.
			if (buffer.Length < (offset + length))
			{
				return "";
			}
			for (i = offset; i < offset + length; i++)
			{
				// There is no zero padding: byte 10 gives "0xA " and byte 255 gives "0xFF ", so
				// the result always ends with a space.
				val += "0x" + string.Format("{0:X}", buffer[i]) + " ";
			}
			return val;
		}
        /// <summary>
        /// Open log file
        /// </summary>
        private static TextWriter OpenLogFile()
		{
			TextWriter writer;

			DateTime DateHeureDebutCre = DateTime.Now;
			// The name is rebuilt on each call, so lines written after midnight go to the next
			// day's file.
			string fileName = m_LogName + "_" + DateHeureDebutCre.ToString("yyyyMMdd") + ".log";
			try
			{
				/* append log file */
                writer = File.AppendText(Path.Combine(m_LogFilePath, fileName));
			}
			catch
			{
				return null;
			}
			return writer;
		}

		/// <summary>
		/// Purge log files
		/// </summary>
        public static void PurgeLogs(DateTime dateDebut)
        {
            string[] txtList;
            /* find all log file */
            try
            {
                txtList = Directory.GetFiles(m_LogFilePath, m_LogName + "_*.log");
            }
            catch
            {
                // Any listing failure, such as a missing folder, ends the purge without logging.
                return;
            }

            foreach (string f in txtList)
            {
                try
                {
                    // Keeps only the file name, whatever separator ends the folder path.
                    string file = Path.GetFileName(f);

                    /* extract date */
                    if (DateTime.Compare(DateTime.ParseExact(file.Substring(m_LogName.Length + 1, 8),
                        "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture), dateDebut) <= 0)
                    {
                        /* delete file */
                        WriteLine(eLogLevel.NOTICE, "LogFile", "Deleting old log file " + file);

                        File.Delete(f);
                    }
                }
                catch (Exception ex)
                {
                    WriteLine(eLogLevel.ERROR, "LogFile", "Error trying to purge log files " + ex.Message);
                }
            }
        }
    }
}
