using System;
using System.IO;
using System.Collections;

namespace Lantaria.Pod.PreProcessor {
	
	/// <summary>
	/// Processor for zipping a pattern and a form description for use in mobile/handheld devices
	/// </summary>
	class ZipEncoder: IProcessor {

		private log4net.ILog logger;

		private TempFileService tempFileService;

		public TempFileService TmpFileService {
			set { tempFileService = value; }
		}

		public log4net.ILog Logger {
			set {logger = value; }
		}

		public void Process(ProcessingJob job) {

			// With a single copy, each prepop document must pair with one overlay, and both are
			// indexed by the same i.
			if (job.NumCopies == 1 && job.PrepopDocuments.Length != job.OverlayFiles.Count) {
				logger.Error ("ZipEncoder::Process, Number of prepop files does not match number of overlay files");
				job.Status = ProcessingJob.JobStatus.FAILURE;
				return;
			}

			// Sized by the loop count, max(prepop count, copies), not by overlay count: copies of
			// a copied pattern share its one overlay, so 3 copies need 3 slots with 1 overlay.
			string[] zippedFilePaths = new string[Math.Max(job.PrepopDocuments.Length, job.NumCopies)];

			// only create new prepop files if one overlay is used for several print jobs
			for (int i = 0; i < Math.Max(job.PrepopDocuments.Length, job.NumCopies); i++) {

				// With several copies every zip reuses the first prepop document and pattern. With
				// one copy, i selects both.
				int indexOfPrepopDocument = job.NumCopies > 1 ? 0 : i;
				JobDataMap prepopDocument = job.PrepopDocuments[indexOfPrepopDocument];

				string tarOverlayFilePath = TarCompressOverlayFile(job, job.PatternIds[indexOfPrepopDocument]);

				Hashtable inputOutputFileNames = new Hashtable();
				inputOutputFileNames.Add(GenerateStrippedPrepopFile(job, prepopDocument), "prepop.xml");
				inputOutputFileNames.Add(tarOverlayFilePath, "overlay.tar");

				// attachments
				foreach (System.Collections.DictionaryEntry attachment in job.Attachments) {
					// Colons and backslashes become underscores so attachment keys are valid zip
					// entry names, for example "C:\a.pdf" becomes "C__a.pdf".
					string attachmentName = ((string) attachment.Key).Replace(':', '_').Replace('\\', '_');
					// Hashtable keys are source paths, so an attachment path equal to another
					// input throws on Add.
					inputOutputFileNames.Add(attachment.Value, attachmentName);
				}

				string zippedFilePath = tempFileService.AllocateFile(job.JobId, job.ConfigName);
				logger.Debug("ZipEncoder::Process(), starting zipping to file " + zippedFilePath);
				ZipUtils.ZipCompressFile(inputOutputFileNames, zippedFilePath);
				logger.Info("ZipEncoder::Process(), finished zipping to file " + zippedFilePath);

				zippedFilePaths[i] = zippedFilePath;
			}

			job.SetStringArrayProperty("ZippedFilePaths", zippedFilePaths);
		}

		/// <summary>
		/// If one pattern is used per prepop file, no changes are made
		/// If one pattern is used for many prepop files, these are extracted and aggregated into a new file
		/// </summary>
		private string GenerateStrippedPrepopFile(ProcessingJob job, JobDataMap jobdataMap) {
			// Always returns a new temp file, so the zip never holds the shared job data file
			// itself.
			string jobdataCopy = tempFileService.AllocateFile(job.JobId, job.ConfigName);

			if (job.PrepopDocuments.Length == 1) {
				// With one prepop document the job data file is copied unchanged.
				File.Copy(job.JobDataFile, jobdataCopy);
				return jobdataCopy;
			}

			// retrieve prepop data nodes
			System.Xml.XmlDocument prepopXML = new System.Xml.XmlDocument();
			prepopXML.XmlResolver = null;
			prepopXML.Load(job.JobDataFile);

			System.Xml.XmlNamespaceManager nsmanager = new System.Xml.XmlNamespaceManager(prepopXML.NameTable);
			nsmanager.AddNamespace("settingsNS", "http://www.velrimex.se/printprocessor"); 

			// If no settings element exists in this namespace, settings is null and ImportNode
			// throws.
			System.Xml.XmlNode settings = prepopXML.SelectSingleNode("//settingsNS:settings", nsmanager);
			
			// Sharing the name table keeps names interned the same way across both documents
			// during the import.
			System.Xml.XmlDocument newDoc = new System.Xml.XmlDocument(prepopXML.NameTable);
			System.Xml.XmlNode newRootElem = newDoc.CreateElement("root");
			newRootElem.AppendChild(newDoc.ImportNode(settings, true));

			// The root is attached after it is filled, and the saved result is the same either
			// way.
			newDoc.AppendChild(newRootElem);

			if (jobdataMap.OriginalXML != null) {
				foreach (System.Xml.XmlNode widget in jobdataMap.OriginalXML.ChildNodes) {
					newRootElem.AppendChild(newDoc.ImportNode(widget, true));
				}
			}

			// save to file
			newDoc.Save(jobdataCopy);

			return jobdataCopy;
		}

		private string TarCompressOverlayFile(ProcessingJob job, string patternId) {
			string[] overlayFiles = job.GetOverlayFiles(patternId);

			Hashtable inputOutputFileNames = new Hashtable(overlayFiles.Length);
			for (int i=0; i < overlayFiles.Length; i++) {
				// The EPS files are named overlay.1.eps, overlay.2.eps and so on, in the order
				// GetOverlayFiles returns them.
				inputOutputFileNames.Add(overlayFiles[i], "overlay." + (i+1) +".eps");
			}

			string tarFilePath = tempFileService.AllocateFile(job.JobId, job.ConfigName, "-overlay.tar");

			ZipUtils.TarCompressFile(inputOutputFileNames, tarFilePath);

			return tarFilePath;
		}
	}
}
