// Stand-in for WinTail.Tail, the tail class of the published WinTail tool (no package serves it),
// with only the members the manager calls. Start begins a background worker thread that looks at
// the file every quarter second and raises MoreData with the text appended since the last look,
// starting from the file's end at Start (a file that appears later is read from its beginning).
// A file that shrinks (rolled over by the logger) is read again from its beginning. The path may be
// "" or name no file: the worker then just waits for it. The file is opened shared, so the writer
// is never blocked, and decoded with the system's default encoding, as log4net writes it. Stop
// ends the worker.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace WinTail
{
	public delegate void MoreDataHandler(object sender, string newData);

	public class Tail
	{
		private const int PollMilliseconds = 250;

		private readonly string path;
		private readonly ManualResetEvent stopped = new ManualResetEvent(false);
		private Thread worker;

		public event MoreDataHandler MoreData;

		public Tail(string path)
		{
			this.path = path;
		}

		public void Start()
		{
			stopped.Reset();
			long position = fileLength();
			worker = new Thread(() => run(position));
			worker.IsBackground = true;
			worker.Name = "Tail " + path;
			worker.Start();
		}

		/// <summary>
		/// Signals the worker to end; it doesn't wait, so it may be called from a MoreData handler's
		/// thread or from one that the handler is waiting on.
		/// </summary>
		public void Stop()
		{
			stopped.Set();
		}

		private long fileLength()
		{
			try
			{
				return File.Exists(path) ? new FileInfo(path).Length : 0;
			}
			catch (Exception)
			{
				return 0;
			}
		}

		private void run(long position)
		{
			Decoder decoder = Encoding.Default.GetDecoder();
			var buffer = new byte[8192];
			var chars = new char[Encoding.Default.GetMaxCharCount(buffer.Length)];
			while (!stopped.WaitOne(PollMilliseconds))
			{
				if (!File.Exists(path))
				{
					continue;
				}
				var text = new StringBuilder();
				try
				{
					using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
					{
						if (stream.Length < position)
						{
							position = 0;
							decoder.Reset();
						}
						stream.Seek(position, SeekOrigin.Begin);
						int read;
						while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
						{
							position += read;
							text.Append(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));
						}
					}
				}
				catch (IOException)
				{
					// The file went away or is being rolled over: look again next time.
				}
				if (text.Length > 0 && !stopped.WaitOne(0))
				{
					MoreDataHandler handler = MoreData;
					if (handler != null)
					{
						handler(this, text.ToString());
					}
				}
			}
		}
	}
}
