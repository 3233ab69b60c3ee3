/*
 * Static helpers over SharpZipLib for the zip, tar and gzip formats. They extract zip archives,
 * build zip archives from files, gzip-extract to a file or byte array, gzip-compress a file, and
 * write or extract tar archives. The zip and tar writers take a Hashtable that maps each source
 * file path to the entry name stored in the archive, so archive names can differ from names on
 * disk. The string-array overloads map each path to itself. The methods share no state.
 */
using System;
using System.IO;
using System.Collections;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using System.Diagnostics;

namespace Lantaria.Pod.PreProcessor
{
    class ZipUtils
    {
        public static void ZipExtract(string inputFileName, string outputDirectory) {
            using (FileStream inputStream = new FileStream(inputFileName, FileMode.Open))
            {
                ZipExtract(inputStream, outputDirectory);
            }
        }

        public static void ZipExtract(Stream inputStream, string outputDirectory)
        {
            // The output directory must already exist; otherwise a FileNotFoundException carrying
            // its path is thrown.
            if (Directory.Exists(outputDirectory) == false)
            {
                throw new FileNotFoundException(outputDirectory); 
            }

            ZipInputStream s = new ZipInputStream(inputStream);

            // A trailing separator is added so that the prefix check below cannot match a sibling:
            // for base "C:\out\", the path "C:\out2\a" fails the check.
            string baseDirectory = Path.GetFullPath(outputDirectory);
            if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDirectory += Path.DirectorySeparatorChar;
            }

            ZipEntry theEntry;
            string entryName = string.Empty;

            while((theEntry = s.GetNextEntry()) != null)
            {

                entryName = theEntry.Name;
                // GetFullPath resolves ".." segments, so an entry named "..\x" resolves outside
                // baseDirectory and is rejected before any file is created.
                string fileName = Path.GetFullPath(outputDirectory + Path.DirectorySeparatorChar + entryName);
                // Compared ignoring case; entries that pass are created with File.Create, which
                // overwrites existing files.
                if (!fileName.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Zip entry is outside of the output directory: " + entryName);
                }

                FileStream streamWriter = File.Create(fileName);
                try
                {
                    int size = 2048;
                    byte[] data = new byte[2048];
                    while(true)
                    {
                        // Read returns 0 at the end of the current entry, which ends this loop;
                        // the outer loop then moves on to the next entry.
                        size = s.Read(data, 0, data.Length);
                        if (size > 0)
                        {
                           streamWriter.Write(data, 0, size);
                        }
                        else
                        {
                           break;
                        }
                    }
                }
                finally
                {
                    streamWriter.Close();
                }
            }
        }

        /// <summary>
        /// Each path serves as both source and entry name; a duplicate path makes Hashtable.Add
        /// throw ArgumentException.
        /// </summary>
        public static void ZipCompressFile(string[] inputFileNames, string outputFileName)
        {
            Hashtable inputOutputFileNames = new Hashtable();
            for (int i= 0; i < inputFileNames.Length; i++)
            {
                inputOutputFileNames.Add(inputFileNames[i], inputFileNames[i]);
            }

            ZipCompressFile(inputOutputFileNames, outputFileName);
        }
        
        public static void ZipCompressFile(string inputFileName, string outputFileName)
        {
            ZipCompressFile(new string[] {inputFileName}, outputFileName);
        }

        public static void ZipCompressFile(Hashtable inputOutputFileNames, string zipFileName)
        {

            // FileMode.Create truncates an existing archive of the same name.
            FileStream fileStream = new FileStream( zipFileName, FileMode.Create );
            ZipOutputStream outStream = new ZipOutputStream(fileStream);

            // Hashtable keys enumerate in no defined order, so the order of entries in the zip is
            // unspecified.
            foreach (string inputFileName in inputOutputFileNames.Keys) {
                string outputFileName = inputOutputFileNames[inputFileName].ToString();

                FileStream inputStream = new FileStream(inputFileName, FileMode.Open);
                // Each input file is held whole in memory before it is written to its entry.
                byte[] buffer = new byte[inputStream.Length];
                inputStream.Read(buffer, 0, buffer.Length);

                ZipEntry entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(outputFileName);
                entry.CompressionMethod = CompressionMethod.Deflated;
                outStream.PutNextEntry(entry);

                outStream.Write(buffer, 0, buffer.Length);
                inputStream.Close();
                outStream.CloseEntry();
            }

            // Finish writes the zip central directory, which readers need to list the entries.
            outStream.Finish();
            outStream.Close();

        }

