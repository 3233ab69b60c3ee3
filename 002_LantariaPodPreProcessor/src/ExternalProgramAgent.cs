/*
 * Runs one configured external program as a job step and judges the job by its exit code. Process
 * fills the configured argument string from the job's properties, passes it to Execute, and marks
 * the job FAILURE when the returned code differs from SuccessExitCode; a matching code leaves the
 * status untouched. Execute starts the program without a window or shell and drains standard
 * output and error while it waits. It kills the program once the timeout passes and returns its
 * exit code, or -1 when the program could not start or did not exit. Logger and the program
 * settings are used without checks, so they must be assigned before Process.
 */
using System.Diagnostics;
using System.Threading;
using log4net;
using Lantaria.Pod.PreProcessor;

namespace Lantaria.Pod.PreProcessor
{
    /// <summary>
    /// An IProcessor implementation encapsulating execution of an external program as a processing step
    /// </summary>
    class ExternalProgramAgent : IProcessor
    {
        private ILog logger;
        private string strExternalProgram;
        private string strExternalProgramArguments;
        /// <summary>
        /// Exit code that counts as success; it is 0 when never set.
        /// </summary>
        private int successExitCode;
        /// <summary>
        /// Milliseconds given to WaitForExit and to the output reads; 0 means wait with no limit.
        /// </summary>
        private int timeOut;


        /// <summary>
        /// Sets the logging object to use
        /// </summary>
        public ILog Logger
        {
            set { logger = value; }
        }

        public string ExternalProgram
        {
            get { return strExternalProgram; }
            set { strExternalProgram = value; }
        }

        public string ExternalProgramArguments
        {
            get { return strExternalProgramArguments; }
            set { strExternalProgramArguments = value; }
        }

        public int SuccessExitCode
        {
            get { return successExitCode; }
            set { successExitCode = value; }
        }

        public int ExternalProgramTimeOut
        {
            get { return timeOut; }
            set { timeOut = value; }
        }
        

        /// <summary>
        /// Process the given job using our external program
        /// </summary>
        /// <param name="job">Job to process</param>
        public void Process(ProcessingJob job)
        {
            logger.Debug("ExternalProgramAgent::Process(), using program: " + strExternalProgram +
                " with arguments: " + strExternalProgramArguments);

            // The raw template is logged above and the resolved string here, so a wrong
            // substitution shows up in the debug log.
            string args = job.SubstituteWithProperties(strExternalProgramArguments);
            logger.Debug("ExternalProgramAgent::Process(), program arguments are: '" + args + "'");
            int retVal = Execute(strExternalProgram, args);

            // Any other value fails the job, including the -1 that Execute returns when the
            // program could not start or never exited.
            if (retVal != SuccessExitCode) // exit(0) in C-programs.
            {
                logger.Error("ExternalProgramAgent::Process, process FAILED with exit code: " + retVal);
                job.Status = ProcessingJob.JobStatus.FAILURE;
            } else {
                logger.Debug("ExternalProgramAgent::Process(), process ended with exit code: " + retVal);
            }
        }

        private int Execute(string program, string arguments)
        {
            Process p = new Process();
            try
            {
                p.StartInfo.FileName = program;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.Arguments = arguments;
                // Both streams are redirected so the program's output can be logged rather than
                // lost.
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.EnableRaisingEvents = true;

                // UseShellExecute must be set to false
                // when redirecting output and/or error.
                p.StartInfo.UseShellExecute = false;

                p.Start();

                logger.Debug("ExternalProgramAgent::Execute(), process started with id " + p.Id);
                // Read while waiting: reading to the end first would wait for the program to end,
                // so the timeout would never apply.
                var outputRead = p.StandardOutput.ReadToEndAsync();
                var errorsRead = p.StandardError.ReadToEndAsync();

                //depending on the settings it either waits forever or stops after the timeout.
                if (timeOut == 0)
                {
                    //Wait forever, and until I meet you!
                    p.WaitForExit();
                }
                else
                {

                    // With timeOut 30000 the program gets 30 seconds; after that it is killed, and
                    // its exit code is read only if the kill took effect.
                    if (!p.WaitForExit(timeOut))
                    {
                        logger.Debug("ExternalProgramAgent::Execute(), process " + p.Id + " did not quit within the timeOut period.");
                        p.Kill();

                        if (!p.HasExited)
                        {
                            //upps we have a rouge process
                            logger.Error("ExternalProgramAgent::Execute, process " + p.Id + " did not quit within the timeOut period, and refuses to be killed!");
                        }
                        else
                        {
                            logger.Debug("ExternalProgramAgent::Execute(), process " + p.Id + " was successfully killed.");
                        }
                    }
                }

                // A child the program started may keep its output open after it ended or was
                // killed, so the reads too are waited for no longer than the timeout.
                string output = outputRead.Wait(timeOut == 0 ? Timeout.Infinite : timeOut) ? outputRead.Result : "";
                string errors = errorsRead.Wait(timeOut == 0 ? Timeout.Infinite : timeOut) ? errorsRead.Result : "";
                // Each read may take up to the full timeout on its own, so with timeOut 10000 a
                // hung program and its two streams can hold the job for up to 30 seconds in all. A
                // read that does not finish in time counts as an empty string, and empty output is
                // not logged.
                if (output.Length > 0)
                {
                    logger.Debug("ExternalProgramAgent::Execute(), standard ouput: " + output);
                }
                if (errors.Length > 0)
                {
                    logger.Debug("ExternalProgramAgent::Execute(), standard error: " + errors);
                }

                if (p.HasExited)
                {
                    // StartTime and ExitTime are read only after the process has exited, because
                    // ExitTime is not available before that.
                    logger.Debug("ExternalProgramAgent::Execute(), Processing started at: " + p.StartTime + " and ended at: " + p.ExitTime);
                }

                // -1 is the result whenever no exit code can be read.
                int retVal = -1;
                if (p != null)
                {
                    // A killed process may not have exited yet, and has no exit code until it has.
                    if (p.HasExited)
                        retVal = p.ExitCode;
                    p.Close();
                }
                return retVal;
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // Start throws Win32Exception when the program cannot be launched. Native codes 2
                // and 5 get a hint about the path or about permissions, and every case returns -1
                // so that Process fails the job. Other exception types are not caught here.
                if (e.NativeErrorCode == 2)
                {
                    logger.Error("ExternalProgramAgent::Execute, " + e.Message + ". Check the path.");
                }
                else if (e.NativeErrorCode == 5)
                {
                    logger.Error("ExternalProgramAgent::Execute, " + e.Message + ". Permission denied executing this command: " + program + " " + arguments);
                }
                else
                {
                    logger.Error("ExternalProgramAgent::Execute, " + e.Message);
                }
                return -1;
            }
            finally
            {
                // Runs on both return paths, so the process object is released even when Start
                // failed.
                p.Close();
            }
        }
    }
}
