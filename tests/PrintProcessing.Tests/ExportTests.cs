/*
 * Tests the export steps one at a time, each wrapped in a ForwardingProcessor whose
 * PropertyMapping feeds a job property into the step's input. The HTTP tests run an in-process
 * listener and read back what it recorded. The registry tests inspect the zip that the local
 * registry server stores under the pattern id. The archive tests open the produced .tar.gz or .zip
 * with SharpZipLib and compare entry names and contents. A job's Status afterwards shows each
 * step's outcome: NEW means the step succeeded, while RETRY_LATER and FAILURE are its error paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;
using Lantaria.Pod.PreProcessor;
using Xunit;

namespace PrintProcessing.Tests
{
	/// <summary>
	/// The export steps as an app config joins them (a ForwardingProcessor with a PropertyMapping):
	/// the HTTP upload to a local listener, the zips of each document uploaded to the registry
	/// stand-in, the .tar.gz of the mapped files, and each step's error paths.
	/// </summary>
	public class ExportTests : RegistryFolder, IClassFixture<RegistryServer>
	{
		public ExportTests(RegistryServer server) : base(server)
		{
		}

		/// <summary>
		/// An upload target on a free port: it asks for Basic auth (407 when asked as a proxy) and
		/// keeps the URL, the x-lantaria headers and the body of each request it lets through.
		/// </summary>
		private sealed class Listener : IDisposable
		{
			/// <summary>
			/// The URL ends in a slash because HttpListener prefixes must.
			/// </summary>
			public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
			public readonly List<string> Received = new List<string>();
			private readonly HttpListener http = new HttpListener();

			public Listener()
			{
				// The wildcard host lets the listener accept requests whatever host name they
				// carry, including the absolute URLs that arrive when it acts as a proxy.
				http.Prefixes.Add(Url.Replace("127.0.0.1", "*"));
				http.Start();
				// GetContext blocks until a request arrives. After Dispose closes the listener it
				// throws, and the catch then ends the background thread quietly.
				new Thread(() => { try { while (true) Answer(http.GetContext()); } catch (Exception) { } }) { IsBackground = true }.Start();
			}

			private void Answer(HttpListenerContext c)
			{
				bool proxied = c.Request.RawUrl.StartsWith("http://");
				string body = new StreamReader(c.Request.InputStream).ReadToEnd();
				string user = proxied ? "proxy:pw" : "exporter:s3cret";
				// Only the exact Basic header for the expected user:password passes. Anything else
				// gets a 401, or a 407 when proxied, with a challenge so the client can retry with
				// credentials.
				if (c.Request.Headers[proxied ? "Proxy-Authorization" : "Authorization"] != "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(user)))
				{
					c.Response.StatusCode = proxied ? 407 : 401;
					c.Response.AddHeader(proxied ? "Proxy-Authenticate" : "WWW-Authenticate", "Basic realm=\"export\"");
				}
				else
				{
					// Requests are answered on the listener thread while the test reads Received,
					// hence the lock. Refused requests are never recorded.
					lock (Received)
						Received.Add(c.Request.RawUrl + " " + string.Join(" ", new[] { "paper-id", "numpages", "key" }.Select(h => c.Request.Headers["x-lantaria-" + h])) + "\n" + body);
				}
				c.Response.Close();
			}

			public void Dispose()
			{
				http.Close();
			}
		}

		/// <summary>
		/// Writes the text into the test folder and returns the full path, which is what the job
		/// properties expect.
		/// </summary>
		private string Write(string name, string text)
		{
			string file = Path.Combine(dir, name);
			File.WriteAllText(file, text);
			return file;
		}

		/// <summary>
		/// A mapping such as "JobDataFile:FileToForward" hands the job's JobDataFile value to the
		/// wrapped step as its FileToForward input.
		/// </summary>
		private static ForwardingProcessor Step(string mapping, object processor)
		{
			return new ForwardingProcessor { Logger = Log, Id = "step", PropertyMapping = mapping, Processor = (IProcessor)processor };
		}

		private static HttpExportAgent Exporter(string url, string password)
		{
			return new HttpExportAgent { Logger = Log, Url = url, BasicAuthUsername = "exporter", BasicAuthPassword = password };
		}

		private ProcessingJob AllocatedJob(string file)
		{
			// The job belongs to the demo-unique app and carries two pattern ids, two pages and a
			// key. These show up in the upload's query and headers.
			ProcessingJob job = new ProcessingJob(1, "demo-unique", Log);
			job.JobDataFile = file;
			job.PatternIds = new[] { "21.1971.0.1", "21.1971.0.3" };
			job.SetProperty("NumPages", "2");
			job.SetProperty("Key", "k1");
			return job;
		}

		[Fact]
		public void HttpExportUploadsTheFileWithItsHeadersDirectlyAndThroughAProxy()
		{
			using (Listener listener = new Listener())
			{
				ProcessingJob job = AllocatedJob(Write("job.xml", "<root>Anna</root>"));
				// The first upload goes straight to the listener.
				Step("JobDataFile:FileToForward", Exporter(listener.Url + "upload", "s3cret")).Process(job);
				HttpExportAgent viaProxy = Exporter("http://export.invalid/upload", "s3cret");
				// The second targets a host under the reserved .invalid domain, which cannot
				// resolve, so it can only arrive through the proxy.
				viaProxy.ProxyAddress = listener.Url;
				viaProxy.ProxyUsername = "proxy";
				viaProxy.ProxyPassword = "pw";
				Step("JobDataFile:FileToForward", viaProxy).Process(job);

				Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
				Assert.Equal(2, listener.Received.Count);
				// The recorded line traces the request: the app id in the query, then the paper-id
				// header with both pattern ids joined by '|', then numpages 2 and key k1.
				Assert.StartsWith("/upload?app=demo-unique 21.1971.0.1|21.1971.0.3 2 k1\n", listener.Received[0]);
				Assert.Contains("filename=\"job.xml\"", listener.Received[0]);
				// A blank line then the content then CRLF is how a multipart part wraps the file
				// body.
				Assert.Contains("\r\n\r\n<root>Anna</root>\r\n", listener.Received[0]);
				Assert.StartsWith("http://export.invalid/upload?app=demo-unique 21.1971.0.1|21.1971.0.3 2 k1\n", listener.Received[1]);
			}
		}

		[Fact]
		public void HttpExportRetriesLaterWhenRefusedOrTheFileIsMissing()
		{
			using (Listener listener = new Listener())
			{
				ProcessingJob refused = AllocatedJob(Write("job.xml", "<root/>"));
				// The wrong password draws a 401, and the missing data file fails before any
				// request is made.
				Step("JobDataFile:FileToForward", Exporter(listener.Url + "upload", "wrong")).Process(refused);
				ProcessingJob missing = AllocatedJob(Path.Combine(dir, "none.xml"));
				Step("JobDataFile:FileToForward", Exporter(listener.Url + "upload", "s3cret")).Process(missing);

				Assert.Equal(ProcessingJob.JobStatus.RETRY_LATER, refused.Status);
				Assert.Equal(ProcessingJob.JobStatus.RETRY_LATER, missing.Status);
				// Refused requests are not recorded, so an empty list also shows that the missing
				// file was never sent.
				Assert.Empty(listener.Received);
			}
		}

		private static IProcessor StepOf(ProcessingConfig app, string id)
		{
			// Looks up a step of the installed app by its Id; First throws if the app has no such
			// step.
			return app.Processors.Cast<ForwardingProcessor>().First(p => p.Id == id);
		}

		/// <summary>
		/// An installed form's job through its steps: data and patterns, overlays (a print file made
		/// earlier spares the licence), then the zips and their upload.
		/// </summary>
		private ProcessingJob Exported(ProcessingConfig app, string copies, string data)
		{
			ProcessingJob job = NewJob(app, "<root>" + data + "</root>");
			job.SetProperty("NumCopies", copies);
			job.SetProperty("PrintPsFile", job.JobDataFile);
			// The order matters: each step reads properties that the previous one set.
			foreach (string id in new[] { "psGenPreProcessor", "psGenerator", "zipGenerator", "overlayExporter" })
			{
				StepOf(app, id).Process(job);
			}
			return job;
		}

		private static byte[] Bytes(Stream stream)
		{
			MemoryStream bytes = new MemoryStream();
			// Copies the whole stream so the bytes can be compared after the archive is closed.
			stream.CopyTo(bytes);
			return bytes.ToArray();
		}

		/// <summary>The registry stand-in's upload for a pattern: prepop.xml, then overlay.tar's EPS files.</summary>
		private List<byte[]> Upload(string patternId)
		{
			// The registry server stores each upload as a zip named by its pattern id.
			using (ZipFile zip = new ZipFile(Path.Combine(server.Apps + "-uploads", patternId)))
			{
				// Exactly two entries are expected. prepop.xml comes first in the returned list,
				// followed by each file of overlay.tar in archive order.
				Assert.Equal(2, zip.Count);
				List<byte[]> parts = new List<byte[]> { Bytes(zip.GetInputStream(zip.GetEntry("prepop.xml"))) };
				using (TarInputStream tar = new TarInputStream(zip.GetInputStream(zip.GetEntry("overlay.tar")), Encoding.UTF8))
				{
					while (tar.GetNextEntry() != null)
					{
						parts.Add(Bytes(tar));
					}
				}
				return parts;
			}
		}

		[Fact]
		public void EachDocumentsZipReachesTheRegistryUnderItsPattern()
		{
			ProcessingConfig app = InstalledApp("demo-unique");
			// Two prepopdocument elements make two documents, so the job holds two pattern ids and
			// one upload for each.
			ProcessingJob job = Exported(app, "1",
				"<settings xmlns='http://www.velrimex.se/printprocessor'/><prepopdocument><CustomerName>Anna</CustomerName></prepopdocument><prepopdocument><CustomerName>Bertil</CustomerName></prepopdocument>");
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
			for (int i = 0; i < 2; i++)
			{
				List<byte[]> upload = Upload(job.PatternIds[i]);
				string prepop = Encoding.UTF8.GetString(upload[0]);
				// Each upload's prepop.xml must hold its own document's customer and not the
				// other's.
				Assert.Contains(i == 0 ? "Anna" : "Bertil", prepop);
				Assert.DoesNotContain(i == 0 ? "Bertil" : "Anna", prepop);
				// Three parts: prepop.xml plus two overlay files, one of which must match that
				// pattern's first overlay byte for byte.
				Assert.Equal(3, upload.Count);
				Assert.Contains(upload, part => part.SequenceEqual(File.ReadAllBytes(job.GetOverlayFile(job.PatternIds[i], 0))));
			}

			// Copies of a copied pattern share its one overlay: a zip per copy, one upload.
			string config = Path.Combine(dir, "apps", "demo-unique", "config.xml");
			// Changing the app's pattern type from unique to copied in its config changes how the
			// next job allocates patterns.
			File.WriteAllText(config, File.ReadAllText(config).Replace(">unique<", ">copied<"));
			job = Exported(app, "3", "<CustomerName>Cecilia</CustomerName>");
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
			Assert.Single(job.PatternIds);
			// Three copies give three zip paths but only one pattern id.
			Assert.Equal(3, job.GetStringArrayProperty("ZippedFilePaths").Length);
			Assert.Contains("Cecilia", Encoding.UTF8.GetString(Upload(job.PatternIds[0])[0]));
		}

		[Fact]
		public void ZipFailsOnUnmatchedOverlaysAndUploadsRetryWithoutLimit()
		{
			ProcessingJob job = new ProcessingJob(1, "demo-unique", Log);
			// Two empty data maps with no overlays to pair with them leave the zip step nothing to
			// match, so it fails for good and sets no zip paths.
			job.SetProperty("JobData", new JobDataMap[] { new JobDataMap(), new JobDataMap() });
			Step("JobDataFile:FilesToZip", common.GetObject("zipFileGenerator")).Process(job);
			Assert.Equal(ProcessingJob.JobStatus.FAILURE, job.Status);
			Assert.False(job.HasProperty("ZippedFilePaths"));

			string zip = Write("overlay.zip", "PK");
			ProcessingJob missing = AllocatedJob(null), refused = AllocatedJob(null), unreachable = AllocatedJob(null);
			// ZippedFilePaths is a '|'-joined list; here the first path does not exist.
			missing.SetProperty("ZippedFilePaths", Path.Combine(dir, "none.zip") + "|" + zip);
			refused.SetProperty("ZippedFilePaths", zip + "|" + zip);
			unreachable.SetProperty("ZippedFilePaths", zip + "|" + zip);
			IProcessor exporter = Step("ZippedFilePath:FileToForward", common.GetObject("registryHttpExporter"));
			exporter.Process(missing);
			// Saving a credential with a wrong password under this target makes the registry
			// refuse the next upload. It stays saved for the following case too.
			new CredentialManagement.Credential { Target = "PrintProcessor", Username = "printer", Password = "wrong" }.Save();
			exporter.Process(refused);
			// Pointing the registry at a port with no server makes the last upload unreachable.
			registry.Url = "https://localhost:" + FreePort() + "/formidable/registry/rpc.php";
			exporter.Process(unreachable);
			foreach (ProcessingJob failed in new[] { missing, refused, unreachable })
			{
				Assert.Equal(ProcessingJob.JobStatus.RETRY_LATER, failed.Status);
				// Every upload failure leaves the job retrying later with no retry limit, unlike
				// the zip failure above.
				Assert.Equal(ProcessingJob.RETRIES_UNLIMITED, failed.MaxRetries);
			}
			// None of the three cases stored anything for the first pattern.
			Assert.False(File.Exists(Path.Combine(server.Apps + "-uploads", "21.1971.0.1")));
		}

		private TarGzipEncoder TarGzip()
		{
			// The encoder gets its temporary files from the shared context's temp file service.
			return new TarGzipEncoder { Logger = Log, TmpFileService = (TempFileService)common.GetObject("tempFileService") };
		}

		/// <summary>Each entry of a .tar.gz as "name=content", by name.</summary>
		private static string[] Entries(string tarGz)
		{
			List<string> entries = new List<string>();
			using (TarInputStream tar = new TarInputStream(new GZipInputStream(File.OpenRead(tarGz)), Encoding.UTF8))
			{
				for (TarEntry entry; (entry = tar.GetNextEntry()) != null; )
				{
					entries.Add(entry.Name + "=" + Encoding.UTF8.GetString(Bytes(tar)));
				}
			}
			// Sorted by name so the comparison does not depend on archive order.
			return entries.OrderBy(e => e).ToArray();
		}

		[Fact]
		public void TarGzipPacksTheMappedFilesUnderTheirNames()
		{
			ProcessingJob job = new ProcessingJob(1, "app", Log);
			job.JobDataFile = Write("job.pjd", "<root>Anna</root>");
			job.SetProperty("NotesFile", Write("notes", "Notes"));
			// ZipFileNames pair with FilesToZip by position: the job data file is stored as
			// job.xml and the notes file as notes.txt.
			Step("JobDataFile:FilesToZip|NotesFile:FilesToZip|job.xml:ZipFileNames|notes.txt:ZipFileNames", TarGzip()).Process(job);
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
			Assert.Equal(new[] { "job.xml=<root>Anna</root>", "notes.txt=Notes" }, Entries(job.GetStringProperty("GZippedFilePath")));
		}

		[Fact]
		public void TarGzipSkipsAMissingFileAndRetriesWhenTheNamesDoNotMatch()
		{
			ProcessingJob job = new ProcessingJob(1, "app", Log);
			job.JobDataFile = Write("job.pjd", "<root/>");
			job.SetProperty("NotesFile", Path.Combine(dir, "none.txt"));
			// With no names given, each entry keeps its file's own name, and the missing notes
			// file is skipped without failing the step.
			Step("JobDataFile:FilesToZip|NotesFile:FilesToZip", TarGzip()).Process(job);
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
			Assert.Equal(new[] { "job.pjd=<root/>" }, Entries(job.GetStringProperty("GZippedFilePath")));

			// Two files but only one name is rejected with RETRY_LATER rather than FAILURE.
			Step("JobDataFile:FilesToZip|NotesFile:FilesToZip|job.xml:ZipFileNames", TarGzip()).Process(job);
			Assert.Equal(ProcessingJob.JobStatus.RETRY_LATER, job.Status);
		}

		[Fact]
		public void TarExtractionListsTheNamesItExtracted()
		{
			string tar = Path.Combine(dir, "files.tar"), into = Path.Combine(dir, "out");
			Directory.CreateDirectory(into);
			// The table maps each source file to its name inside the archive.
			ZipUtils.TarCompressFile(new System.Collections.Hashtable { { Write("notes", "Notes"), "notes.txt" } }, tar);
			Assert.Equal(new[] { "notes.txt" }, ZipUtils.TarExtractFile(tar, into).ToArray());
			Assert.Equal("Notes", File.ReadAllText(Path.Combine(into, "notes.txt")));
		}

		/// <summary>An entry in a folder the output lacks stops the extraction, and the archive is let go.</summary>
		[Fact]
		public void ZipExtractionThatFailsLetsTheArchiveGo()
		{
			string zip = Path.Combine(dir, "files.zip"), into = Path.Combine(dir, "out");
			Directory.CreateDirectory(into);
			ZipUtils.ZipCompressFile(new System.Collections.Hashtable { { Write("notes", "Notes"), "docs/notes.txt" } }, zip);
			// The entry needs a docs folder that the output folder lacks, so extraction throws.
			Assert.ThrowsAny<IOException>(() => ZipUtils.ZipExtract(zip, into));
			// This write succeeds only if the failed extraction has released its handle on the
			// zip.
			File.WriteAllText(zip, "");
		}
	}
}
