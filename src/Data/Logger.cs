using System;
using System.IO;

namespace Telmetra.Data
{
    /// <summary>
    /// A text log file with one time-stamped, levelled line per call. Calls below the level set
    /// are dropped. Safe to call from several threads.
    /// </summary>
    public class Logger : IDisposable
    {
        public enum LogType
        {
            debug,
            info,
            warn,
            error
        }

        private readonly object m_Lock = new object();
        private StreamWriter m_Writer;
        private LogType m_Level = LogType.info;

        public bool AutoFlush
        {
            // Reads false while no file is open, and a value set before Open is not kept.
            get { lock (m_Lock) return m_Writer != null && m_Writer.AutoFlush; }
            set { lock (m_Lock) if (m_Writer != null) m_Writer.AutoFlush = value; }
        }

        /// <summary>
        /// Opens the file for appending; throws when it cannot be opened.
        /// </summary>
        public void Open(string path)
        {
            lock (m_Lock)
                m_Writer = new StreamWriter(path, true);
        }

        public void SetLevel(LogType level)
        {
            m_Level = level;
        }

        public void Debug(string format, params object[] args)
        {
            Write(LogType.debug, format, args);
        }

        public void Info(string format, params object[] args)
        {
            Write(LogType.info, format, args);
        }

        public void Warn(string format, params object[] args)
        {
            Write(LogType.warn, format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write(LogType.error, format, args);
        }

        private void Write(LogType type, string format, object[] args)
        {
            // Compares by enum order (debug < info < warn < error), so level warn drops debug and
            // info lines.
            if (type < m_Level)
                return;

            // With no args the format is written as is, so braces in such a message need no
            // escaping.
            string text = args.Length == 0 ? format : String.Format(format, args);
            lock (m_Lock)
            {
                // Lines written before Open or after Close are dropped without an error.
                if (m_Writer != null)
                    m_Writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} {2}", DateTime.Now, type, text);
            }
        }

        public void Close()
        {
            lock (m_Lock)
            {
                if (m_Writer != null)
                    m_Writer.Close();
                // Close can be called more than once.
                m_Writer = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
