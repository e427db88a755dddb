using System;
using System.Globalization;
using System.IO;

namespace Elvotor.Util
{
    /// <summary>
    /// Gestion des logs via LogFile
    /// </summary>
    internal class LogFile
    {
        /// <summary>
        /// Chemin ou se trouvent les fichiers log
        /// </summary>
        private static string m_LogFilePath = @"e:\logs";

        /// <summary>
        /// Nom de base des fichiers log
        /// </summary>
        private static string m_LogName = "ixdara";

        /// <summary>
        /// Niveau de logs choisi
        /// </summary>
        private static eLogLevel m_LogLevel = eLogLevel.NONE;

        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Chemin ou sont les fichiers logs
        /// </summary>
        //-------------------------------------------------------------------------------------------
        public static string LogFilePath
        {
            get { return m_LogFilePath; }
            set { m_LogFilePath = value; }
        }

        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Nom de base des fichiers logs
        /// </summary>
        //-------------------------------------------------------------------------------------------
        public static string LogFileName
        {
            get { return m_LogName; }
            set { m_LogName = value; }
        }

        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Niveau de log choisi
        /// </summary>
        //-------------------------------------------------------------------------------------------
        public static eLogLevel LogLevel
        {
            get { return m_LogLevel; }
            set { m_LogLevel = value; }
        }

        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Test LogLevel enum
        /// </summary>
        //-------------------------------------------------------------------------------------------
        public enum eLogLevel
        {
            /// <summary>
            /// Higher values are more verbose. A message is written only when its level is at or
            /// below LogLevel, so with the default NONE only messages passed at NONE itself get
            /// through.
            /// </summary>
            NONE,       // 0
            FATAL,      // 1
            ERROR,      // 2
            WARNING,    // 3
            NOTICE,     // 4
            DEBUG       // 5
        }

        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Add a newline terminated string to a the log
        /// </summary>
        /// <param name="level">Niveau du message</param>
        /// <param name="module">Module emetteur</param>
        /// <param name="texte">Texte a ajouter</param>
        //-------------------------------------------------------------------------------------------
        public static bool WriteLine(eLogLevel level, String module, string texte)
        {
            TextWriter textWr = null;

            // Filtering happens before any file access, so a filtered message costs no disk I/O.
            if (level <= m_LogLevel)
            {
                try
                {
                    DateTime dateFile = DateTime.Now;

                    // The folder is recreated on any write that finds it missing, so it can be
                    // deleted while the program runs.
                    if (!Directory.Exists(m_LogFilePath))
                        Directory.CreateDirectory(m_LogFilePath);

                    // Open the log file
                    textWr = OpenLogFile();
                    // Returns false only when the file cannot be opened; filtered-out messages and
                    // failed writes still return true.
                    if (textWr == null)
                        return false;

                    // Line format is "dd/MM/yyyy HH:mm:ss.fff - LEVEL - module - text"; in a
                    // custom .NET format the "/" is the current culture's date separator.
                    textWr.Write(dateFile.ToString("dd/MM/yyyy HH:mm:ss.fff") + " - ");

                    textWr.Write(level.ToString() + " - ");
                    textWr.Write(module + " - ");
                    textWr.WriteLine(texte);

                }
                catch (Exception)
                {
                }
                finally
                {
                    // Close the log file
                    if (textWr != null)
                    {
                        // The file is closed after every line, so each message reaches disk and no
                        // handle is held between calls.
                        textWr.Close();
                        textWr = null;
                    }
                }
            }
            return true;
        }


        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Transforme le contenu d'un buffer binaire en une chaine hexa
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        //-------------------------------------------------------------------------------------------
        public static string BufferToString(byte[] buffer)
        {
            return BufferToString(buffer, 0, buffer == null ? 0 : buffer.Length);
        }

        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Transforme le contenu d'un buffer binaire en une chaine hexa
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        //-------------------------------------------------------------------------------------------
        public static string BufferToString(byte[] buffer, int offset, int length)
        {
            int i;
            string line = "";

            // Null, empty or out-of-range input gives an empty string rather than an exception; a
            // zero length with a valid offset also gives "".
            if (buffer == null)
                return "";

            if (buffer.Length == 0)
                return "";

            if (offset >= buffer.Length)
                return "";

            if (offset + length > buffer.Length)
                return "";

            for (i = offset; i < offset + length; i++)
            {
                // Bytes are not zero-padded and each is followed by a space, e.g. {0x0A, 0xFF}
                // gives "0xA 0xFF ".
                line = line + "0x" + String.Format("{0:X}", buffer[i]) + " ";
            }
            return line;
        }

        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Open the log file
        /// </summary>
        //-------------------------------------------------------------------------------------------
        private static TextWriter OpenLogFile()
        {
            string sFileName;
            DateTime dateFile = DateTime.Now;

            // The name is rebuilt on every open, so messages after midnight go to the new day's
            // file, named base_yyyyMMdd.log.
            sFileName = m_LogName + "_" + dateFile.ToString("yyyyMMdd") + ".log";
            try
            {
                // AppendText creates the file when it is missing and appends to it otherwise.
                return File.AppendText(Path.Combine(m_LogFilePath, sFileName));
            }
            catch
            {
                return null;
            }
        }

        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// Purge les fichiers logs
        /// </summary>
        /// <param name="dateDebut">
        /// Ignore les fichiers logs que l'on souhaite garder
        /// Se base sur le string yyyyMMdd du nom du fichier log
        /// </param>
        //-------------------------------------------------------------------------------------------
        public static void PurgeLogs(DateTime dateDebut)
        {
            string[] tab;
            try
            {
                // Only files matching base_*.log are candidates; an unreadable or missing folder
                // ends the purge silently.
                tab = Directory.GetFiles(m_LogFilePath, m_LogName + "_*.log");
            }
            catch
            {
                return;
            }

            foreach (string file in tab)
            {
                try
                {
                    // Keeps only the file name. The date is then read as the 8
                    // characters after the base name and its underscore.
                    string f = Path.GetFileName(file);
                    //verify name and date, __yyyymmdd.log
                    if (DateTime.Compare(DateTime.ParseExact(f.Substring(m_LogName.Length + 1, 8), "yyyyMMdd", CultureInfo.InvariantCulture), dateDebut) <= 0)
                    {
                        // Files dated on or before dateDebut are deleted. A name whose 8
                        // characters are not a yyyyMMdd date throws, is logged, and the loop moves
                        // on.
                        WriteLine(eLogLevel.NOTICE, "LogFile", "Deleting old log file " + f);
                        File.Delete(file);
                    }
                }
                catch (Exception e)
                {
                    WriteLine(eLogLevel.ERROR, "LogFile", "Error trying to purge log files " + e.Message);
                }
            }
            return;
        }

    }
}