        /// <summary>
        /// Decompresses a whole gzip file into outputFileName, creating or overwriting it.
        /// </summary>
        public static void GZipExtractFile(string inputFileName, string outputFileName) {
            Stream inputStream = new GZipInputStream(File.OpenRead(inputFileName));
            FileStream writer = File.Create(outputFileName);

            int size = 2048;
            byte[] data = new byte[2048];
            while (true)
            {
                size = inputStream.Read(data, 0, size);
                if (size > 0)
                {
                    writer.Write(data, 0, size);
                }
                else
                {
                    break;
                }
            }

            writer.Close();
            inputStream.Close();        
        }

        public static byte[] GZipExtractBytes(byte[] gzippedData)
        {
            MemoryStream compressedStream = new MemoryStream(gzippedData);
            // Works entirely in memory; the result is returned as a new byte array.
            Stream inputStream = new GZipInputStream(compressedStream);

            MemoryStream writer = new MemoryStream();

            int size = 2048;
            byte[] data = new byte[2048];
            while (true)
            {
                size = inputStream.Read(data, 0, size);
                if (size > 0)
                {
                    writer.Write(data, 0, size);
                }
                else
                {
                    break;
                }
            }

            writer.Close();
            inputStream.Close();

            // MemoryStream.ToArray still works after Close, so reading the data here is valid.
            return writer.ToArray();
        }


        /// <summary>
        /// Returns the entry names exactly as stored in the archive, not full paths under
        /// outputDirName.
        /// </summary>
        public static ArrayList TarExtractFile(string inputFileName, string outputDirName) {
            ArrayList filenames = new ArrayList();

            FileStream tarFile = File.OpenRead(inputFileName);
            TarInputStream tarinput = new TarInputStream(tarFile);

            TarArchive tarArchive = TarArchive.CreateInputTarArchive(tarFile);
            // This extraction reads tarFile to its end, so the loop below reads the names from
            // its start again.
            tarArchive.ExtractContents(outputDirName);
            tarFile.Seek(0, SeekOrigin.Begin);

            TarEntry entry;
            // tarinput wraps the same tarFile, so after the Seek it reads the headers from the
            // start again.
            while ((entry = tarinput.GetNextEntry()) != null) {
                Trace.WriteLine("filename: " + entry.Name);
                filenames.Add(entry.Name);
            }

            tarArchive.Close();
            tarinput.Close();
            tarFile.Close();

            return filenames;
        }

        public static void TarCompressFile(Hashtable inputOutputFileNames, string tarFileName)
        {
            // The archive is written through a TarArchive over this stream.
            Stream tarFile = new FileStream(tarFileName, FileMode.OpenOrCreate);

            TarArchive tarArchive = TarArchive.CreateOutputTarArchive(tarFile);

            foreach (string inputFileName in inputOutputFileNames.Keys)
            {
                string outputFileName = inputOutputFileNames[inputFileName].ToString();
                TarEntry entry = TarEntry.CreateEntryFromFile(inputFileName);
                // The stored name replaces the source path, e.g. a map value of "overlay.1.eps"
                // becomes the entry name.
                entry.Name = outputFileName;
                tarArchive.WriteEntry(entry, true);
            }

            tarArchive.Close();
            tarFile.Close();
        }

        /// <summary>
        /// Reads the whole input into memory; closing the gzip stream writes the gzip trailer.
        /// </summary>
        public static void GzipCompressFile(string inputFileName, string gzipFilename) {
            Stream stream = new GZipOutputStream(File.Create(gzipFilename));
            FileStream inputFile = File.OpenRead(inputFileName);
            byte[] buffer = new byte[inputFile.Length];
            inputFile.Read(buffer, 0, (int)inputFile.Length);
            stream.Write(buffer, 0, buffer.Length);
            stream.Close();
            inputFile.Close();
        }

    }
}
