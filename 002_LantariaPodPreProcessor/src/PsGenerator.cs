using System.IO;
using System.Collections;
using System.Globalization;

using Lantaria.Pod.PreProcessor.PapgenApi;

using iTextSharp.text.pdf;
using iTextSharp.text;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Generates PS
	/// </summary>
	internal class PsGenerator : IProcessor
	{
		/// <summary>
		/// Hashtables of last-used licenses are kept per generator instance; this class only
		/// creates the table.
		/// </summary>
		private log4net.ILog logger;
		public log4net.ILog Logger { set { logger = value;} }
		
		private Hashtable lastUsedLicenseTable = new Hashtable();
		private TempFileService tempFileService;
		private IPatternManager patMgr;
		
		public TempFileService TmpFileService {set{tempFileService=value;}}
		public IPatternManager PatternManager { set { this.patMgr = value;} }

		//to avoid overlays and line on top/between pages
		// true to add them (as overlay is not printed)
		private bool debugMode;
		public bool DebugMode
		{
			set{debugMode=value;}
		}

		/// <summary>
		/// Fixed en-US culture so number formatting does not depend on the host's regional
		/// settings.
		/// </summary>
		CultureInfo cultureInfo = new CultureInfo("en-US");
		
		public PsGenerator()
		{
			// Registers the Windows font directory so FontFactory can resolve widget font names by
			// family.
			string windowsFonts=System.Environment.GetEnvironmentVariable("SystemRoot")+"/Fonts/";
			FontFactory.RegisterDirectory(windowsFonts);
		}
		
		/// <summary>
		/// Any failure while building overlays or PostScript sets RETRY_LATER and returns without
		/// setting PrintPsFile, so a later retry regenerates everything.
		/// </summary>
		public void Process(ProcessingJob job)
		{
			logger.Debug("PsGenerator::Process, Start. jobId: " + job.JobId);
			JobDataMap[] jobData = (JobDataMap[]) job.GetObjectProperty("JobData");
			//boolean to use a anoto default background image or the ones
			//that come from the client
			bool bUseBuiltInPidgetGraphics = job.GetBoolProperty("UseBuiltInPidgetGraphics", false );
			if ( job.GenerateOverlay )
			{
				try
				{
					GenerateOverlayFiles(job);
				}
				catch( System.Exception e)
				{
					logger.Error("PsGenerator::Process, Failed creating overlay files: "+ e.Message+"\n"+e.StackTrace);
					job.Status = ProcessingJob.JobStatus.RETRY_LATER;
					return;
				}
			}

			// An existing PrintPsFile from an earlier run is reused instead of regenerated; the
			// file must still exist on disk, otherwise it is rebuilt.
			if(job.HasProperty("PrintPsFile") && File.Exists( job.GetStringProperty("PrintPsFile")))
			{
				//it means we already have a PrintPsFile 
				logger.Debug("PsGenerator::Process(), PrintPsFile property was already set, no need to re-generate file.");
			}
			else
			{
				//PsGenerator has to determine its output file
				string inputPsFile = tempFileService.AllocateFile(job.JobId, job.ConfigName);
				try 
				{
                    // Neopen forms use their own generator; every other app type is treated as
                    // Anoto.
                    if (job.FormConfig.AppType == FormConfig.appTypeEnum.Neopen)
                    {
                        NeoPsGenerator psGenerator = new NeoPsGenerator(logger, tempFileService, patMgr, debugMode);
                        psGenerator.CreatePs(job, inputPsFile);
                    }
                    else
                    {    //It means the form is anoto
                        AnotoPsGenerator psGenerator = new AnotoPsGenerator(logger, tempFileService, patMgr, debugMode);
                        psGenerator.CreatePs(job,
                        job.GetStringArrayProperty("BackgroundEpsFiles"),
                        job.PatternIds,
                        inputPsFile,
                        jobData,
                        job.PaperPrintCode,
                        bUseBuiltInPidgetGraphics);
                    }

				}
				catch(System.Exception e)
				{
					logger.Error("PsGenerator::Process, Exception calling CreatePrintPs(): "+e.Message+"\n"+e.StackTrace);
					job.Status = ProcessingJob.JobStatus.RETRY_LATER;
					return;
				}
				job.SetProperty("PrintPsFile", inputPsFile);
			}
			
			logger.Debug("PsGenerator::Process, End! jobId: " + job.JobId);
		}
		
		/// <summary>
		/// A widget with a non-empty group is checked when the group's value equals its
		/// CheckedValue, which makes the group behave like radio buttons; otherwise the widget's
		/// own field is compared.
		/// </summary>
		private void CheckCheckbox(PdfContentByte pdfCb, FormWidget widget, JobDataMap xmlFields, float llx,float lly,float urx, float ury, float lineHeight)
		{
			// checkbox can have one or more checkbox values
			string fieldValue = widget.CheckedValue;
			
			string fieldName = widget.Name;
			bool checkIt = false;
			string groupName = widget.Group;
			if( groupName != null && groupName != "")
			{
				if(xmlFields.Contains(groupName) && (string)xmlFields.PrepopValues[groupName]==fieldValue )
				{
					checkIt = true;
				}
			}
			else
			{
				if(xmlFields.Contains(fieldName) && (string)xmlFields.PrepopValues[fieldName]==fieldValue )
				{
					checkIt = true;
				}
			}
			if(checkIt)
			{
				// The check mark is a centered "x" drawn inside the widget box.
				string src="x";
				
				float fontSize = widget.FontSize;
				string fontName = "Helvetica";
				Font f = FontFactory.GetFont(fontName, BaseFont.IDENTITY_H, fontSize );
				
				ColumnText ct = new ColumnText(pdfCb);
				Chunk ck = new Chunk(src, f);
				ct.SetSimpleColumn( llx, lly, urx, ury, lineHeight,Element.ALIGN_CENTER);
				ct.AddText(ck);
				ct.Go();
			}
		}
		
		
		//From iText samples
		private void DrawDebugLines( ProcessingJob job, PdfContentByte pdfCb, float pageWidth, float pageHeight,int pageNum)
		{
			// do some paint job, to have a reference for the test cases
			pdfCb.SetLineWidth(3);
			pdfCb.SetColorFill(BaseColor.Green);
			pdfCb.MoveTo(0, 0);
			pdfCb.LineTo(pageWidth, pageHeight);
			pdfCb.LineTo(0, pageHeight);
			pdfCb.LineTo(pageWidth, 0);
			pdfCb.LineTo(0, 0);
			pdfCb.Stroke();
			
			FormConfig fc = (FormConfig) job.GetObjectProperty("FormConfig");
			FormWidget[] widgets =  fc.GetWidgetsOnPage(pageNum);
			
			foreach (FormWidget widget in widgets)
			{
				// Widget coordinates are measured from the top of the page, while PDF coordinates
				// start at the bottom, so top is flipped against the page height.
				float iTextTop = pageHeight - UnitConversionUtils.ADToPT(widget.Top);
				float iTextLeft = UnitConversionUtils.ADToPT(widget.Left);
				float iTextBottom = iTextTop - UnitConversionUtils.ADToPT(widget.Height);
				float iTextRight = iTextLeft + UnitConversionUtils.ADToPT(widget.Width);
				DrawBoxOutlines(pdfCb, iTextLeft, iTextBottom, iTextRight, iTextTop);
			}
		}
		
		//para sacar los cuatro puntillos,
		private void DrawCornerDots(PdfContentByte pdfCb, float width, float height)
		{
			pdfCb.SetLineWidth(1);
			pdfCb.SetColorStroke(BaseColor.White);
			
			pdfCb.MoveTo(0, 0);
			pdfCb.LineTo(1, 0);
			pdfCb.Stroke();
			
			pdfCb.MoveTo(width, 0);
			pdfCb.LineTo(width, 1);
			pdfCb.Stroke();
			
			pdfCb.MoveTo(width, height);
			pdfCb.LineTo(width, height-1);
			pdfCb.Stroke();
			
			pdfCb.MoveTo(0, height);
			pdfCb.LineTo(0, height-1);
			pdfCb.Stroke();
		}
		
		private void DrawBoxOutlines(PdfContentByte pdfCb, float llx, float lly, float urx, float ury)
		{
			pdfCb.SetLineWidth(1);
			pdfCb.SetColorStroke(BaseColor.Green);
			pdfCb.MoveTo(llx, lly);
			pdfCb.LineTo(llx, ury);
			pdfCb.LineTo(urx, ury);
			pdfCb.LineTo(urx, lly);
			pdfCb.LineTo(llx, lly);
			pdfCb.Stroke();
		}
		
		/// <summary>
		/// An empty style name counts as normal; any unknown name throws, which aborts the overlay
		/// and makes the job retry later.
		/// </summary>
		private int GetFontStyle(string styleName)
		{
			int style = 0;
			switch(styleName)
			{
				case "":
				case "regular":
				case "normal":
					style = Font.NORMAL;
					break;
				case "bold":
					style = Font.BOLD;
					break;
				case "italic":
					style = Font.ITALIC;
					break;
				case "boldItalic":
					style = Font.BOLDITALIC;
					break;
				default:
					throw (new System.Exception("Unknown font style: "+styleName));
			}
			return style;
		}
		
		/// <summary>
		/// Customized for iText 5.1.2.2, which changed Document's constructor and PdfWriter.getInstance --
		/// see http://code.google.com/p/itextsharp/wiki/MigrationFrom4  for details
		/// </summary>
		private void CreateOverlayPDF( ProcessingJob job, string outputFileName, JobDataMap xmlData )
		{
			// se necesita la altura para pintar todo en coordenadas de anoto
			FormConfig formConfig = (FormConfig) job.GetObjectProperty("FormConfig");
			
			float width = (float) formConfig.Width;
			float height = (float) formConfig.Height;
			
			//see http://code.google.com/p/itextsharp/wiki/MigrationFrom4  for details
			Document doc = new Document( new Rectangle(0, 0, width, height) );
			using (FileStream overlayStream = new FileStream(outputFileName, FileMode.Create))
			{
				PdfWriter pdfWriter = PdfWriter.GetInstance( doc, overlayStream);
				
				doc.Open();
				PdfContentByte pdfCb = pdfWriter.DirectContent;
				
				// ok, crear una página por cada página de la aplicación
				// que cree el writer lo que necesite	
				for(int page=0; page<formConfig.Pages; page++)
				{
					
					doc.NewPage();
					
					//all right, we are in a new page
					if(debugMode)
					{
						// 1. crear un borde del color de la hoja
						// 2. crear unas lineas para marcar el area de prepopulado
						// -- these two points hide or modify the overlay, so cannot be defined all the time
						// 3. crear unas lineas verticales cada 5 cm
						DrawDebugLines(job, pdfCb, width, height, page);
					}
					//	4. marcar la hoja por detrás, de alguna forma sencilla.
					DrawCornerDots(pdfCb, width, height);
					
					//ok, we are on a new page, now lets put the values onto it
					FormWidget[] widgetsToRead = formConfig.GetPrepopWidgetsOnPage(page+1);
					// get only the FormWidgetS for the corresponding fields
					foreach(FormWidget widget in widgetsToRead)
					{
						AddWidgetToOverlayPDF( xmlData, height, doc, pdfCb, widget );
					}
				}
				logger.Debug("PsGenerator::CreateOverlayPS(), starting creating overlay PDF");
				doc.Close();
			}
		}
		
		private void AddWidgetToOverlayPDF( JobDataMap xmlData, float pageHeight, Document pdfDoc, PdfContentByte pdfCb, FormWidget widget )
		{
			string fieldName = widget.Name;
			float leftOffset = widget.LeftOffset;
			float topOffset = widget.TopOffset;
			
			//para dibujar el texto iText lo hace desde abajo, asi que calculo las coordenadas
			float iTextTop = pageHeight - UnitConversionUtils.ADToPT( widget.Top );
			float iTextLeft = UnitConversionUtils.ADToPT(widget.Left );
			float iTextBottom = iTextTop - UnitConversionUtils.ADToPT(widget.Height );
			float iTextRight = iTextLeft + UnitConversionUtils.ADToPT(widget.Width );
			
			if(debugMode)
			{
				DrawBoxOutlines( pdfCb, iTextLeft, iTextBottom, iTextRight, iTextTop );
			}
			
			//el texto del campo
			string fieldValue = xmlData.GetValue(fieldName, null);
			// Line height is the converted line spacing rounded to one decimal, e.g. 13.46 pt
			// becomes 13.5.
			float lineHeight = System.Convert.ToSingle( decimal.Round(((decimal)UnitConversionUtils.ADToPT(widget.LineSpacing)), 1) );
			// Offsets are converted to points and then divided by 1.2, e.g. 12 pt becomes 10 pt.
			topOffset = UnitConversionUtils.ADToPT(topOffset)/1.2f;
			leftOffset = UnitConversionUtils.ADToPT(leftOffset)/1.2f;
			
			// check the number of boxes
			int boxes = widget.Boxes;
			
			//for debug messages
			if(debugMode)
			{
				pdfCb.SetColorFill(BaseColor.Red);
			}
			
			// the widget type
			string widgetType = widget.Type;
			
			if(widgetType=="textfield" || widgetType=="textfieldmulti" || widgetType == "hidepattern")
			{
				// When the field is missing from the data, text widgets are left blank instead of
				// raising an error.
				if( xmlData.Contains(fieldName) )
				{
					// choose the right font for the widget
					
					int fontStyle = GetFontStyle( widget.FontStyle );
					
					Font f = FontFactory.GetFont( widget.Font, BaseFont.IDENTITY_H, widget.FontSize, fontStyle);
					logger.Debug("PsGenerator::CreateOverlayPS(), adding text '"+fieldValue+"' with font '"+f.Familyname+"' to field '"+fieldName+"'");
					
					ColumnText ct = new ColumnText(pdfCb);
					Phrase text = new Phrase(fieldValue, f);
					
					// Bug 1180: added lineHeight - probably not the correct solution?
					ct.SetSimpleColumn(iTextLeft+leftOffset, iTextBottom, iTextRight, iTextTop-topOffset, lineHeight, Element.ALIGN_LEFT);
					ct.AddText(text);

					ct.Go();
				}
				return;
			}
			if( widgetType == "boxed")
			{
				if(xmlData.Contains(fieldName))
				{
					logger.Debug("PsGenerator::CreateOverlay(), Adding "+fieldValue+" to field "+fieldName);
					Font f = FontFactory.GetFont( widget.Font, BaseFont.IDENTITY_H, widget.FontSize, Font.NORMAL);
					// The widget width is split into equal boxes with one character per box, e.g.
					// 100 pt and 5 boxes gives 20 pt each; characters beyond the box count are
					// dropped.
					float box_size = (iTextRight - iTextLeft)/boxes;
					for(int i = 0; i < boxes; ++i)
					{
						if( i >= fieldValue.Length ) break;
						ColumnText ct = new ColumnText(pdfCb);
						Chunk ck = new Chunk( fieldValue[i],  f);
						//show the boxes for debug purpose
						if(debugMode)
						{
							pdfCb.SetLineWidth(1);
							pdfCb.SetColorStroke(BaseColor.Cyan);
							pdfCb.MoveTo(iTextLeft+i*box_size, iTextTop);
							pdfCb.LineTo(iTextLeft+i*box_size, iTextBottom);
							pdfCb.Stroke();
						}
						
						ct.SetSimpleColumn(iTextLeft+i*box_size, iTextBottom, iTextLeft+(i+1)*box_size, iTextTop-topOffset, lineHeight, Element.ALIGN_CENTER );
						
						ct.AddText(ck);
						ct.Go();
					}
				}
				return;
			}
			if( widgetType == "checkbox" )
			{
				CheckCheckbox(pdfCb, widget, xmlData, iTextLeft, iTextBottom, iTextRight, iTextTop-topOffset, lineHeight);
				return;
			}
			if( widgetType == "image" )
			{
				//if the field is not present continue without adding the image
				if(!xmlData.Contains(fieldName))
				{
					return;
				}
				//al principio el valor es el nombre del archivo de la imagen, luego el papgen le cambia el valor
				string imageData = xmlData.GetValue(fieldName);
				
				// Image values are expected to be base64 and may also be gzip-compressed,
				// depending on the widget's Compression setting.
				byte[] imageBytes = System.Convert.FromBase64String(imageData);
				
				// Bug 6879: check the compression property of the image, and
				// decompress the image if required.
				if ( widget.Compression == "gzip" )
				{
					imageBytes = ZipUtils.GZipExtractBytes(imageBytes);
				}
				
				Image im = Image.GetInstance( imageBytes );
				im.SetAbsolutePosition(iTextLeft, iTextBottom);
				// Scales the image to fit the widget box while keeping its aspect ratio, anchored
				// at the lower-left corner.
				im.ScaleToFit(iTextRight - iTextLeft, iTextTop - iTextBottom);
				
				//put the image at its right place, which is not specified at widget np,
				//the widget only specifies width and height, the position is actually the same than the
				//parent form element
				pdfDoc.Add(im);
				return;
			}
			// Unknown widget types abort the whole overlay.
			throw ( new System.Exception("Unsupported user area type: '"+widgetType+"'"));
		}
		
		private void CreateOverlayPS( ProcessingJob job, float pageWidth,float pageHeight, FormWidget[] widgets, string outputFileName, JobDataMap xmlData, int pageNum )
		{
			string pdfFile = tempFileService.AllocateFile( job.JobId, job.ConfigName, "-overlay.pdf");
			//convert to postscript Using pdf2ps utility
			logger.Debug("PsGenerator::CreateOverlayPS(), starting converting PDF to EPS");
			PdfUtils.PdfToPS2PS(pdfFile, outputFileName);
			logger.Debug("PsGenerator::CreateOverlayPS(), done creating overlay");
		}
		
		private void GenerateOverlayFiles( ProcessingJob job )
		{
			JobDataMap[] jobData = (JobDataMap[]) job.GetObjectProperty("JobData");
			FormConfig formConfig = (FormConfig) job.GetObjectProperty("FormConfig");
			//adding an overlay for each form that is to be printed
			string[] patternIds = job.PatternIds;	
			for(int i=0; i<patternIds.Length; i++)
			{
				string patternId = patternIds[i];
				
				JobDataMap xmlData=null; 
				// With more than one copy, every pattern gets the first prepop document; otherwise
				// pattern i uses document i, so there must be at least as many documents as
				// pattern ids.
				if( job.NumCopies > 1)
				{
					xmlData = job.PrepopDocuments[0];
				}
				else
				{
					xmlData = job.PrepopDocuments[i];
				}
				
				string outputFileName = tempFileService.AllocateFile(job.JobId, job.ConfigName, "-overlay.pdf");
				CreateOverlayPDF(job, outputFileName, xmlData);
				
				//add info for this file. Caller will delete the file.
				job.OverlayPdfFiles[patternId] = outputFileName;
				
				for( int p=0; p<formConfig.Pages; p++ )
				{
					string overlayName = tempFileService.AllocateFile( job.JobId, job.ConfigName, "-overlay_"+ p + ".eps");
					//call the converter pdf->ps2
					logger.Debug("PsGenerator::GenerateOverlayFiles(), starting converting PDF to EPS");
					// Each form page is converted on its own into an EPS file (page numbers are
					// 1-based), and files[p] holds the EPS for page p.
					PdfUtils.PdfToPS2PS( outputFileName, overlayName, p+1 );
					logger.Debug("PsGenerator::GenerateOverlayFiles(), done creating overlay");
					if( !job.OverlayFiles.ContainsKey(patternId) )
					{
						job.OverlayFiles[patternId] = new string[formConfig.Pages];
					}
					string[] files = (string[]) job.OverlayFiles[patternId];
					files[p] = overlayName;
				}
			}
		}
		
	}
}
