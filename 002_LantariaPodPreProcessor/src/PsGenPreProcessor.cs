/*
 * Prepares a psgen job for rendering by combining its form configuration with an XML data file.
 * Process reloads the form configuration and loads the data file. It reads an overriding page
 * count, merges layout widgets into the form, swaps in background images, and splits the data into
 * one value map per prepopulated document. Finally it allocates pattern ids, unless the job
 * already holds some. The order matters because later steps use what earlier ones set; the page
 * count sizes both the background array and the pattern request. Expected failures set the job
 * status and return, while errors in widget merging or page parsing propagate to the caller.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using log4net;
using Lantaria.Pod.PreProcessor;
using System.Diagnostics;
using System.Drawing.Imaging;

namespace Lantaria.Pod.PreProcessor
{
    /// <summary>
    /// This is a preprocessor that handles psgen jobs. It handles EPS backgrounds
    /// and prep-populated XML merging as well as allocation of pattern identifiers.
    /// </summary>
    internal class PsGenPreProcessor : IProcessor
    {
        /// <summary>
        /// Namespace of the layout settings, bound to the 'settings' prefix in each XPath query
        /// below.
        /// </summary>
        private const string VELRIMEX_NAMESPACE = "http://www.velrimex.se/printprocessor";

        private ILog logger;
        private IPatternManager patMgr;
        /// <summary>
        /// Optional type name for the data maps that FindPrepopValues creates; when it is null,
        /// plain JobDataMap objects are used.
        /// </summary>
        private string strJobDataMapClass;
        /// <summary>
        /// Supplies the temporary file paths that ReplaceBackgrounds writes background images to.
        /// </summary>
        private TempFileService tempFileService;

        /// <summary>
        /// Sets the pattern management object to use
        /// </summary>
        public IPatternManager PatternManager
        {
            set { patMgr = value; }
        }

        /// <summary>
        /// Sets the logging object to use
        /// </summary>
        public ILog Logger
        {
            set { logger = value; }
        }

        /// <summary>
        /// Sets the information map class name
        /// </summary>
        public string JobDataMapClass
        {
            set { strJobDataMapClass = value; }
        }

        /// <summary>
        /// Sets the temporary file service to use
        /// </summary>
        public TempFileService TmpFileService
        {
            set { tempFileService = value; }
        }

        /// <summary>
        /// Process the given job
        /// </summary>
        /// <param name="job">Job to process</param>
        public void Process(ProcessingJob job)
        {
            logger.Debug("PsGenPreProcessor::Process, Start. jobId: " + job.JobId);

            // Get the FormConfig, read afresh so that a retried job merges its layout into the
            // form's own widgets again
            FormConfig fc = job.FormConfig = new FormConfig(job.GetStringProperty("FormConfigFile"));

            // Replace prepopulated XML file by merging layout settings
            // // // The order in which preprocessing is done is important, merging must be done before backgrounds are handed
            string xmlDataFile = job.GetStringProperty("XmlDataFile");
            XmlDocument prepopXML = new XmlDocument();
            // With no resolver, loading does not fetch DTDs or external entities that the data
            // file refers to.
            prepopXML.XmlResolver = null;
            try
            {
                prepopXML.Load(xmlDataFile);
            }
            catch (XmlException e)
            {
                // Only parse errors are caught here, and they fail the job outright; other load
                // errors propagate from Process.
                logger.Error("PsGenPreProcessor::Process, Error parsing XML file " + xmlDataFile + ". Full output: " + e.Message);
                job.Status = ProcessingJob.JobStatus.FAILURE;
                return;
            }

            // Get the most recent number of pages definition from the XML file
            // // // The order in which preprocessing is done is important, this must be done before merging!
            int numPages = ParseNumPages(prepopXML);
            // A count of 0 means the layout gives none, which leaves NumPages and the form's page
            // count as they were.
            if (numPages > 0)
            {
                // Override new_page_set
                job.SetProperty("NumPages", numPages);
                // Required for allocation of pages
                fc.Pages = numPages;
            }

            // This call sits outside any try block, so a widget error thrown by MergeWidgets
            // leaves Process as an exception rather than as a job status.
            MergeWidgets(fc, prepopXML);
            // Replace background images given in request if present
            // // // The order in which preprocessing is done is important, replacement must be done before fetching from XML!
            try
            {
                ReplaceBackgrounds(prepopXML, job);
            }
            catch (Exception e)
            {
                // A missing referenced file, invalid Base64, an unknown compression or format, or
                // a page left without a background all end here and fail the job.
                logger.Error("PsGenPreProcessor::Process, adding backgrounds failed: " + e.Message, e);
                job.Status = ProcessingJob.JobStatus.FAILURE;
                return;
            }

            // Get a list of prepopulation values. If prepopXML has multiple prepopdocument children,
            // each JobDataMap in the list will have a PrepopValues property and the 
            // OriginalXML property will be the prepopdocument element.
            JobDataMap[] prepopulationValues = FindPrepopValues(prepopXML);
            // Stored before allocation, so the value maps are on the job whichever way allocation
            // ends.
            job.SetProperty("JobData", prepopulationValues);

            // Request pattern from PAM unless already allocated
            if (job.PatternIds == null)
            {
                try
                {
                    // Passed to the pattern manager as the host.
                    string strDppAddress = job.GetStringProperty("DppAddress");
                    int copies = job.NumCopies;

                    // Multiple copies of multiple documents are refused: with NumCopies 2 and
                    // three prepopdocument elements, the job fails.
                    if (copies > 1 && prepopulationValues.Length > 1)
                    {
                        logger.Error("PsGenPreProcessor::Process, Cannot have multiple copies of multiple prepopulated forms");
                        job.Status = ProcessingJob.JobStatus.FAILURE;
                        return;
                    }

                    // One pattern set is requested per document or per copy: three documents with
                    // NumCopies 1 request 3, and one document with NumCopies 4 requests 4.
                    copies = Math.Max(prepopulationValues.Length, copies);

                    // Copied forms share one pattern, so the request drops to a single copy
                    // whatever the count above was.
                    if (fc.PatternType == ProcessingConfig.PatternType.Copied)
                    {
                        copies = 1;
                    }

                    logger.Info("PsGenPreProcessor::Process, allocating pattern for job: " + job.JobId);
                    // // // The order in which preprocessing is done is important, pattern must be allocated after number of pages is known!
                    PatternManagerResponse patRes = patMgr.AllocatePattern(job.ConfigName, job.Labels, strDppAddress, copies, numPages, job.GetIntProperty("version"));
                    // No response at all is treated as transient, so the job is retried later.
                    if (patRes == null)
                    {
                        logger.Error("PsGenPreProcessor::Process, Unable to get response from PAM.");
                        job.Status = ProcessingJob.JobStatus.RETRY_LATER;
                        return;
                    }
                    else if (patRes.StatusCode != 200)
                    {
                        // Every non-200 status ends processing for this run; the branches differ
                        // only in the status they set.
                        if (patRes.StatusCode == 409)
                        {
                            logger.Error("PsGenPreProcessor::Process, PAM response 409 (Conflict). Failure");
                            job.Status = ProcessingJob.JobStatus.FAILURE;
                        }
                        else if (patRes.StatusCode == 410)
                        {
                            logger.Error("PsGenPreProcessor::Process, PAM response 410 (No more patterns for application). Retry later");
                            job.Status = ProcessingJob.JobStatus.RETRY_LATER;
                        }
                        else if (patRes.StatusCode == 412)
                        {
                            logger.Warn("PsGenPreProcessor::Process, PAM response 412 Application is probably outdated, try to do an update.");
                            job.Status = ProcessingJob.JobStatus.UPDATE_REQUIRED;
                        }
                        else
                        {
                            logger.Error("PsGenPreProcessor::Process, PAM HTTP error code " + patRes.StatusCode);
                            job.Status = ProcessingJob.JobStatus.RETRY_LATER;
                        }
                        return;
                    }
                    else
                    {
                        // The response's pattern id list becomes a string array, and a non-null
                        // PatternIds also makes a retried job skip this allocation.
                        job.PatternIds = (string[])patRes.PatternId.ToArray(typeof(string));

                        logger.Debug("PsGenPreProcessor::Process(), Allocated pattern id(s) " + string.Join(", ", job.PatternIds) + " for jobId: " + job.JobId);

                        // The page count and key returned by the pattern manager replace the job's
                        // own values for later steps.
                        job.SetProperty("NumPages", patRes.NumPages.ToString());
                        job.SetProperty("Key", patRes.Key);
                    }
                }
                catch (Exception e)
                {
                    // Exceptions during allocation lead to a later retry rather than a failure,
                    // and Process still runs on to its final log line.
                    logger.Error("PsGenPreProcessor::Process - caught exception! " + e.ToString());
                    job.Status = ProcessingJob.JobStatus.RETRY_LATER;
                }
            }
            else
            {
                // A retried job keeps the patterns it was given: the steps above run again, but no
                // new ids are requested.
                logger.Info("PsGenPreProcessor::Process(), Reusing pattern id(s) " + job.PatternIds[0] + " for jobId: " + job.JobId);
            }

            logger.Debug("PsGenPreProcessor::Process, End! jobId: " + job.JobId);
        }

        /// <summary>
        /// Recursive method to traverse the xml tree
        /// </summary>
        /// <param name="node">The node of the tree to traverse</param>
        private Hashtable TraverseXmlTree(XmlNode node)
        {
            // Flattens a subtree into pairs of element name and text:
            // <a><b>x</b><c><d>y</d></c></a> gives b=x and d=y. Only the name of the text's parent
            // element is kept, so same-named elements collide and the one visited last wins.
            Hashtable retVal = new Hashtable();
            string name;
            if (node.NodeType == XmlNodeType.Text)
            {
                // A text node has no children, so Add on this fresh table never meets a duplicate
                // key.
                name = node.ParentNode.Name;
                retVal.Add(name, node.Value);
            }

            XmlNodeList children = node.ChildNodes;
            foreach (XmlNode current in children)
            {
                // Children in any namespace, such as the layout settings, are left out of the
                // values together with everything below them.
                if (current.NamespaceURI != "")
                {
                    continue;
                }
                Hashtable childTree = TraverseXmlTree(current);
                foreach (DictionaryEntry de in childTree)
                {
                    retVal[de.Key] = de.Value;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Find the prep-population values in the prep-populated XML file. Each root
        /// element inside the top-level <root></root> element creates one job
        /// </summary>
        private JobDataMap[] FindPrepopValues(XmlDocument doc)
        {
            // Without prepopdocument elements, the whole first node after the XML declaration is
            // flattened into one map.
            XmlNode current = doc.FirstChild;
            if (current.NodeType == XmlNodeType.XmlDeclaration)
            {
                current = current.NextSibling;
            }

            // Each <prepopdocument> node inside the <root></root>
            // tag will create a separate job that produces one separate result.
            XmlNodeList prepopDocuments = doc.SelectNodes("//prepopdocument");

            // '//prepopdocument' matches such elements at any depth, in document order, and each
            // one becomes a data map whose OriginalXML is that element.
            if (prepopDocuments.Count > 0)
            {
                JobDataMap[] dataMaps = new JobDataMap[prepopDocuments.Count];

                for (int i = 0; i < prepopDocuments.Count; i++)
                {
                    JobDataMap jdm = NewJobDataMap();
                    jdm.OriginalXML = prepopDocuments[i];
                    jdm.PrepopValues = TraverseXmlTree(prepopDocuments[i]);
                    dataMaps[i] = jdm;
                }


                return dataMaps;
            }
            else
            {
                JobDataMap jdm = NewJobDataMap();
                // This single map has no OriginalXML set.
                jdm.PrepopValues = TraverseXmlTree(current);
                JobDataMap[] dataMaps = new JobDataMap[1];
                dataMaps[0] = jdm;
                return dataMaps;
            }
        }

        /// <summary>
        /// A data map of the configured JobDataMapClass, such as a form's own formatted fields;
        /// a plain JobDataMap when none is configured.
        /// </summary>
        private JobDataMap NewJobDataMap()
        {
            // Type.GetType with throwOnError true throws if the name cannot be resolved, and the
            // cast throws if the type is not a JobDataMap. Activator also needs the type to have a
            // parameterless constructor.
            return strJobDataMapClass == null ? new JobDataMap() : (JobDataMap)Activator.CreateInstance(Type.GetType(strJobDataMapClass, true));
        }

        /// <summary>
        /// Merge new widget definitions with prepopulation file contents in given widget array
        /// </summary>
        /// <param name="fc">Form configuration whose widgets to merge with</param>
        /// <param name="prepopXML">File to read widget definitions from</param>
        private void MergeWidgets(FormConfig fc, XmlDocument prepopXML)
        {
            XmlNamespaceManager xmlNsMgr = new XmlNamespaceManager(prepopXML.NameTable);
            xmlNsMgr.AddNamespace("settings", VELRIMEX_NAMESPACE);
            // Without a layout element in the settings namespace, the form configuration is left
            // unchanged.
            XmlNode layout = prepopXML.SelectSingleNode("//settings:layout", xmlNsMgr);
            if (layout == null)
            {
                // There are no layout settings
                return;
            }

            XmlNodeList widgetNodes = layout.SelectNodes("//settings:Widget", xmlNsMgr);
            for (int i = 0; i < widgetNodes.Count; i++)
            {
                XmlNode node = widgetNodes[i];

                // Widgets are matched to the form by name, so a nameless one stops the merge.
                // Widgets handled before it stay merged, because each is applied as soon as it is
                // read.
                if (node.Attributes.GetNamedItem("name") == null)
                {
                    throw new Exception("Missing required widget attribute 'name'");
                }
                string name = node.Attributes["name"].Value;
                FormWidget existingWidget = fc.GetWidget(name);

                if (existingWidget != null)
                {
                    // Configuration already contains this widget, just update widget
                    logger.Debug("PsGenPreProcessor::MergeWidgets(), merging existing widget " + name);

                    // Only new widgets may set a type, so a type on a widget the form already has
                    // also stops the merge.
                    if (node.Attributes.GetNamedItem("type") != null)
                    {
                        throw new Exception("Specifying widget type when merging widget is not allowed, widget: " + name);
                    }

                    existingWidget.Merge(node);
                }
                else
                {
                    // Configuration does not contain this widget, fetch from XML and add
                    FormWidget fw = new FormWidget(node);
                    logger.Debug("PsGenPreProcessor::MergeWidgets(), adding new widget " + fw.Name);
                    // A name the form does not have yet becomes a new widget built entirely from
                    // the node.
                    fc.AddWidget(fw);
                }
            }
        }


        /// <summary>
        /// Find background images in given XML and replace or add entries to images array
        /// </summary>
        /// <param name="prepopXML">File to read background images from</param>
        /// <param name="job">Job that will be populated with background file references</param>
        private void ReplaceBackgrounds(XmlDocument prepopXML, ProcessingJob job)
        {
            XmlNamespaceManager xmlNsMgr = new XmlNamespaceManager(prepopXML.NameTable);
            xmlNsMgr.AddNamespace("settings", VELRIMEX_NAMESPACE);
            XmlNode layout = prepopXML.SelectSingleNode("//settings:layout", xmlNsMgr);
            if (layout == null)
            {
                // There are no layout settings
                return;
            }

            // Create list of background nodes
            XmlNodeList bgNodes = layout.SelectNodes("//settings:Background", xmlNsMgr);
            // The job's configured background files, one per page, are the starting point.
            string[] bgPaths = job.GetStringArrayProperty("BackgroundEpsFiles");
            int totalNumPages = bgPaths.Length;
            if (job.HasProperty("NumPages"))
            {
                // Number of pages overridden
                // * Initial background files decide page size for all pages in job
                // * Pages are streamsoft style cut and fill pages are not handled correctly
                totalNumPages = job.GetIntProperty("NumPages");
            }
            // With two configured backgrounds and NumPages 4, the new array has four slots: the
            // first two are copied, and the last two must come from Background nodes. With
            // NumPages 1, only the first background is kept.
            string[] newBgPaths = new string[totalNumPages];
            // Clone initial background references to make sure all referenced pages have a background ref
            Array.Copy(bgPaths, newBgPaths, Math.Min(bgPaths.Length, totalNumPages));
            // Keep track of temporary reference files to delete them afterwards
            ArrayList filesToDelete = new ArrayList();

            for (int i = 0; i < bgNodes.Count; i++)
            {
                XmlNode node = bgNodes[i];

                // Page numbers count from 1. A missing page attribute throws here, and a number
                // outside 1 to the page count throws when the slot is stored.
                int pageNumber = Int16.Parse(node.Attributes["page"].Value);

                // ### Always produce an EPS, either pure (after optional extraction) or from a converted PDF
                // ### This gets complicated with referenced files and/or compressed files. We should produce 
                // ### a copy of the referenced file and/or copy of manually base64 encoded text
                // ### We always have an intermediate name for compressed files since we always have a  
                // ### temporary file with the original data
                string extractedBG = tempFileService.AllocateFile(job.JobId, job.ConfigName, "-compressed.eps");
                string decodedBG = tempFileService.AllocateFile(job.JobId, job.ConfigName, "-background.eps");
                bool isReferenced = false;

                // A 'ref' attribute names an existing file to copy; otherwise the node's text
                // holds Base64 content.
                if (node.Attributes.GetNamedItem("ref") != null)
                {
                    // Referenced file
                    string refFile = node.Attributes["ref"].Value;
                    if (!File.Exists(refFile))
                    {
                        throw new FileNotFoundException("Referenced background file does not exist", refFile);
                    }

                    // Deletion is only recorded here and happens after every page has succeeded,
                    // so a failed job leaves the referenced files in place.
                    bool deleteReferenced = false;
                    if (node.Attributes.GetNamedItem("deleteRef") != null)
                    {
                        deleteReferenced = (node.Attributes["deleteRef"].Value.ToLower() == "true");
                    }
                    if (deleteReferenced)
                    {
                        filesToDelete.Add(refFile);
                    }

                    // Copy the file so that frontend can decide when to delete it
                    File.Copy(refFile, extractedBG);
                    isReferenced = true;
                    logger.Debug("PsGenPreProcessor::ReplaceBackgrounds(), using referenced background file '"
                                + refFile + "'");
                }
                else
                {
                    // Base64 encoded file
                    String base64encoded = node.FirstChild.Value;
                    // Text that is not valid Base64 makes FromBase64String throw, which fails the
                    // job.
                    File.WriteAllBytes(extractedBG, Convert.FromBase64String(base64encoded));
                }

                // Create decompressed temporary file if decompression is specified
                string uncompressedFile = tempFileService.AllocateFile(job.JobId, job.ConfigName, "-decompressed.eps");
                string compression = "none";
                if (node.Attributes.GetNamedItem("compression") != null)
                {
                    compression = node.Attributes["compression"].Value;
                }
                // Only gzip or no compression is accepted, and the match is exact and
                // case-sensitive.
                switch (compression)
                {
                    case "application/x-gzip":
                        logger.Debug("PsGenPreProcessor::ReplaceBackgrounds(), decompressing background file");
                        ZipUtils.GZipExtractFile(extractedBG, uncompressedFile);
                        break;
                    case "none":
                        uncompressedFile = extractedBG;
                        break;
                    default:
                        throw new Exception("Unrecognized compression: '" + compression + "'");
                }

                // Create EPS if content-type is PDF to be used locally
                string contentType = "application/postscript";
                if (node.Attributes.GetNamedItem("type") != null)
                {
                    contentType = node.Attributes["type"].Value;
                }
                // The final path follows a chain. A plain, uncompressed EPS keeps the
                // '-compressed.eps' copy, gzip moves it to '-decompressed.eps', and a PDF is
                // converted into '-background.eps'.
                switch (contentType)
                {
                    case "application/pdf":
                        // Do conversion
                        // Optional property: refPage - Page to reference (defaults to first, reference page number starts at 1)
                        int refPage = 1;
                        if (node.Attributes.GetNamedItem("refPage") != null)
                        {
                            refPage = Int32.Parse(node.Attributes["refPage"].Value);
                        }
                        logger.Debug("PsGenPreProcessor::ReplaceBackgrounds(), extracting page " + refPage
                                     + " from background PDF and converting to EPS");
                        PdfUtils.PdfToPS(uncompressedFile, decodedBG, refPage);
                        break;
                    case "application/eps":
                    case "application/postscript":
                        // No conversion necessary
                        decodedBG = uncompressedFile;
                        break;
                    default:
                        throw new Exception("Unsupported background format: '" + contentType + "'");
                }
                // Attachment entries are made only for referenced files and are keyed by page, for
                // example 'background.3.ps' for page 3.
                if (isReferenced)
                {
                    // Add reference to EPS, since copy of original file was produced
                    // Differentiate from page-reference by using a different format
                    job.Attachments["background." + pageNumber + ".ps"] = decodedBG;
                }

                // A later node for the same page overwrites the path stored by an earlier one.
                logger.Debug("PsGenPreprocessor::ReplaceBackgrounds(), replacing background on page " + pageNumber);
                // Replace or add new backgrounds
                newBgPaths[pageNumber - 1] = decodedBG;
            }

            // Check for missing backgrounds
            for (int i = 0; i < newBgPaths.Length; i++)
            {
                // Every slot must be filled, either by a configured file or by a Background node,
                // before the job's array is replaced.
                if (newBgPaths[i] == null)
                {
                    throw new Exception("Page " + (i + 1) + " does not have a background image");
                }
            }

            // Replace job background array
            job.SetStringArrayProperty("BackgroundEpsFiles", newBgPaths);

            // This is reached only when every page has succeeded.
            DeleteReferencedFiles(filesToDelete);
        }

        private void DeleteReferencedFiles(ArrayList filesToDelete)
        {
            foreach (string file in filesToDelete)
            {
                try
                {
                    logger.Debug("Deleting referenced background file '" + file + "'");
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    // A failed delete is only logged, so it never fails the job.
                    logger.Warn("Failed deleting referenced background file '" + file + "'", e);
                }
            }
        }

        /// <summary>
        /// Find the number of pages in an XML document. This is enclosed by the
        /// &lt;Pages&gt; element inside the &lt;layout&gt; element
        /// </summary>
        /// <param name="prepopXML">The XML document obtained from the job's aspect file</param>
        /// <returns>Number of pages from document, or 0 if non-existing</returns>
        private int ParseNumPages(XmlDocument prepopXML)
        {
            XmlNamespaceManager xmlNsMgr = new XmlNamespaceManager(prepopXML.NameTable);
            xmlNsMgr.AddNamespace("settings", VELRIMEX_NAMESPACE);
            XmlNode layout = prepopXML.SelectSingleNode("//settings:layout", xmlNsMgr);
            if (layout == null)
            {
                // There are no layout settings
                return 0;
            }

            // A layout without a Pages element yields 0, the same as having no layout at all.
            XmlNode pages = layout.SelectSingleNode("//settings:Pages", xmlNsMgr);
            if (pages == null)
            {
                return 0;
            }
            else
            {
                // The text is parsed as a 16-bit number, so values above 32767 or non-numeric text
                // throw.
                return Int16.Parse(pages.InnerText);
            }
        }
    }
}
