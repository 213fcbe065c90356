/*
 * Event data for FileChangeEventHandler. MyDirectory reuses one instance and sets FileName to each
 * file before raising the event.
 */
using System;

namespace SicherungDLL.Directorys
{
	public delegate void FileChangeEventHandler(object source, FileChangeEventArgs e);

	public class FileChangeEventArgs : System.EventArgs
	{
		private string file;

		public FileChangeEventArgs(string inFile)
		{
			file = inFile;

		}

		public string FileName
		{
			set { file = value;  }
			get { return file; }
		}

		
	}
}
