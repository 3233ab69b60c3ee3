/*
 * Runs the SCP agent and the external-program agent inside a ForwardingProcessor and checks the
 * status each leaves on the job. The SCP test starts an SSH server with a script and kills it by
 * the pid the script prints. The time-out tests bound the run from outside, and one of them goes
 * through the full director so the job must land in the failed folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Lantaria.Pod.PreProcessor;
using Xunit;

namespace PrintProcessing.Tests
{
	/// <summary>
	/// The SCP step, copying to Debian's OpenSSH server on 127.0.0.1 (scripts/sshd.sh, user
	/// "scpuser" / "secret"), and the external-program step, each in a ForwardingProcessor as an
	/// app config wires it.
	/// </summary>
	public class RemoteStepTests : ServiceFolder
	{
		/// <summary>
		/// Each call writes a fresh job.xml with a GUID inside, so a copy can only match this run's
		/// file. The step then maps values into the agent's properties.
		/// </summary>
		private ProcessingJob Run(string mapping, IProcessor agent)
		{
			File.WriteAllText(Path.Combine(dir, "job.xml"), "<root>" + Guid.NewGuid() + "</root>");
			ProcessingJob job = new ProcessingJob(1, "app", Log);
			job.JobDataFile = Path.Combine(dir, "job.xml");
			// Each mapping entry is value:target, and entries are separated by '|'. The value is
			// either a job property such as JobDataFile or a literal, such as the remote name or
			// the argument text.
			new ForwardingProcessor { Logger = Log, Id = "step", PropertyMapping = mapping, Processor = agent }.Process(job);
			return job;
		}

		private ScpAgent Scp(int port, string remoteDir)
		{
			return new ScpAgent { Logger = Log, RemoteHost = "127.0.0.1", RemotePort = port, UserName = "scpuser", UserPassword = "secret", RemoteDir = remoteDir };
		}

		[Fact]
		public void ScpCopiesTheJobFileAndRetriesAFailedTransfer()
		{
			// Walks up from the build folder to the one holding scripts.
			string root = Bin;
			while (!Directory.Exists(Path.Combine(root, "scripts")))
				root = Path.GetDirectoryName(root);
			int port = FreePort();
			ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + Path.Combine(root, "scripts", "sshd.sh") + "\" --port " + port);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			Process script = Process.Start(start);
			// The script prints the server's pid and exits. Reading stdout to the end before
			// waiting avoids blocking on a full pipe.
			string pid = script.StandardOutput.ReadToEnd().Trim();
			script.WaitForExit();
			Assert.True(script.ExitCode == 0, "sshd.sh failed");
			// A unique remote name, so runs never collide in the shared home folder.
			string name = "pp-" + Guid.NewGuid().ToString("N") + ".xml";
			try
			{
				ProcessingJob job = Run("JobDataFile:FilesToScp|" + name + ":RemoteFileNames", Scp(port, "/home/scpuser"));
				Assert.Equal(ProcessingJob.JobStatus.SUCCESS, job.Status);
				Assert.Equal(File.ReadAllText(job.JobDataFile), File.ReadAllText("/home/scpuser/" + name));

				// A remote folder that does not exist makes the transfer fail, and the job is left
				// to retry.
				Assert.Equal(ProcessingJob.JobStatus.RETRY_LATER, Run("JobDataFile:FilesToScp|" + name + ":RemoteFileNames", Scp(port, "/home/scpuser/missing")).Status);
			}
			finally
			{
				File.Delete("/home/scpuser/" + name);
				// Stops the SSH server by the pid the script printed.
				Process.Start("kill", pid).WaitForExit();
			}
		}

		[Fact]
		public void ScpFailsWithoutFileOrHostAndRetriesARefusedConnection()
		{
			// A missing local file fails the job. A refused connection on a free port is retried.
			// An agent with no host fails.
			Assert.Equal(ProcessingJob.JobStatus.FAILURE, Run("missing.xml:FilesToScp|a.xml:RemoteFileNames", Scp(FreePort(), "/tmp")).Status);
			Assert.Equal(ProcessingJob.JobStatus.RETRY_LATER, Run("JobDataFile:FilesToScp|a.xml:RemoteFileNames", Scp(FreePort(), "/tmp")).Status);
			Assert.Equal(ProcessingJob.JobStatus.FAILURE, Run("JobDataFile:FilesToScp|a.xml:RemoteFileNames", new ScpAgent { Logger = Log, RemoteDir = "/tmp" }).Status);
		}

		private ExternalProgramAgent Program(string program, int timeOut)
		{
			// ExternalProgramArguments names the job property "Arguments", which the mapping
			// fills.
			return new ExternalProgramAgent { Logger = Log, ExternalProgram = program, ExternalProgramArguments = "Arguments", ExternalProgramTimeOut = timeOut };
		}

		[Fact]
		public void ExternalProgramRunsWithArgumentsFromTheJob()
		{
			string copy = Path.Combine(dir, "copy.xml");
			// The mapping puts "job.xml copy.xml" into Arguments, and cp copies the file. A
			// finished step leaves the job NEW.
			ProcessingJob job = Run(Path.Combine(dir, "job.xml") + " " + copy + ":Arguments", Program("/bin/cp", 0));
			Assert.Equal(ProcessingJob.JobStatus.NEW, job.Status);
			Assert.Equal(File.ReadAllText(job.JobDataFile), File.ReadAllText(copy));
		}

		[Fact]
		public void ExternalProgramFailsOnExitCodeOrMissingProgram()
		{
			// cp exits nonzero on a missing file, and a program that does not exist also fails the
			// job.
			Assert.Equal(ProcessingJob.JobStatus.FAILURE, Run("missing.xml:Arguments", Program("/bin/cp", 0)).Status);
			Assert.Equal(ProcessingJob.JobStatus.FAILURE, Run("JobDataFile:Arguments", Program("/no/such/program", 0)).Status);
		}

		/// <summary>A script whose hung command keeps the output open fails at the time-out too.</summary>
		[Fact]
		public async Task ExternalScriptPastItsTimeOutFailsTheJobInTime()
		{
			// The shell's sleep keeps output open past the 500 ms time-out. Running on a task lets
			// the test bound the wait to 10 seconds.
			Task<ProcessingJob> run = Task.Run(() => Run("-c \"sleep 30; true\":Arguments", Program("/bin/sh", 500)));
			// WhenAny returns whichever finishes first, so getting run back means the step ended
			// within 10 seconds.
			Assert.True(run == await Task.WhenAny(run, Task.Delay(10000)), "the step outlasted its time-out");
			Assert.Equal(ProcessingJob.JobStatus.FAILURE, (await run).Status);
		}

		[Fact]
		public void ExternalProgramPastItsTimeOutFailsTheJob()
		{
			// The same time-out through the whole service: sleep 60 with a 500 ms limit.
			WriteApp("slow", "", "<object type='Lantaria.Pod.PreProcessor.ExternalProgramAgent, PreProcessor' parent='loggable'>" +
				"<property name='ExternalProgram' value='/bin/sleep'/><property name='ExternalProgramArguments' value='60'/>" +
				"<property name='ExternalProgramTimeOut' value='500'/></object>");
			ProcessingDirector director = ProcessingDirector.Startup((ProcessingDirector)ServiceContext().GetObject("director"));
			try
			{
				Drop("slow-inbox", "a.xml", "<root/>");
				// The job is the app's first, so its info file must reach jobs/failed as
				// 1_slow.pji.
				WaitFor(Path.Combine(dir, "jobs", "failed", "1_slow.pji"));
			}
			finally
			{
				director.Shutdown();
			}
		}
	}
}
