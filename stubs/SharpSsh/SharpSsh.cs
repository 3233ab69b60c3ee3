// Stand-in for Tamir.SharpSSH (no package serves it): the Scp class and the two exception types the
// caller uses, handing on to SSH.NET's Renci.SshNet.ScpClient. Connection and authentication
// failures come out as JSchException, failures while copying as SshTransferException. Like SSH.NET
// without a HostKeyReceived handler, it accepts any host key.
using System;
using System.IO;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;
using Tamir.SharpSsh.jsch;

namespace Tamir.SharpSsh
{
	public class Scp
	{
		private string host;
		private string user;
		private string password;
		private ScpClient client;

		public Scp(string host, string user, string password)
		{
			this.host = host;
			this.user = user;
			this.password = password;
		}

		public void Connect(int port)
		{
			Close();
			client = new ScpClient(host, port, user, password);
			try
			{
				client.Connect();
			}
			catch (SshException e)
			{
				throw new JSchException("Could not connect to " + user + "@" + host + ":" + port + ": " + e.Message, e);
			}
			catch (SocketException e)
			{
				throw new JSchException("Could not connect to " + host + ":" + port + ": " + e.Message, e);
			}
		}

		/// <summary>
		/// Copies the local file to remotePath (a file path on the remote host).
		/// </summary>
		public void To(string localPath, string remotePath)
		{
			if (client == null || !client.IsConnected)
				throw new JSchException("Not connected to " + host);
			try
			{
				client.Upload(new FileInfo(localPath), remotePath);
			}
			catch (SshException e)
			{
				throw new SshTransferException("Copying " + localPath + " to " + host + ":" + remotePath + " failed: " + e.Message, e);
			}
			catch (SocketException e)
			{
				throw new SshTransferException("Copying " + localPath + " to " + host + ":" + remotePath + " failed: " + e.Message, e);
			}
		}

		public void Close()
		{
			if (client == null)
				return;
			// Close runs in the caller's finally, so a failing disconnect must not hide the error
			// that got it there.
			try
			{
				if (client.IsConnected)
					client.Disconnect();
			}
			catch (SshException)
			{
			}
			catch (SocketException)
			{
			}
			finally
			{
				client.Dispose();
				client = null;
			}
		}
	}

	public class SshTransferException : Exception
	{
		public SshTransferException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}

namespace Tamir.SharpSsh.jsch
{
	public class JSchException : Exception
	{
		public JSchException(string message)
			: base(message)
		{
		}

		public JSchException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
