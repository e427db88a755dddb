/*
 * Writes event lines to one log file, filtered by level and rotated by size. The constructor
 * prepares the folder and, unless appending, removes the old file. WriteEvent then checks the
 * level, builds the line and, under one lock, rotates the file and appends to it.
 */
using System;
using System.IO;

namespace RALSALIA.OPI
{
    /// <summary>
    /// The FlowManager's log file. An event is written when its level is at least LogLevel
    /// (0 = every detail, 2 = important only). When the file passes LogSplitSize MB (0 = never)
    /// it is moved aside to FileName.1 and a new one is started.
    /// </summary>
    public class EventPad
    {
        public enum EventType { Info, Warning, Error }

        /// <summary>
        /// The values are the Level numbers that WriteEvent compares against LogLevel.
        /// </summary>
        public enum Verbosity { High = 0, Medium = 2 }

        /// <summary>
        /// Serialises the size check, the move and the append of this instance, so two threads
        /// cannot both rotate the file or interleave their lines.
        /// </summary>
        private readonly object m_Lock = new object();
        private string m_FileName;
        private bool m_Append;
        private string m_DateFormat;
        private int m_LogLevel;
        private int m_LogSplitSize;

        public EventPad(string FileName, bool Append, string DateFormat, int LogLevel, int LogSplitSize)
        {
            m_FileName = FileName;
            m_Append = Append;
            m_DateFormat = DateFormat;
            m_LogLevel = LogLevel;
            m_LogSplitSize = LogSplitSize;
            // An empty or null file name creates no folder, and WriteEvent then writes nothing at
            // all.
            if (!string.IsNullOrEmpty(m_FileName))
            {
                string l_Folder = Path.GetDirectoryName(Path.GetFullPath(m_FileName));
                Directory.CreateDirectory(l_Folder);
                // Without Append, each new EventPad starts from an empty file.
                if (!m_Append && File.Exists(m_FileName))
                    File.Delete(m_FileName);
            }
        }

        public string FileName
        {
            get { return m_FileName; }
        }

        public int LogLevel
        {
            get { return m_LogLevel; }
        }

        public void WriteEvent(EventType Type, string Text, bool WithTimeStamp, int Level)
        {
            // With LogLevel 2, an event of Level 0 or 1 is dropped and Level 2 or more is written.
            if (Level < m_LogLevel || string.IsNullOrEmpty(m_FileName))
                return;
            // PadRight(8) keeps the text column aligned, because the longest type name, Warning,
            // has seven letters.
            string l_Line = WithTimeStamp ? DateTime.Now.ToString(m_DateFormat) + " " + Type.ToString().PadRight(8) + Text : Text;
            lock (m_Lock)
            {
                // Any I/O error drops this one event, and no exception reaches the caller.
                try
                {
                    FileInfo l_File = new FileInfo(m_FileName);
                    // Example: LogSplitSize 5 rotates once the file exceeds 5 × 1024 × 1024 =
                    // 5,242,880 bytes. The long factors keep large sizes from overflowing int, and
                    // the overwrite keeps only one older file.
                    if (m_LogSplitSize > 0 && l_File.Exists && l_File.Length > m_LogSplitSize * 1024L * 1024L)
                        File.Move(m_FileName, m_FileName + ".1", true);
                    File.AppendAllText(m_FileName, l_Line + Environment.NewLine);
                }
                catch { }
            }
        }
    }
}

namespace RALSALIA.OPI.Loggers
{
}
