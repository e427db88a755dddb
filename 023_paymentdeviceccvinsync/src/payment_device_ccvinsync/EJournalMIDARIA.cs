using System;
using System.IO;
using System.Globalization;

namespace payment_device_ccvinsync
{
  class EJournalMIDARIA
  {
    private static string m_LogFilePath = "e:\\logs";
    private static string m_LogName = "ixdara";

    public EJournalMIDARIA()
    {
    }

    #region Properties

    public static string LogFilePath
    {
      get { return m_LogFilePath; }
      set { m_LogFilePath = value; }
    }

    public static string LogFileName
    {
      get { return m_LogName; }
      set { m_LogName = value; }
    }

    #endregion

    #region Logs

    /// <summary>
    /// writes the log file
    /// </summary>
    /// <returns>returns if a log file has been written or not</returns>
    public static bool WriteLine(string texte)
    {

      TextWriter writer = null;

      try
      {
        if (!Directory.Exists(m_LogFilePath))
        {
          // Try to create the directory.
          Directory.CreateDirectory(m_LogFilePath);
        }

        writer = OpenLogFile();

        if (writer == null)
        {
          return (false);
        }

        writer.WriteLine(texte);
      }
      catch
      {
        // don't panic!!
      }
      finally
      {
        if (writer != null)
        {
          // Closing in finally releases the file even when the write throws, so the next call can
          // append to it.
          writer.Close();
          writer = null;
        }
      }

      // Also returns true when creating the folder or writing throws; only a failed open returns
      // false.
      return (true);
    }

    private static TextWriter OpenLogFile()
    {
      string logFileName;
      DateTime now = DateTime.Now;

      // Names are like "ixdara_yyyyMMdd.log"; PurgeLogs reads the date from the 8 characters
      // after the name and underscore.
      logFileName = m_LogName + "_" + now.ToString("yyyyMMdd") + ".log";

      try
      {
        return File.AppendText(Path.Combine(m_LogFilePath, logFileName));
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// The parsed file date is midnight, so a dateDebut with a time of day still deletes that day's
    /// file.
    /// </summary>
    public static void PurgeLogs(DateTime dateDebut)
    {
      // on charge la liste des fichiers log
      string[] filenames;
      try
      {
        // If the folder is missing or unreadable, nothing is purged or logged.
        filenames = Directory.GetFiles(m_LogFilePath, m_LogName + "_*.log");
      }
      catch
      {
        // pas de fichier, pas de solution ...
        return;
      }

      foreach (string filename in filenames)
      {
        try
        {
          // on charge le fichier
          string shortFileName = Path.GetFileName(filename);
          // extraction de la date
          DateTime fileDate = DateTime.ParseExact(shortFileName.Substring(m_LogName.Length + 1 /*separateur pour la date en +*/, 8), "yyyyMMdd", CultureInfo.InvariantCulture);

          // et on supprime !!
          if (DateTime.Compare(fileDate, dateDebut) <= 0)
          {
            Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.NOTICE, "EJournalMIDARIA",
              "Deleting old log file " + shortFileName);
            File.Delete(filename);
          }
        }
        catch (Exception ex)
        {
          Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, "EJournalMIDARIA",
            "Error trying to purge log files " + ex.Message);
        }
      }
    }


    #endregion

  }
}
