/*
 * Copies one local file to a remote directory over SCP with SharpSsh and turns the outcome into a
 * job status. Process takes the first entries of the job's FilesToScp and RemoteFileNames arrays.
 * CopyFile opens a new connection for each call with the configured host, user, password and port.
 */
using System;
using System.IO;

using Tamir.SharpSsh;
using Tamir.SharpSsh.jsch;

namespace Lantaria.Pod.PreProcessor {
	/// <summary>
	/// Uses Secure Copy from http://www.sharpssh.org
	/// </summary>
	class ScpAgent: IProcessor {

		/// <summary>
		/// Status codes that CopyFile returns and Process maps. Any value other than 1 or 2 counts
		/// as success.
		/// </summary>
		private const int SCP_STATUS_SUCCESS = 0;
		private const int SCP_STATUS_ERROR = 1;
		private const int SCP_STATUS_FATAL = 2;
		
		private int remotePort=22;
		private log4net.ILog logger;

		private string strRemoteHost;
		private string strUserName;
		private string strUserPassword;
		private string strRemoteDir;
		
		public log4net.ILog Logger { set { logger = value;} }

		public string RemoteHost {
			set{ strRemoteHost = value; }
		}

		public string RemoteDir {
			set{
				strRemoteDir = value;
				// Picks the separator from the value itself: any '/' means forward slash,
				// otherwise backslash. "/upload" becomes "/upload/", "D:\in" becomes "D:\in\".
				string lastCharacter = strRemoteDir.IndexOf('/') != -1 ? "/" : "\\";
				if( ! strRemoteDir.EndsWith(lastCharacter) )
				{
					strRemoteDir +=lastCharacter;
				}
			}
		}

		public string UserName {
			set{ strUserName = value; }
		}

		public string UserPassword {
			set{ strUserPassword = value; }
		}
		
		public int RemotePort
		{
			set{ remotePort = value; }
		}
		
		public void Process(ProcessingJob job)
		{
			string[] localFilePaths = job.GetStringArrayProperty("FilesToScp");
			string[] remoteFileNames = job.GetStringArrayProperty("RemoteFileNames");
			//check if file exists and if not then we wont be
			//able to copy and thus just nulify the job status.
			if( ! File.Exists(localFilePaths[0]) )
			{
				//If we would have tried to copy just wouldnt
				//exist so theres no point
				logger.Error("ScpAgent::Process, File does not exist: "+ localFilePaths[0]);
				// A missing source file is treated as final, so the job gets FAILURE rather than
				// RETRY_LATER.
				job.Status = ProcessingJob.JobStatus.FAILURE;
				return;
			}
			
			int status = CopyFile(localFilePaths[0], remoteFileNames[0]);
			switch(status)
			{
				case SCP_STATUS_ERROR:
					job.Status = ProcessingJob.JobStatus.RETRY_LATER;
					break;
				case SCP_STATUS_FATAL:
					job.Status = ProcessingJob.JobStatus.FAILURE;
					break;
				default:
					job.Status = ProcessingJob.JobStatus.SUCCESS;
					break;
			}
		}
		

		public int CopyFile(string localFilePath, string remoteFileName)
		{
			Scp scp = null;
			// Relies on the trailing separator added by RemoteDir. If RemoteDir was never set, the
			// null field joins as empty and the remote path is just the file name.
			string fullRemotePath = strRemoteDir + remoteFileName;
			try 
			{
				logger.Debug("ScpAgent::CopyFile(), About to SCP: "+localFilePath+" to "+strUserName+"@"+strRemoteHost+":"+remotePort+":"+fullRemotePath);
				
				scp = new Scp( strRemoteHost, strUserName, strUserPassword );
				scp.Connect(remotePort);
				scp.To( localFilePath, fullRemotePath );
				
				return SCP_STATUS_SUCCESS;
			} catch ( SshTransferException ste ) 
			{
				logger.Error("ScpAgent::CopyFile, SshTransferException copying "+localFilePath+" to "+strUserName+"@"+strRemoteHost+":"+remotePort+":"+fullRemotePath, ste );
				return SCP_STATUS_ERROR;
			} 
			catch ( JSchException jse ) 
			{
				logger.Error("ScpAgent::CopyFile, JSchException copying "+localFilePath+" to "+strUserName+"@"+strRemoteHost+":"+remotePort+":"+fullRemotePath, jse );
				return SCP_STATUS_ERROR;
			}
			catch ( Exception e ) 
			{
				// SSH transfer and JSch errors lead to RETRY_LATER. Any other exception is logged
				// as fatal and ends the job as FAILURE.
				logger.Fatal("ScpAgent::CopyFile, Exception copying "+localFilePath+" to "+strUserName+"@"+strRemoteHost+":"+remotePort+":"+fullRemotePath, e );
				return SCP_STATUS_FATAL;
			}
			finally {
				// Closes the connection on every path, including the return after a successful
				// copy.
				if( scp != null )
					scp.Close();
			}
		 }

	}//end of class ScpAgent
}
