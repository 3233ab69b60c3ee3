using System;
using System.IO;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Provides functionality for theral allocating file resources,
	/// and deleting any temporary files.
	/// </summary>
	internal class TempFileService {
		/// <summary>
		/// Generates unique temp paths named
		/// "&lt;tmpdir&gt;&lt;jobId&gt;_&lt;cfgName&gt;_&lt;ticks&gt;&lt;counter&gt;&lt;ext&gt;".
		/// DeleteTempFiles removes them by that prefix.
		/// </summary>
		private object cntLockObj = new object();
		private ILog logger;
		private string strTmpDir;
		private int cnt;
		
		/// <summary>
		/// No parameters
		/// </summary>
		public TempFileService() {
		}

		/// <summary>
		/// Sets to logger instance.
		/// </summary>
		public ILog Logger {
			set { logger = value; }
		}


		/// <summary>
		/// Sets the Tempdirectory.<br>
		/// The Path will be correctly formatted.</br><br>
		/// The directory will be created, if it does not exist.</br>
		/// </summary>
		public string TempDirectory {
			set { 
				// The trailing backslash is required because CreateBaseFilePath joins the name
				// directly onto this value.
				strTmpDir = value.EndsWith(Path.DirectorySeparatorChar.ToString()) ? value : value + Path.DirectorySeparatorChar;
				strTmpDir = new DirectoryInfo(strTmpDir).FullName;
				
				if (!Directory.Exists(strTmpDir))
				{
					Directory.CreateDirectory(strTmpDir);
				}
			}
		}
		
		/// <summary>
		/// Allocates a file for the Job and configuration.
		/// </summary>
		/// <param name="jobId">The job</param>
		/// <param name="cfgName">the configuration name</param>
		/// <returns>The path of file</returns>
		public string AllocateFile(int jobId, string cfgName) {
			return AllocateFile(jobId, cfgName, ".tmp");
		}

		/// <summary>
		/// Allocates a file for the Job and configuration with the following <code>extension</code>.
		/// </summary>
		/// <param name="jobId">The job</param>
		/// <param name="cfgName">the configuration name</param>
		/// <param name="extension">the extension to be used.</param>
		/// <returns>The path of file</returns>
		public string AllocateFile(int jobId, string cfgName, string extension) {
			long nowTicks = DateTime.Now.Ticks;

			string filename = CreateBaseFilePath(jobId, cfgName) + nowTicks;
			string fullFilename;
			lock (cntLockObj)
			{
				// The counter keeps names distinct when two calls happen within the same tick. It
				// is never reset, but overflow would need 2^31 allocations.
				cnt++;
				fullFilename = filename + cnt + extension;
			}
            
			return fullFilename;
		}

		/// <summary>
		/// Allocate a directory for the Job and configuration at the temporary directory.
		/// </summary>
		/// <param name="jobId">The job</param>
		/// <param name="cfgName">the configuration name</param>
		/// <returns></returns>
		public string AllocateDir(int jobId, string cfgName)
		{
			// Only a name is allocated here; the file itself is never created.
			string filename = AllocateFile(jobId, cfgName);

			Directory.CreateDirectory(filename);

			return filename;			
		}

		private string CreateBaseFilePath(int jobId, string cfgName) {
			return strTmpDir + jobId +"_"+cfgName+"_";
		}
		
		/// <summary>
		/// Deletes any temporary files associated by the Job and configuration.
		/// </summary>
		/// <param name="jobId">The job</param>
		/// <param name="cfgName">the configuration name</param>
		public void DeleteTempFiles(int jobId, string cfgName) {
			string filebase = CreateBaseFilePath(jobId, cfgName);
			string[] files;
			
			files = Directory.GetDirectories(strTmpDir);
			for (int i = 0; i < files.Length; i++) {
				string fileandpath = files[i];
				// This is a plain prefix match. Job 1 also matches job 12 only if the cfgName
				// prefix lines up, because the "_" separator limits false matches.
				if (fileandpath.StartsWith(filebase)) {
					try {
						Directory.Delete(fileandpath, true);
						if (Directory.Exists(fileandpath))
							logger.Error("TempFileService::DeleteTempFiles, Delete failed: "+fileandpath);
					} catch (Exception e) {
						logger.Error("TempFileService::DeleteTempFiles, Exception when deleting file. Unable to delete file "
						             + fileandpath + ": " + e.Message);
					}
				}
			}

			files = Directory.GetFiles(strTmpDir);
			for (int i = 0; i < files.Length; i++) {
				string fileandpath = files[i];
				if (fileandpath.StartsWith(filebase)) {
					try {
						File.Delete(fileandpath);
						if (File.Exists(fileandpath))
							logger.Error("TempFileService::DeleteTempFiles, Delete failed: "+fileandpath);
					} catch (Exception e) {
						logger.Error("TempFileService::DeleteTempFiles, Exception when deleting: "+fileandpath, e);
					}
				}
			}
		}
	}
}
