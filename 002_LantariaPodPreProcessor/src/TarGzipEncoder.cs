/*
 * Packs a job's files into a tar archive and gzips it. Source paths come from FilesToZip and,
 * optionally, archive entry names from ZipFileNames, paired by index. Both output files are
 * allocated through TmpFileService, and the gzip path is stored as GZippedFilePath. Logger and
 * TmpFileService must be set first.
 */
using System;
using System.IO;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Tar;
using System.Collections;

namespace Lantaria.Pod.PreProcessor
{
	class TarGzipEncoder : Lantaria.Pod.PreProcessor.IProcessor
	{
        private log4net.ILog logger = null;
        private TempFileService tempFileService;

        public TempFileService TmpFileService
        {
            set { tempFileService = value; }
        }

        public log4net.ILog Logger
        {
            set { logger = value; }
        }

        public void Process (ProcessingJob job) {
            logger.Info("TarGzipEncoder::Process, begin");

            string[] toZip = job.GetStringArrayProperty("FilesToZip");
            string[] namesInZip = job.GetStringArrayProperty("ZipFileNames");

            // Names must match files one to one: a count mismatch sets RETRY_LATER and stops.
            // Without ZipFileNames, each entry uses its file's own name.
            if (namesInZip != null && toZip.Length != namesInZip.Length)
            {
                logger.Error("TarGzipEncoder::Process, Number of files to targzip is " + toZip.Length + " but number of names is " + namesInZip.Length);
                job.Status = ProcessingJob.JobStatus.RETRY_LATER;
                return;
            }

            Hashtable map = new Hashtable();
            for (int i = 0; i < toZip.Length; i++)
            {
                // only add file if it exists, otherwise the generated archive will be broken!
                if (File.Exists(toZip[i]))
                {
                    // Keyed by source path, so listing the same path twice makes Hashtable.Add
                    // throw ArgumentException. For example, "C:\t\job1.xml" paired with
                    // "prepop.xml" is stored in the archive as prepop.xml.
                    map.Add(toZip[i], namesInZip != null ? namesInZip[i] : new FileInfo(toZip[i]).Name);
                } else {
                   logger.Warn("TarGzipEncoder::Process, file " + toZip[i] + " does not exists! Skipping.");
                }                
            }

            // The tar goes to one temp file and the gzip to a second, both allocated from the job
            // id and config name.
            String tarFile = tempFileService.AllocateFile(job.JobId, job.ConfigName);
            logger.Debug("TarGzipEncoder::Process(), starting creating tar file " + tarFile);
            ZipUtils.TarCompressFile(map, tarFile);
            logger.Debug("TarGzipEncoder::Process(), finished creating tar file " + tarFile);

            String gzFile = tempFileService.AllocateFile(job.JobId, job.ConfigName);
            logger.Debug("TarGzipEncoder::Process(), starting gzipping to file " + gzFile);
            ZipUtils.GzipCompressFile(tarFile, gzFile);
            logger.Debug("TarGzipEncoder::Process(), finished gzipping to file " + gzFile);

            job.SetProperty("GZippedFilePath", gzFile);
            logger.Info("TarGzipEncoder::Process, end");
        }
    }
}
