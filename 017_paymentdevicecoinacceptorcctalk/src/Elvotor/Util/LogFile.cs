using System;
using System.IO;
using System.Globalization;

namespace Elvotor.Util
{
    /// <summary>
    /// Gestion du fichier de logs (traces)
    ///
    /// La méthode WriteLine écrit dans ce fichier de logs ou non selon
    /// le niveau de traces configuré.
    /// Format de sortie: JJ/MM/AAAA HH:MM:SS.mmm - [<__levelDescription__>] -
    /// [Tag] - <__texte__>
    /// </summary>
    internal class LogFile
    {
        /// <summary>Niveau des traces pour les logs</summary>
        public enum eLogLevel : int
        {
            /// <summary>
            /// Values rise with verbosity. WriteLine writes a message only when its value is at
            /// most the configured level, so NOTICE messages appear under NOTICE and DEBUG but not
            /// under WARNING. Keep this order when adding levels.
            /// </summary>
            NONE = 0x00,    // aucun log
            FATAL = 0x01,   // logs d'erreur bloquante
            ERROR = 0x02,   // logs d'erreur
            WARNING = 0x03, // logs d'avertissement
            NOTICE = 0x04,  // logs d'information
            DEBUG = 0x05    // logs de debug
        }

        /// <summary>Répertoire de stockage fichiers de logs</summary>
        static private string m_LogFilePath = "e:\\logs";

        /// <summary>Nom du fichier de logs</summary>
        static private string m_LogName = "ixdara";

        /// <summary>Niveau de traces</summary>
        static private LogFile.eLogLevel m_LogLevel = LogFile.eLogLevel.NONE;

        /// <summary>Accesseur en lecture/écriture du LogFilePath</summary>
        public static string LogFilePath
        {
            get { return m_LogFilePath; }
            set { m_LogFilePath = value; }
        }

        /// <summary>Accesseur en lecture/écriture du LogName</summary>
        public static string LogFileName
        {
            get { return m_LogName; }
            set { m_LogName = value; }
        }

        /// <summary>Accesseur en lecture/écriture du LogLogLevel</summary>
        public static LogFile.eLogLevel LogLevel
        {
            get { return m_LogLevel; }
            set { m_LogLevel = value; }
        }

        /// <summary>
        /// Ecriture d'un message de log
        ///
        /// Met en forme le message et l'écrit dans le fichier des logs.
        /// Renvoi false en cas d'erreur
        /// Format de sortie: JJ/MM/AAAA HH:MM:SS.mmm - [<__level__>] -
        /// [Tag] - <__texte__>
        /// </summary>
        /// <param name="level">Niveau de trace</param>
        /// <param name="module">Module l'origine du message</param>
        /// <param name="texte">Message à écrire</param>
        /// <return>true si ok, false sinon</return>
        public static bool WriteLine(LogFile.eLogLevel level, string module, string texte)
        {
            // The file is opened and closed on every call, so no handle is held between messages,
            // and lines written on a new day go to a new file.
            System.IO.TextWriter pp_logFile = null;

            // Les logs ne sont possibles que si le niveau de log configuré
            // le permet
            if (level <= LogFile.m_LogLevel)
            {
                // Any exception while writing is swallowed, so logging never interrupts the
                // caller.
                try
                {
                    System.DateTime DateTime = System.DateTime.Now;

                    // Création du répertoire des logs si nécessaire
                    if (!System.IO.Directory.Exists(m_LogFilePath))
                    {
                        System.IO.Directory.CreateDirectory(m_LogFilePath);
                    }

                    // Ouverture fichier de logs courant (crée si besoin)
                    pp_logFile = OpenLogFile();
                    if (pp_logFile == null)
                    {
                        return false;
                    }

                    // Ecriture date
                    pp_logFile.Write(DateTime.ToString("dd/MM/yyyy HH:mm:ss.fff")
                                     + " - ");

                    // Ecriture niveau
                    pp_logFile.Write(level.ToString() + " - ");

                    // Ecriture module
                    pp_logFile.Write(module + " - ");

                    // Ecriture texte
                    pp_logFile.WriteLine(texte);
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Closing here flushes what was written, even when a write threw.
                    if (pp_logFile != null)
                    {
                        pp_logFile.Close();
                        pp_logFile = null;
                    }
                }
            }

            // Returns false only when the file cannot be opened. A message filtered out by level,
            // or one whose write throws, still returns true.
            return true;
        }

