/*
 * Builds an Anoto dot-pattern PostScript file for a print job and writes it to a given output
 * path. CreatePs is the entry point: it calls CreateAnotoDoc, which resolves one license per
 * pattern ID through GetLicense (cache, then disk, then a fetch from the pattern manager) and lays
 * out one page per form page with pidgets, labels, images and a background EPS. CreatePs then
 * builds a switch string, has the pattern library write offset (raw) or laser output to a temp
 * file, adds a comment line to it, and copies or rotates the result to the output file.
 * lastUsedLicenseTable persists across calls on the same instance, so later jobs using the same
 * license folder can skip the directory scan.
 */
using System;

using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;

using log4net;
using Lantaria.PapgenApi;
using PageNode = NPapgen.Anoto.ComponentModel.Page;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// An Anoto pattern generator class
	/// </summary>
    internal class AnotoPsGenerator
    {
        private ILog logger;
        private TempFileService tempFileService;
        private IPatternManager patMgr;
        /// <summary>
        /// When set, CreatePs adds " -!" to the generator switches.
        /// </summary>
        private bool debugMode;

        /// <summary>
        /// Maps a license folder path to the license most recently resolved from it. GetLicense
        /// reads it first and replaces the entry after every successful lookup, so it lives as long
        /// as this generator.
        /// </summary>
        private System.Collections.Hashtable lastUsedLicenseTable = new Hashtable();

        private CultureInfo cultureInfo = new CultureInfo("en-US");

        public AnotoPsGenerator(ILog log, TempFileService tmp, IPatternManager pMgr, bool debug)
        {
            this.logger = log;
            this.tempFileService = tmp;
            this.patMgr = pMgr;
            this.debugMode = debug;
        }

        /// <summary>
        /// Reads FormConfig, Rotate, Tumble, Offset, Cropmarks and PaperPrintCodeSize from the
        /// job's properties. Any pattern without a license makes GetLicense throw
        /// InvalidLicenseException before anything is generated, and an existing output file is
        /// overwritten.
        /// </summary>
        public void CreatePs(ProcessingJob job, string[] arrBgEpsFiles,
            string[] patternIds, string outputFileName, JobDataMap[] jobDataMaps,
            string paperPrintCode, bool useBuiltInPidgetGraphics)
        {
            // Sets a library-wide origin before any page exists, so every coordinate handed to
            // pages in CreateAnotoDoc is measured from that origin.
            NPapgen.Anoto.Common.Utils.SetOrigo(NPapgen.Anoto.OriginDefinitions.Origin3mmFromLowerLeft);
            FormConfig formConfig = (FormConfig)job.GetObjectProperty("FormConfig");

            job.GetIntProperty("LicenseTemplateId");
            // Rotate is applied after generation by PsDoctor, and it also adds the page-size
            // switch below.
            bool rotate = job.GetBoolProperty("Rotate", false);
            bool tumble = job.GetBoolProperty("Tumble", false);
            PsDoctor psDoctor = new PsDoctor();
            NPapgen.Anoto.ComponentModel.AnotoDoc anotoDoc;

            // For offset jobs the backgrounds are first copied and stripped of their showpage, and
            // the stripped copies become the page layouts; the original files are left untouched.
            if (job.GetBoolProperty("Offset", false))
            {
                string[] backgroundEpsFilesStripped = this.StripBackgroundShowPage(job, arrBgEpsFiles);
                anotoDoc = this.CreateAnotoDoc(formConfig, patternIds, job, backgroundEpsFilesStripped);
            }
            else
            {
                anotoDoc = this.CreateAnotoDoc(formConfig, patternIds, job, arrBgEpsFiles);
            }

            bool safeMode = false;

            if (job.SafeColorMode)
            {
                logger.Debug("AnotoPsGenerator::CreatePs(), using safe color mode (green part of the rgb colors will be deleted).");
                
                safeMode = true;
            }
            
            bool isRaw = false;
            // Flags are concatenated with leading spaces into one string in the order of the
            // checks below. Example: a duplex, tumble job with no other flags yields " --duplex 1
            // --tumble 1".
            string switches = string.Empty;
            
            if (debugMode)
            {
                switches += " -!";
            }

            // Page size 1 is requested when the file will be rotated afterwards or the job is not
            // going to print.
            if (rotate || !job.Print) 
            {
                switches += " --pagesize 1 ";
            }

            if (job.GetBoolProperty("Cropmarks", false))
            {
                switches += " -c 5mm";
            }

            // Offset output is raw: isRaw selects GeneratePatternForOffset below and skips the
            // rotation step at the end, and these switches fix the dot scale, radius and offset.
            if (job.GetBoolProperty("Offset", false))
            {
                isRaw = true;
                switches += " -praw --dotscale 1.00000 --dotrad 0.0400mm --dotoffset 0.0500mm ";
                switches += " --pagesize 1";
            }
              
            if (job.Duplex)
            {
                switches += " --duplex 1";
            }

            if (tumble)
            {
                switches += " --tumble 1";
            }

            // The property value is appended verbatim with "pt", so a value of "6" gives " --ppcs
            // 6pt".
            if( job.HasProperty("PaperPrintCodeSize") )
                switches = switches + " --ppcs " + job.GetStringProperty("PaperPrintCodeSize") + "pt";

            // The document receives switches only when at least one flag applied.
            if (switches != string.Empty)
                anotoDoc.AdditionalSwitches(switches);
 
            // This first temp file receives the generator output; a second file, allocated with
            // ".ps", receives the commented copy.
            String strPsFile = tempFileService.AllocateFile(job.JobId, job.ConfigName);

            logger.Info("AnotoPsGenerator::CreatePs, Starting generating postscript");
            logger.Debug("AnotoPsGenerator::CreatePs, postscript file: " + "'" + strPsFile + "'" + ", switches: " + "'" + switches + "'"); 
            
            // safeMode only reaches the laser path; offset generation never receives it.
            try
            {
                if (isRaw)
                {
                    anotoDoc.GeneratePatternForOffset(strPsFile);
                }
                else
                {
                    anotoDoc.GeneratePatternForLaser(strPsFile, safeMode);
                }
            }
            finally
            {
                // The document is disposed once its PostScript is written or has failed; it must
                // not be used after this.
                anotoDoc.Dispose();
            }

            logger.Debug("AnotoPsGenerator::CreatePs, PS-file created");

            string addCommentResult = tempFileService.AllocateFile(job.JobId, job.ConfigName, ".ps");

            // Records the job's input path as a PostScript comment in the copied file.
            string commentKeywords = "% PrintProcessorOriginalFile: " + job.InputFilePath;

            psDoctor.AddComment(strPsFile, addCommentResult, commentKeywords);

            strPsFile = addCommentResult;

            // Only laser output can be rotated; raw offset output is copied as is even when Rotate
            // is set. Both copy branches overwrite an existing output file.
            if (!isRaw)
            {
                if (rotate)
                {
                    psDoctor.Rotate(strPsFile, outputFileName);
                }
                else
                    System.IO.File.Copy(strPsFile, outputFileName, true);
            }
            else
            {
                System.IO.File.Copy(strPsFile, outputFileName, true);
            }
        }

        /// <summary>
        /// Returns an array parallel to the input: each background is copied to its own temp file
        /// named with its index, and PsDoctor strips the showpage from that copy in place. An empty
        /// input yields an empty array.
        /// </summary>
        private string[] StripBackgroundShowPage(ProcessingJob job, string[] arrBgEpsFiles)
        {
            PsDoctor psDoctor = new PsDoctor();
            string[] arrBgEpsFilesStripped = new string[arrBgEpsFiles.Length];

            for (int i = 0; i < arrBgEpsFiles.Length; i++)
            {
                string patchName = "-background_stripped" + i + ".eps";
                string stripOutFile = tempFileService.AllocateFile(job.JobId, job.ConfigName, patchName);
                System.IO.File.Copy(arrBgEpsFiles[i], stripOutFile, true);
                psDoctor.StripShowPage(stripOutFile);

                arrBgEpsFilesStripped[i] = stripOutFile;
            }

            return arrBgEpsFilesStripped;
        }


        // Fetches a license from the PAM and saves it in the license folder
        private void PamFetchLicense(string strAppName, string strPattern, string strHost, string strLicenseDir)
        {
            // A null response means the pattern manager had no license. The method then returns
            // without writing, and GetLicense fails after its second disk scan.
            PatternManagerResponse fetchResponse = patMgr.FetchLicense(strAppName, strPattern, strHost);

            if (fetchResponse == null)
            {
                logger.Debug("PsGenerator::PamFetchLicense(), No license was found on PAM.");
                return;
            }

            // Both paths are normalised, so a returned file name with relative segments or a root
            // is resolved before the containment check. Example: folder "lic" and name "..\x.oal"
            // resolve outside "lic" and are rejected. An empty name resolves to the folder itself
            // and is rejected by the length test.
            string licenseDirFull = Path.GetFullPath(strLicenseDir + Path.DirectorySeparatorChar);
            string fname = Path.GetFullPath(strLicenseDir + Path.DirectorySeparatorChar + fetchResponse.Filename);

            if (!fname.StartsWith(licenseDirFull, StringComparison.OrdinalIgnoreCase) || fname.Length == licenseDirFull.Length)
            {
                logger.Warn("PsGenerator::PamFetchLicense(), license file name '" + fetchResponse.Filename + "' does not resolve to a file inside " + strLicenseDir + ". Ignoring it.");
                return;
            }

            FileStream fStream = new FileStream(fname, FileMode.OpenOrCreate, FileAccess.Write);

            // The stream is rewound before copying so the whole license is written regardless of
            // where the fetch left its position.
            fetchResponse.ByteData.Position = 0;
            fetchResponse.ByteData.CopyTo(fStream);
            fStream.Close();
        }

        /// <summary>Creates a Papgen anotoDoc with the given page addresses
        /// and background eps. pageNr jobDataMaps should correspond to a page
        /// number in the local document.</summary>
        private NPapgen.Anoto.ComponentModel.AnotoDoc CreateAnotoDoc(FormConfig formConfig,
            string[] patternIds,
            ProcessingJob job,
            string[] backgroundFiles)
        {
            // Pages for every pattern are appended to this one document in pattern order. With n
            // patterns and p form pages it holds n×p pages, plus one blank page per pattern when
            // the job is duplex and p is odd and above 1.
            NPapgen.Anoto.ComponentModel.AnotoDoc anotoDoc = new NPapgen.Anoto.ComponentModel.AnotoDoc();

            for (int i = 0; i < patternIds.Length; i++)
            {
                string strPatternIdBase = patternIds[i];

                NPapgen.Anoto.ComponentModel.License license =
                    GetLicense(strPatternIdBase, job);

                // The document's License is reassigned for each pattern, so after the loop it
                // holds the last pattern's license.
                anotoDoc.License = license;

                //page width and height
                //In points
                float width = (float)Lantaria.Pod.PreProcessor.PapgenApi.UnitConversionUtils.PTToAD(formConfig.Width);
                // Points are converted to AD units through UnitConversionUtils.PTToAD; for
                // example, 842 pt becomes about 990.1. The same size is used for every page,
                // including the blank duplex page.
                float height = (float)Lantaria.Pod.PreProcessor.PapgenApi.UnitConversionUtils.PTToAD(formConfig.Height);

                SizeF drawingAreaSize = new SizeF(width, height);

                // Page j takes address base+j, background file backgroundFiles[j] and the widgets
                // of form page j+1, since widget page numbers start at 1. backgroundFiles
                // therefore needs at least formConfig.Pages entries.
                for (int j = 0; j < formConfig.Pages; j++)
                {
                    // Throws IndexOutOfRangeException when base+j would pass the license's page
                    // limit.
                    string pageAddr = AddressPlusOffset(license, strPatternIdBase, j);

                    PageNode page = new PageNode(anotoDoc, new NPapgen.Anoto.Common.PageAddress(pageAddr), pageAddr, drawingAreaSize);

                    // Each page gets one drawing area covering its full size from point 0,0.
                    new NPapgen.Anoto.ComponentModel.DrawingArea(page, "PageDrawingArea_" + j, new PointF(0, 0), drawingAreaSize);

                    FormWidget[] widgetArr = formConfig.GetWidgetsOnPage(j + 1/*pageNr*/);

                    foreach (FormWidget w in widgetArr)
                    {
                        string type = w.Type;
                        float top = w.Top;
                        float left = w.Left;

                        // Clear-pattern areas are added in this first pass, before any pidget,
                        // label or image from the second pass. The point passed is the widget's
                        // left edge and its top plus its height.
                        if (type == "hidepattern")
                        {
                            page.AddClearPattern(new PointF(left, top + w.Height), new SizeF(w.Width, w.Height));
                        }
                    }

                    foreach (FormWidget w in widgetArr)
                    {
                        string type = w.Type;
                        float top = w.Top;
                        float left = w.Left;
                        int totPages = formConfig.Pages;

                        // An encrypted license template always gets the encrypted send pidget,
                        // whatever the page count. Otherwise, multi-page forms get the book
                        // variants and single-page forms get the page variants, aimed at PC or
                        // phone by SendToPc. The names must match the library's pidget names
                        // exactly, including "10x10mm" versus "10x10 mm".
                        if (type == "sendpidget")
                        {
                            if (License.IsEncrypted(license.GetTemplateName()))
                            {
                                new NPapgen.Anoto.ComponentModel.Pidget(page, "Send All Encrypted Forms to phone - d (10x10mm)", new PointF(left, top));
                            }
                            else if (totPages > 1)
                            {
                                if (w.SendToPc)
                                    new NPapgen.Anoto.ComponentModel.Pidget(page, "Send PGC book to PC - d (10x10mm)", new PointF(left, top));
                                else
                                    new NPapgen.Anoto.ComponentModel.Pidget(page, "Send PGC book to phone - d (10x10 mm)", new PointF(left, top));
                            }
                            else
                            {
                                if (w.SendToPc)
                                    new NPapgen.Anoto.ComponentModel.Pidget(page, "Send PGC page to PC - d (10x10mm)", new PointF(left, top));
                                else
                                    new NPapgen.Anoto.ComponentModel.Pidget(page, "Send PGC page to phone - d (10x10 mm)", new PointF(left, top));
                            }
                        }

                        else if (type == "startpidget")
                        {
                            // If the sized pidget name cannot be added, the plain name is tried; a
                            // failure of the fallback propagates out of CreatePs.
                            if (totPages > 1)
                            {
                                try
                                {
                                    new NPapgen.Anoto.ComponentModel.Pidget(page, "New logical book (4x4 mm)", new PointF(left, top));
                                }
                                catch (Exception)
                                {
                                    logger.Warn("PsGenerator::CreateAnotoDoc, Unable to add pidget New logical book (4x4 mm), trying with New logical book");
                                    new NPapgen.Anoto.ComponentModel.Pidget(page, "New logical book", new PointF(left, top));
                                }
                            }
                            else
                            {
                                try
                                {
                                    new NPapgen.Anoto.ComponentModel.Pidget(page, "New logical page (4x4 mm)", new PointF(left, top));
                                }
                                catch (Exception)
                                {
                                    logger.Warn("PsGenerator::CreateAnotoDoc, Unable to add pidget New logical page (4x4 mm), trying with New logical page");
                                    new NPapgen.Anoto.ComponentModel.Pidget(page, "New logical page", new PointF(left, top));
                                }
                            }
                        }
                        else if (type == "barcodepidget")
                        {
                            new NPapgen.Anoto.ComponentModel.Pidget(page, "Barcode next stroke (4x4 mm)", new PointF(left, top));
                        }

                        else if (type == "anotostatement")
                        {
                            logger.Debug("PsGenerator::CreatePs(), Inserting Anoto Functionality Statement");

                            // afs.eps is loaded from the application's base directory and placed
                            // with a 0,0 size at the widget's left edge and its top plus its
                            // height.
                            string fn = System.AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar + "afs.eps";
                            page.AddImage(new System.IO.FileInfo(fn), new PointF(w.Left, w.Top + w.Height), new SizeF(0, 0), 0);
                        }

                        else if (!job.GenerateOverlay && w.Name == job.GetStringProperty("IdentifierField"))
                        {
                            // Only the widget named by the IdentifierField property gets a text
                            // label, and only when no overlay is being generated. With more than
                            // one copy, Labels[0] is used for every pattern; otherwise Labels[i]
                            // belongs to pattern i, so Labels needs an entry per pattern. Widgets
                            // of any other type are ignored.
                            string strIdLabel;

                            if (job.NumCopies > 1)
                                strIdLabel = job.Labels[0];
                            else
                                strIdLabel = job.Labels[i];

                            logger.Debug("PsGenerator::CreatePs(), adding label '" + strIdLabel + "'");
                            page.AddText(new PointF(w.Left, w.Top), 0, strIdLabel, new Font(FontFamily.GenericSansSerif.Name, w.FontSize), NPapgen.Anoto.FontEncoding.ISOLatin1Encoding);
                        }
                    }


                    logger.Debug("PsGenerator::CreateAnotoDoc, Adding background eps [" + backgroundFiles[j] + "] to page [" + j + "] (" + page.Address + ")");
                    // The background EPS is set after the widgets have been added to the page.
                    page.SetPaperLayout(new System.IO.FileInfo(backgroundFiles[j]));

                    // Add the overlay file if the job has one for this page
                    if (job.GetOverlayFile(strPatternIdBase, j) != null)
                    {
                        // The overlay is anchored at 0 and the page height, and sized to the full
                        // page.
                        page.AddImage(new System.IO.FileInfo(job.GetOverlayFile(strPatternIdBase, j)), new PointF(0, page.GetHeight()), new SizeF(page.GetWidth(), page.GetHeight()), 0);
                    }

                    // A non-empty job print code is stamped on every pattern page.
                    if (job.PaperPrintCode != "")
                        page.SetPaperPrintcode(job.PaperPrintCode);
                }

                // Special case for duplex. An odd number of pages gets a blank page added.
                if (job.Duplex && formConfig.Pages > 1 && (formConfig.Pages % 2) != 0)
                {
                    logger.Debug("PsGenerator::CreateAnotoDoc, adding blank page to odd number of pages duplex form");
                    // The padding page uses a wildcard address and a single-space print code.
                    // Because it is added inside the pattern loop, each pattern's set of pages is
                    // padded separately; for example, 3 duplex pages become 4 per pattern.
                    PageNode blankPage = new PageNode(anotoDoc, new NPapgen.Anoto.Common.PageAddress("*.*.*.*"), "blank", drawingAreaSize);
                    blankPage.SetPaperPrintcode(" ");
                }
            }

            // The document is returned undisposed; CreatePs disposes it after generation.
            return anotoDoc;
        }

        /// <remarks>Finds a license file from the given patternIds and their possible formVariants</remarks>
        private NPapgen.Anoto.ComponentModel.License GetLicenseForPattern(string licenseDir, string patternId)
        {
            // Loads every *.oal file in the folder as a license and returns the first, in the
            // order GetFiles lists them, whose page address covers patternId according to
            // License.ContainsPageAddress. It returns null when none match, and
            // DirectoryInfo.GetFiles throws if the folder does not exist.
            logger.Debug("PsGenerator::GetLicenseForPattern(), searching " + licenseDir + " for a license for " + patternId);
            DirectoryInfo di = new DirectoryInfo(licenseDir);
            FileInfo[] files = di.GetFiles("*.oal");

            foreach (FileInfo file in files)
            {
                NPapgen.Anoto.ComponentModel.License currentLicense = new NPapgen.Anoto.ComponentModel.License(new System.IO.FileInfo(file.FullName));
                if (License.ContainsPageAddress(patternId, currentLicense.GetPageAddress().ToString()))
                {
                    logger.Debug("PsGenerator::GetLicenseForPattern(), found license file " + file.FullName + " for " + patternId);
                    return currentLicense;
                }
            }

            logger.Debug("PsGenerator::GetLicenseForPattern(), found no licenses matching " + patternId);
            return null;
        }


        /// <summary>
        /// Looks up a license in three stages: the cached license for the folder, a disk scan, then
        /// a fetch from the pattern manager followed by a second scan. It throws
        /// InvalidLicenseException if all three fail, and caches any license it finds.
        /// </summary>
        private NPapgen.Anoto.ComponentModel.License GetLicense(string patternIdBase, ProcessingJob job)
        {
            NPapgen.Anoto.ComponentModel.License license = null;
            // LicenseFolder is both the cache key and the directory that is scanned and written
            // to.
            string licenseFolder = job.GetStringProperty("LicenseFolder");

            // We already searched this folder last time. Most likely only one license in the folder. Use it.
            if (lastUsedLicenseTable.Contains(licenseFolder))
            {
                NPapgen.Anoto.ComponentModel.License lastUsedLicense = (NPapgen.Anoto.ComponentModel.License)lastUsedLicenseTable[licenseFolder];

                // The cached license is reused only if it covers this pattern; otherwise lookup
                // falls through to the disk scan.
                if (License.ContainsPageAddress(patternIdBase, lastUsedLicense.GetPageAddress().ToString()))
                {
                    logger.Debug("PsGenerator::CreatePs(), License '" + lastUsedLicense.GetName() + "'" + " was used last time this app was generated, and it includes pattern " + patternIdBase + ". Using it again.");
                    license = lastUsedLicense;
                }
            }

            // No luck, search the disk
            if (license == null)
            {
                NPapgen.Anoto.ComponentModel.License licenseForPattern = GetLicenseForPattern(licenseFolder, patternIdBase);
                if (licenseForPattern != null)
                {
                    license = licenseForPattern;
                    logger.Debug("PsGenerator::CreatePs(), Found license '" + licenseForPattern.GetName() +
                       "' for pattern " + patternIdBase);
                }

            }

            // No luck again, fetch from PAM and search the disk
            if (license == null)
            {
                // The fetch uses the job's ConfigName as the application name and the DppAddress
                // property as the host, and saves any license into the same folder that the next
                // scan reads.
                PamFetchLicense(job.ConfigName, patternIdBase, job.GetStringProperty("DppAddress"), licenseFolder);

                NPapgen.Anoto.ComponentModel.License licenseForPattern = GetLicenseForPattern(licenseFolder, patternIdBase);
                if (licenseForPattern != null)
                {
                    license = licenseForPattern;
                    logger.Debug("PsGenerator::CreatePs(), Found license '" + licenseForPattern.GetName() +
                       "' for pattern " + patternIdBase);
                }

            }

            // No luck again. :(
            if (license == null)
            {
                throw new InvalidLicenseException("Cannot find license for pattern " + patternIdBase);
            }

            // Save this for later.
            if (lastUsedLicenseTable.ContainsKey(licenseFolder))
            {
                lastUsedLicenseTable.Remove(licenseFolder);
            }

            // The old entry is removed first because Hashtable.Add throws on an existing key.
            lastUsedLicenseTable.Add(licenseFolder, license);

            return license;
        }        

        public string AddressPlusOffset(NPapgen.Anoto.ComponentModel.License license, string patternIdBase, int toAdd)
        {
            // Fewer than four parts make the indexing below throw, and non-numeric parts make
            // int.Parse throw.
            string[] patId = patternIdBase.Split('.');

            int xSec = int.Parse(patId[0]);
            int ySec = int.Parse(patId[1]);
            int dom = int.Parse(patId[2]);
            int page = int.Parse(patId[3]);

            if (page + toAdd >= license.GetMaxPages())
                throw new IndexOutOfRangeException(patternIdBase + " cannot add " + toAdd + " pages inside this book");

            page += toAdd;

            return xSec.ToString() + "." + ySec.ToString() + "." + dom.ToString() + "." + page;
        }        
    }
}
