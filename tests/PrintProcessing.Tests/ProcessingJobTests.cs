/*
 * Checks that a ProcessingJob survives its one-line text form and that its property accessors
 * follow the rules the processing steps rely on. It also checks how FormConfig reads form files.
 * Each test builds jobs in memory or from temporary files and asserts on what comes back. Files
 * and the thread culture are restored in finally blocks, so a failed assert leaves nothing behind.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Threading;
using Lantaria.Pod.PreProcessor;
using log4net;
using Xunit;

namespace PrintProcessing.Tests
{
	/// <summary>002's job: the one-line .pji form and the property rules the processing steps rely on.</summary>
	public class ProcessingJobTests
	{
		/// <summary>
		/// One logger shared by every job these tests construct.
		/// </summary>
		private static readonly ILog Log = LogManager.GetLogger(typeof(ProcessingJobTests));

		[Fact]
		public void SerializeRoundTrip()
		{
			ProcessingJob job = new ProcessingJob(42, "formA", Log);
			job.Status = ProcessingJob.JobStatus.RETRY_LATER;
			job.StatusMessage = "System.Exception: boom\r\n   at A.B()\n\tkey=value \\ end";
			job.RetryCount = 2;
			job.MaxRetries = ProcessingJob.RETRIES_UNLIMITED;
			job.RetryTicksTimestamp = 638000000000000123L;
			job.PatternIds = new string[] { "1.2.3.4", "1.2.3.5" };
			job.JobDataFile = "/pp/inprocess/42_formA.pjd";
			// Backslashes and a space in the path must come back unchanged.
			job.InputFilePath = "C:\\in\\order 1.xml";
			job.IsPrinted = true;
			job.SetProperty("NumPages", 3);
			job.SetProperty("StartTime", DateTime.Now);

			// The .pji form must be a single line, because the service tests parse a job file from
			// its first line only.
			string line = job.Serialize();
			Assert.DoesNotContain("\n", line);
			Assert.DoesNotContain("\r", line);

			ProcessingJob back = new ProcessingJob(line, Log);
			Assert.Equal(42, back.JobId);
			Assert.Equal("formA", back.ConfigName);
			Assert.Equal(ProcessingJob.JobStatus.RETRY_LATER, back.Status);
			Assert.Equal(job.StatusMessage, back.StatusMessage);
			Assert.Equal(2, back.RetryCount);
			Assert.Equal(ProcessingJob.RETRIES_UNLIMITED, back.MaxRetries);
			Assert.Equal(638000000000000123L, back.RetryTicksTimestamp);
			Assert.Equal(new string[] { "1.2.3.4", "1.2.3.5" }, back.PatternIds);
			// JobDataFile is read back through a lower-case property name, so it is stored as an
			// ordinary, case-insensitive property.
			Assert.Equal("/pp/inprocess/42_formA.pjd", back.GetStringProperty("jobdatafile"));
			Assert.Equal("C:\\in\\order 1.xml", back.InputFilePath);
			Assert.True(back.IsPrinted);
			Assert.Equal(3, back.GetIntProperty("NumPages"));
			Assert.False(back.HasProperty("StartTime"));

			Assert.Equal(ProcessingJob.JobStatus.NEW, new ProcessingJob(1, "formA", Log).Status);
			// A null line is rejected with ArgumentNullException, while text that is not a job
			// gives FormatException.
			Assert.Throws<ArgumentNullException>(() => new ProcessingJob(null, Log));
			Assert.Throws<FormatException>(() => new ProcessingJob("not a job", Log));
		}

		[Fact]
		public void PropertyRules()
		{
			ProcessingJob job = new ProcessingJob(1, "formA", Log);
			Hashtable config = new Hashtable();
			config["backgroundepsfiles"] = "bg.1.eps|bg.2.eps";
			config["generateoverlay"] = "True";
			config["version"] = "7";
			job.Properties = config;

			// A '|' separated value splits into an array in order: "bg.1.eps|bg.2.eps" gives two
			// entries.
			Assert.Equal(new string[] { "bg.1.eps", "bg.2.eps" }, job.GetStringArrayProperty("BackgroundEpsFiles"));
			Assert.True(job.GenerateOverlay);
			Assert.Equal(7, job.GetIntProperty("Version"));
			// The defaults for a missing name are 0 for int, null for string and array, and the
			// caller's value for bool.
			Assert.Equal(0, job.GetIntProperty("Missing"));
			Assert.Null(job.GetStringProperty("Missing"));
			Assert.Null(job.GetStringArrayProperty("Missing"));
			Assert.True(job.GetBoolProperty("Missing", true));
			// With no NumCopies or Print property set, the job reports 1 copy and printing on.
			Assert.Equal(1, job.NumCopies);
			Assert.True(job.Print);

			// Values set as strings are parsed by the typed getters, and "false" wins over the
			// default of true.
			job.SetProperty("Duplex", "false");
			job.SetProperty("NumCopies", "2");
			Assert.False(job.GetBoolProperty("duplex", true));
			Assert.Equal(2, job.NumCopies);

			// A token matching a property name in any case becomes that property's raw value. Text
			// that matches no property comes back unchanged.
			Assert.Equal("bg.1.eps|bg.2.eps", job.SubstituteWithProperties("BACKGROUNDEPSFILES"));
			Assert.Equal("overlay.tar", job.SubstituteWithProperties("overlay.tar"));

			// Appending under two casings of one name builds a single list in call order.
			job.AppendPropertyValue("FilesToZip", "a.eps");
			job.AppendPropertyValue("filestozip", "b.xml");
			Assert.Equal(new string[] { "a.eps", "b.xml" }, job.GetStringArrayProperty("FilesToZip"));

			// An array is stored joined with '|', so {"z1","z2"} reads back as "z1|z2".
			job.SetStringArrayProperty("ZippedFilePaths", new string[] { "z1", "z2" });
			Assert.Equal("z1|z2", job.GetStringProperty("zippedfilepaths"));
			job.RemoveProperty("ZIPPEDFILEPATHS");
			Assert.False(job.HasProperty("ZippedFilePaths"));

			// Current config values override stored ones, and other stored ones stay.
			Hashtable newer = new Hashtable();
			newer["version"] = "8";
			// The override replaces version 7 with 8, and FilesToZip, which is absent from the
			// newer table, is kept.
			job.OverrideProperies(newer);
			Assert.Equal(8, job.GetIntProperty("VERSION"));
			Assert.True(job.HasProperty("FilesToZip"));
		}

		[Fact]
		public void JobDataFileSettingsArePerProcessorRef()
		{
			string file = Path.GetTempFileName();
			// A settings element with two processor objects, one holding a propertymapping and a
			// property, followed by an element outside the settings.
			File.WriteAllText(file,
				"<?xml version=\"1.0\" encoding=\"UTF-8\"?><root><settings xmlns=\"http://www.velrimex.se/printprocessor\"><processors>" +
				"<object ref=\"pdfSaver\"><property name=\"Enabled\" value=\"false\" /></object>" +
				"<object ref=\"psGenerator\"><propertymapping name=\"Duplex\" value=\"True\" /><property name=\"PaperPrintCodeSize\" value=\"6.5\" /></object>" +
				"</processors></settings><CustomerName>Anna</CustomerName></root>");
			try
			{
				ProcessingJob job = new ProcessingJob(1, "formA", Log);
				job.JobDataFile = file;
				// Each object ref maps to a table with "properties" and "propertymappings"
				// sub-tables, keyed by the name attribute and holding the value strings.
				Hashtable psGenerator = (Hashtable)job.JobDataFileSettings["psGenerator"];
				Assert.Equal("True", ((Hashtable)psGenerator["propertymappings"])["Duplex"]);
				Assert.Equal("6.5", ((Hashtable)psGenerator["properties"])["PaperPrintCodeSize"]);
				Assert.Equal("false", ((Hashtable)((Hashtable)job.JobDataFileSettings["pdfSaver"])["properties"])["Enabled"]);
				// Only the two object refs become keys; the element after the settings adds
				// nothing.
				Assert.Equal(2, job.JobDataFileSettings.Count);

				// A second job reads the file after it is overwritten with non-XML, and the test
				// expects empty settings rather than an exception.
				File.WriteAllText(file, "not xml");
				ProcessingJob other = new ProcessingJob(2, "formA", Log);
				other.JobDataFile = file;
				Assert.Empty(other.JobDataFileSettings);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void FormSizesReadTheSameInAnyCulture()
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "<Form><Width>210.5</Width><Height>297.25</Height></Form>");
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// de-DE uses a comma as its decimal separator, so "210.5" reads correctly here only if
			// the sizes are parsed independently of the culture.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				FormConfig config = new FormConfig(file);
				Assert.Equal(210.5, config.Width);
				Assert.Equal(297.25, config.Height);
			}
			finally
			{
				// The thread's culture is put back so later tests on this thread are not affected.
				Thread.CurrentThread.CurrentCulture = culture;
				File.Delete(file);
			}
		}

		[Fact]
		public void FormNeopenWithoutEnabledIsNoNeopenForm()
		{
			string file = Path.GetTempFileName();
			// A Neopen element with no enabled flag inside DeviceSupport.
			File.WriteAllText(file, "<Form><DeviceSupport><Neopen/></DeviceSupport></Form>");
			try
			{
				// The test expects the form to stay a Pen form.
				Assert.Equal(FormConfig.appTypeEnum.Pen, new FormConfig(file).AppType);
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