        /// <summary>
        /// Affiche un buffer dans les logs
        ///
        /// Chaque caractère est pris en compte
        /// </summary>
        /// <param name="buffer">Buffer</param>
        /// <return>Chaine de caractères avec les valeurs hexadecimales</return>
        public static string BufferToString(byte[] buffer)
        {
            // A null buffer gives an empty string.
            return BufferToString(buffer, 0, buffer == null ? 0 : buffer.Length);
        }

        /// <summary>
        /// Affiche un buffer dans les logs
        ///
        /// Chaque caractère est pris en compte
        /// </summary>
        /// <param name="buffer">Buffer</param>
        /// <param name="offset">Offset de début</param>
        /// <param name="length">Longeur du buffer à afficher</param>
        /// <return>Chaine de caractères avec les valeurs hexadecimales</return>
        public static string BufferToString(byte[] buffer, int offset, int length)
        {
            int ii;
            string outStr = "";

            // Aucune buffer en entrée
            if (buffer == null)
            {
                return "";
            }

            // Buffer vide
            if (buffer.Length == 0)
            {
                return "";
            }

            // Parametres d'entrées errones
            if (offset >= buffer.Length)
            {
                return "";
            }
            // The whole range must lie inside the buffer. A request that runs past the end gives
            // an empty string rather than a partial dump.
            if (offset + length > buffer.Length)
            {
                return "";
            }

            // Effectue la concaténation du buffer
            for (ii = offset; ii < offset + length; ii++)
            {
                // Bytes are not zero-padded: 0x05 prints as "0x5 " and 0xAB as "0xAB ", each
                // followed by a space.
                outStr = outStr + "0x" + string.Format("{0:X}", buffer[ii]) + " ";
            }

            return outStr;
        }

        /// <summary>
        /// Ouverture (création si besoin) du fichier de logs courant
        /// </summary>
        /// <return>
        /// TextWriter pour le fichier de logs courant ou null si erreur.
        /// </return>
        private static System.IO.TextWriter OpenLogFile()
        {
            // The name is "<LogFileName>_yyyyMMdd.log" for the current day, which is the pattern
            // PurgeLogs relies on.
            System.DateTime DateTime = System.DateTime.Now;
            string nomFichier;

            // Construction du nom du fichier
            nomFichier = m_LogName + "_" + DateTime.ToString("yyyyMMdd") + ".log";

            // Création/ouverture du fichier
            try
            {
                // Ouvre ou crée le fichier (avec append), à
                // l'emplacement chemin+nom
                return System.IO.File.AppendText(System.IO.Path.Combine(m_LogFilePath, nomFichier));
            }
            catch
            {
                // Erreur à l'écriture
                return null;
            }
        }

        /// <summary>
        /// Deletes log files whose embedded date is on or before dateDebut, so the bound is
        /// inclusive. A directory that cannot be listed ends the purge silently. A file whose name
        /// does not parse is logged and skipped.
        /// </summary>
        public static void PurgeLogs(DateTime dateDebut)
        {
            string[] filesList;

            try
            {
                filesList = System.IO.Directory.GetFiles(m_LogFilePath, m_LogName + "_*.log");
            }
            catch
            {
                return;
            }

            foreach (string fileName in filesList)
            {
                try
                {
                    // Keeps the bare file name of the path returned by GetFiles, whatever
                    // separator ends the folder path.
                    string shortFileName = Path.GetFileName(fileName);
                    // The eight characters after "<name>_" are parsed as yyyyMMdd. A file that
                    // matches the pattern but has other text there throws and is skipped.
                    DateTime fileDate = DateTime.ParseExact(shortFileName.Substring(m_LogName.Length + 1, 8), "yyyyMMdd", CultureInfo.InvariantCulture);
                    if (DateTime.Compare(fileDate, dateDebut) <= 0)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, "LogFile", "Deleting old log file " + shortFileName);
                        System.IO.File.Delete(fileName);
                    }
                }
                catch (Exception ex)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, "LogFile", "Error trying to purge log files " + ex.Message);
                }

            }

        }

    }
}
