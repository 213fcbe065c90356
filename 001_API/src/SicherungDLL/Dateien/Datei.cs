using System;
using System.Collections.Specialized;
using System.Windows.Forms;

namespace SicherungDLL.Dateien
{
    /// <summary>
    /// The library's log. The program hands it its log collection and log box; entries get the
    /// same form as Hauptfenster.writeToLogfile writes them.
    /// </summary>
    public static class Datei
    {
        public static StringCollection Collection;
        public static TextBox Box;
        /// <summary>
        /// While true nothing is logged, so an aborted copy thread writes no errors.
        /// </summary>
        public static bool NoLog;

        public static void writeToLogfile(string text)
        {
            if (NoLog)
                return;
            if (Box != null && Box.InvokeRequired)
            {
                // Called from the copy thread: the box is written on its own thread.
                Box.Invoke(new Action<string>(writeToLogfile), text);
                return;
            }
            string time = DateTime.Now.ToString() + " -- " + text;
            if (Collection != null)
                Collection.Add(time);
            if (Box != null)
                Box.Text = Box.Text + time + Environment.NewLine;
        }

        /// <summary>
        /// The folder of a source entry: Outlook entries are "path;flag", others a plain path.
        /// </summary>
        public static string GetPfad(string eintrag)
        {
            return eintrag.Split(';')[0];
        }
    }
}
