using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Lantaria.PapgenApi
{
	/// <summary>
	/// Wraps one native document handle. Every method passes that handle to the papgen library, so
	/// it must not be used after Dispose has released it.
	/// </summary>
	public class AnotoDoc : IDisposable
	{
		/// <summary>
		/// HandleRef keeps this wrapper reachable while a native call uses the pointer, so the GC
		/// cannot finalize it mid-call.
		/// </summary>
		private HandleRef doc;      // AnotoDoc handle
		/// <summary>
		/// Filled on first GetLicense call and then reused, so later calls return the same License
		/// instance.
		/// </summary>
		private License lic;        // licence handle for this AnotoDoc

		#region Wrapper methods
		///
		/// <remarks>
		/// declaration of C interface methods of shared object library
		/// </remarks>
		///
		/// <summary>
		/// declare functions for the dynamic library functions used
		/// </summary>
		[DllImport("papgen", EntryPoint = "CreateAnotoDoc")]
		private static extern IntPtr CreateAnotoDoc();

		[DllImport("papgen", EntryPoint = "CreateAnotoDocFromFile")]
		private static extern IntPtr CreateAnotoDocFromFile(string jarg1);

		[DllImport("papgen", EntryPoint = "AnotoDoc_Delete")]
		private static extern void AnotoDoc_Delete(HandleRef jarg1);

		[DllImport("papgen", EntryPoint = "AnotoDoc_SetColorRGB")]
		private static extern int AnotoDoc_SetColorRGB(HandleRef jarg1, int jarg2, int jarg3, int jarg4);

		[DllImport("papgen", EntryPoint = "AnotoDoc_SetColorCMY")]
		private static extern int AnotoDoc_SetColorCMY(HandleRef jarg1, float jarg2, float jarg3, float jarg4);

		[DllImport("papgen", EntryPoint = "AnotoDoc_GeneratePADAsFile")]
		private static extern int AnotoDoc_GeneratePADAsFile(HandleRef jarg1, string jarg2, float jarg3);

		[DllImport("papgen", EntryPoint = "AnotoDoc_GeneratePADAsString")]
		private static extern int AnotoDoc_GeneratePADAsString(HandleRef jarg1, StringBuilder jarg2, int jarg3, float jarg4);

		[DllImport("papgen", EntryPoint = "AnotoDoc_GenerateRepeatedPAD")]
		private static extern int AnotoDoc_GenerateRepeatedPAD(HandleRef jarg1, string jarg2, float jarg3, int jarg4, int jarg5, string jarg6);

		[DllImport("papgen", EntryPoint = "AnotoDoc_GenerateRepeatedContinuousPAD")]
		private static extern int AnotoDoc_GenerateRepeatedContinuousPAD(HandleRef jarg1, string jarg2, float jarg3, int jarg4, int jarg5, string jarg6, int jarg7);

		[DllImport("papgen", EntryPoint = "AnotoDoc_PrintWithPatternOnLaser")]
		private static extern int AnotoDoc_PrintWithPatternOnLaser(HandleRef jarg1, int jarg2, bool jarg3, bool jarg4);

		[DllImport("papgen", EntryPoint = "AnotoDoc_AdditionalSwitches")]
		private static extern int AnotoDoc_AdditionalSwitches(HandleRef jarg1, string jarg2);

		[DllImport("papgen", EntryPoint = "AnotoDoc_GeneratePatternForLaser")]
		private static extern int AnotoDoc_GeneratePatternForLaser(HandleRef jarg1, string jarg2, bool jarg3);

		[DllImport("papgen", EntryPoint = "AnotoDoc_GeneratePatternForOffset")]
		private static extern int AnotoDoc_GeneratePatternForOffset(HandleRef jarg1, string jarg2);

		[DllImport("papgen", EntryPoint = "AnotoDoc_GenerateBackgroundImage")]
		private static extern int AnotoDoc_GenerateBackgroundImage(HandleRef jarg1, string jarg2, float jarg3);

		[DllImport("papgen", EntryPoint = "AnotoDoc_GenerateBackgroundImages")]
		private static extern int AnotoDoc_GenerateBackgroundImages(HandleRef jarg1, string jarg2, float jarg3, float jarg4);

		[DllImport("papgen", EntryPoint = "AnotoDoc_SetLicense")]
		private static extern int AnotoDoc_SetLicense(HandleRef jarg1, HandleRef jarg2);

		[DllImport("papgen", EntryPoint = "AnotoDoc_SetPidgetLicense")]
		private static extern int AnotoDoc_SetPidgetLicense(HandleRef jarg1, HandleRef jarg2);

		[DllImport("papgen", EntryPoint = "AnotoDoc_GetLicense")]
		private static extern IntPtr AnotoDoc_GetLicense(HandleRef jarg1);

		[DllImport("papgen", EntryPoint = "AnotoDoc_CreatePage")]
		private static extern IntPtr AnotoDoc_CreatePage(HandleRef jarg1, string jarg2, string jarg3, float jarg4, float jarg5);

		[DllImport("papgen", EntryPoint = "AnotoDoc_GetPage")]
		private static extern IntPtr AnotoDoc_GetPage(HandleRef jarg1, string jarg2);

		[DllImport("papgen", EntryPoint = "AnotoDoc_GetPages")]
		private static extern int AnotoDoc_GetPages(HandleRef jarg1, IntPtr[] jarg2, int jarg3);

		[DllImport("papgen", EntryPoint = "AnotoDoc_SetAppInfo")]
		private static extern int AnotoDoc_SetAppInfo(HandleRef jarg1, string jarg2, [MarshalAs(UnmanagedType.LPWStr)] string jarg3);

		[DllImport("papgen", EntryPoint = "AnotoDoc_GetAppInfo")]
		private static extern int AnotoDoc_GetAppInfo(HandleRef jarg1, string jarg2, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder jarg3, int jarg4);

		[DllImport("papgen", EntryPoint = "AnotoDoc_GetAppInfoName")]
		private static extern int AnotoDoc_GetAppInfoName(HandleRef jarg1, int jarg2, StringBuilder jarg3, int jarg4);

		[DllImport("papgen", EntryPoint = "AnotoDoc_GetAppInfoCount")]
		private static extern int AnotoDoc_GetAppInfoCount(HandleRef jarg1);

		[DllImport("papgen", EntryPoint = "AnotoDoc_RemoveAppInfo")]
		private static extern int AnotoDoc_RemoveAppInfo(HandleRef jarg1, string jarg2);
		#endregion

		#region Constructors, Destructor and Operators
		///
		/// <remarks>
		/// constructors and destructor
		/// </remarks>
		///
		/// <summary>
		/// release handles
		/// </summary>
		public void Dispose()
		{
			// Frees the native document. Pages, areas and the licence obtained from it hold raw
			// pointers into it and must not be used afterwards.
			if (doc.Handle != IntPtr.Zero)
			{
				AnotoDoc_Delete(doc);
				doc = new HandleRef(this, IntPtr.Zero);
			}
			// Take objct off finalizaton queue
			// to prevent finalizaton code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}//public void Dispose()

		public AnotoDoc()
		{
			// The native side creates an empty document with no licence. Pages cannot be added
			// until SetLicense has been called.
			IntPtr cPtr = CreateAnotoDoc();
			// The wrapper itself is the HandleRef owner, which ties the native pointer's lifetime
			// to this object.
			doc = new HandleRef(this, cPtr);
		}//public AnotoDoc()

		public AnotoDoc(String padFile)
		{
			// Checked up front so a missing file gets a clear message instead of the generic
			// null-handle error below.
			if (!System.IO.File.Exists(padFile))
			{
				throw new PaperGeneratorException("Unable to create AnotoDoc. PadFile " + padFile + " does not exist!");
			}

			IntPtr cPtr = CreateAnotoDocFromFile(padFile);
			// A zero pointer means the native side could not read or parse the file.
			if (cPtr == IntPtr.Zero)
			{
				throw new PaperGeneratorException("Unable to create AnotoDoc. Please check pad file path and contents.");
			}

			doc = new HandleRef(this, cPtr);
		}//public AnotoDoc(String padFile)

		/// <remarks>
		/// Destructor - called by Garbage Collector
		///   - Call dispose to release memory properly
		/// </remarks>
		~AnotoDoc()
		{
			Dispose();
		}//~AnotoDoc()

		/// <remarks>
		/// create a clone of the AnotoDoc
		/// </remarks>
		///
		/// <param name="patternIdBase">the base of the pattern id's used in the new AnotoDoc object</param>
		/// <returns>AnotoDoc object</returns>
		public AnotoDoc Clone(String patternIdBase)
		{
			//Get the copied document
			return this.Clone(patternIdBase, 1);
		}//public AnotoDoc Clone(String patternIdBase)

		/// <remarks>
		/// create a clone of the AnotoDoc
		/// </remarks>
		///
		/// <param name="patternIdBase">the base of the pattern id's used in the new AnotoDoc object</param>
		/// <param name="license">the license to associate the cloned AnotoDoc with</param>
		/// <returns>AnotoDoc object</returns>
		public AnotoDoc Clone(String patternIdBase, License license)
		{
			//Get the copied document
			return this.Clone(patternIdBase, 1, license);
		}//public AnotoDoc Clone(String patternIdBase, License license)

		/// <summary>
		/// Clones under this document's own licence, which GetLicense reads from the native
		/// document on first use.
		/// </summary>
		public AnotoDoc Clone(String patternIdBase, int numCopies)
		{
			License license = this.GetLicense();
			return this.Clone(patternIdBase, numCopies, license);
		}//public AnotoDoc Clone(String patternIdBase, int numCopies)

		/// <remarks>
		/// create a clone of the AnotoDoc
		/// </remarks>
		///
		/// <param name="patternIdBase">the base of the pattern id's used in the new AnotoDoc object</param>
		/// <param name="numCopies">the number of copies to create</param>
		/// <param name="license">the license to associate the cloned AnotoDoc with</param>
		/// <returns>AnotoDoc object</returns>
		public AnotoDoc Clone(String patternIdBase, int numCopies, License license)
		{
			//Check to see if the license is valid
			if (!license.ContainsPageAddress(patternIdBase))
			{
				// The licence must cover the base address itself. Later addresses produced by the
				// numbering below are not checked here; CreatePage reports them when they fall
				// outside.
				throw new InvalidLicenseException("No license for " + patternIdBase);
			}

			//Create new AnotoDoc
			AnotoDoc anotoDocCopy = new AnotoDoc();
			// The licence is set before any page is created, because CreatePage fails for
			// addresses or sizes outside the licence.
			anotoDocCopy.SetLicense(license);

			// The base must have at least four dot-separated integer parts. Fewer parts throw
			// IndexOutOfRangeException, non-numeric parts throw FormatException, and any parts
			// after the fourth are ignored.
			String[] segments = patternIdBase.Split(new char[] { '.' });
			int service_id = int.Parse(segments[0]);
			int document_id = int.Parse(segments[1]);
			int volume_id = int.Parse(segments[2]);
			int book_id = int.Parse(segments[3]);

			//Copy app info
			for (int i = 0; i < this.GetAppInfoCount(); i++)
			{
				String appInfoName = this.GetAppInfoName(i);
				String appInfoValue = this.GetAppInfo(appInfoName);
				anotoDocCopy.SetAppInfo(appInfoName, appInfoValue);
			}

			//Get the pages of this document and create the same in the copied document
			Page[] srcPages = this.GetPages();

			for (int c = 0; c < numCopies; c++)
			{
				for (int i = 0; i < srcPages.Length; i++)
				{
					// The book number only runs from 0 to 255. Past that it restarts at 0 in the
					// next volume.
					if (book_id > 255)
					{
						volume_id++;
						book_id = 0;
					}
					// Post-increment, so the current book number is used and the next page gets
					// the following one.
					String pageAddress = service_id + "." + document_id + "." + volume_id + "." + book_id++;

					Page p = srcPages[i];
					// The new address also serves as the page name. Source names are not kept, and
					// neither are pidgets' or areas' own app info beyond what is copied below.
					Page pageCopy = anotoDocCopy.CreatePage(pageAddress, pageAddress, p.GetWidth(), p.GetHeight());
					for (int j = 0; j < p.GetAppInfoCount(); j++)
					{
						String appInfoName = p.GetAppInfoName(j);
						pageCopy.SetAppInfo(appInfoName, p.GetAppInfo(appInfoName));
					}

					// pidgets
					Pidget[] pidgets = p.GetPidgets();
					// Pidgets are recreated from their name and position only.
					foreach (Pidget pid in pidgets)
					{
						pageCopy.CreatePidget(pid.GetName(), pid.GetTop(), pid.GetLeft());
					}

					// drawing areas
					DrawingArea[] drawingAreas = p.GetDrawingAreas();
					foreach (DrawingArea drawingArea in drawingAreas)
					{
						// Each drawing area is recreated with the same geometry, then its user
						// areas are copied into it, so the copies must still fit inside it.
						DrawingArea drawingAreaCopy = pageCopy.CreateDrawingArea(drawingArea.GetName(), drawingArea.GetTop(), drawingArea.GetLeft(), drawingArea.GetWidth(), drawingArea.GetHeight());
						UserArea[] userAreas = drawingArea.GetUserAreas();
						foreach (UserArea userArea in userAreas)
						{
							UserArea userAreaCopy = drawingAreaCopy.CreateUserArea(userArea.GetName(), userArea.GetTop(), userArea.GetLeft(), userArea.GetWidth(), userArea.GetHeight());

							for (int j = 0; j < userArea.GetAppInfoCount(); j++)
							{
								String appInfoName = userArea.GetAppInfoName(j);
								userAreaCopy.SetAppInfo(appInfoName, userArea.GetAppInfo(appInfoName));
							}
						}
					}
				}
			}

			//Return the copied document
			return anotoDocCopy;
		}//public AnotoDoc Clone(String patternIdBase, int numCopies,License license)

		
		#endregion

		#region Set Color
		///
		/// <remarks>
		/// Set color
		/// </remarks>
		///
		/// <summary>
		/// Set color to use when printing with laser printer
		/// </summary>
		///
		/// <param name="r">the red color part</param>
		/// <param name="g">the green color part</param>
		/// <param name="b">the blue color part</param>
		public void SetColorRGB(int r, int g, int b)
		{
			/*
			 * C# Code to perform the action
			 */
			int result = AnotoDoc_SetColorRGB(doc, r, g, b);
			// Only -1 is treated as failure. Other return values are ignored.
			if (result == -1)
			{
				throw new PaperGeneratorException("Unknown error setting RGB color [" + r + ", " + g + ", " + b + "]!");
			}
		}//public void SetColorRGB(int r, int g, int b)

		/// <summary>
		/// Sets color to use when printing with pattern in offset printing.
		/// </summary>
		/// <param name="c">The cyan proportion in percentage (0-100).</param>
		/// <param name="m">The magenta proportion in percentage (0-100).</param>
		/// <param name="y">The yellow proportion in percentage (0-100).</param>
		/// <exception cref="PaperGeneratorException">Colors are not within legal range.</exception>
		public void SetColorCMY(float c, float m, float y)
		{
			/*
			 * C# Code to perform the action
			 */
			int result = AnotoDoc_SetColorCMY(doc, c, m, y);
			if (result == -1)
			{
				throw new PaperGeneratorException("Unknown error setting CMY color [" + c + ", " + m + ", " + y + "]!");
			}
		}//public void SetColorCMY(float c, float m, float y)
		#endregion

		#region Generate PAD
		///
		/// <remarks>
		/// Generate PAD
		/// </remarks>
		///
		/// <summary>
		/// create a PAD file
		///   - pad is create as an XML file with page specifications and optional PDF background
		/// </summary>
		///
		/// <param name="fileName">the path of the file output is written to</param>
		/// <param name="dpi">the resolution used for rasterizing PDF or scaled resolution to PAUS</param>
		public void GeneratePADAsFile(String fileName, float dpi)
		{
			/*
			 * C# Code to perform the action
			 */
			int result = AnotoDoc_GeneratePADAsFile(doc, fileName, dpi);
			if (result == -1)
			{
				throw new PaperGeneratorException("Unknown error creating PAD as file [" + fileName + "]!");
			}
		}//public void GeneratePADAsFile(String fileName, float dpi)

		/// <remarks>
		/// create a PAD string
		///   - pad is create as an XML file with page specifications and optional PDF background
		/// </remarks>
		///
		/// <param name="dpi">the resolution used for rasterizing PDF or scaled resolution to PAUS</param>
		public String GeneratePADAsString(float dpi)
		{
			// Get the data size of the PAD
			int size = AnotoDoc_GeneratePADAsString(doc, null, 0, dpi);
			if (size == -1)
			{
				throw new PaperGeneratorException("Unknown error creating PAD as string!");
			}

			// 1. acquire memory
			StringBuilder strBuf = new StringBuilder(size);

			// 2. get xpad-string in buffer
			int result = AnotoDoc_GeneratePADAsString(doc, strBuf, size, dpi);
			if (result == -1)
			{
				throw new PaperGeneratorException("Unknown error creating PAD as string!");
			}

			return (strBuf.ToString());
		}//public String GeneratePADAsString(float dpi)

		/// <remarks>
		/// Create a PAD file that should support repeated continuous service
		///   - PAD is generated and a continuous service is created based on this
		///   - The PAD is assumed to consist of staticPages and repeatedPages
		///   - Neither the pages or service are written to the LaPH
		/// </remarks>
		///
		/// <param name="fileName">The file the PAD should be written to</param>
		/// <param name="dpi">The resolution used for rasterizing PDF or scaled resolution to PAUS</param>
		/// <param name="staticPages">The number of pages not part of repeated page range</param>
		/// <param name="repeatedPages">The number of pages in the repeated range</param>
		/// <param name="wildcards">Wildcard specification (pos,index)</param>
		public void GenerateRepeatedPAD(String fileName, float dpi, int staticPages, int repeatedPages, String wildcards)
		{
			/*
			 * C# Code to perform the action
			 */
			int result = AnotoDoc_GenerateRepeatedPAD(doc, fileName, dpi, staticPages, repeatedPages, wildcards);
			if (result == -1)
			{
				throw new PaperGeneratorException("Unknown error creating repeated PAD as file [" + fileName + "]!");
			}
		}//void GenerateRepeatedPAD(String fileName, float dpi, int staticPages, int repeatedPages, String wildcards)

		/// <remarks>
		/// Create a PAD file that should support repeated continuous service
		///   - PAD is generated and a continuous service is created based on this
		///   - The PAD is assumed to consist of staticPages and repeatedPages
		///   - Neither the pages or service are written to the LaPH
		/// </remarks>
		///
		/// <param name="fileName">The file the PAD should be written to</param>
		/// <param name="dpi">The resolution used for rasterizing PDF or scaled resolution to PAUS</param>
		/// <param name="staticPages">The number of pages not part of repeated page range</param>
		/// <param name="repeatedPages">The number of pages in the repeated range</param>
		/// <param name="wildcards">Wildcard specification (pos,index)</param>
		/// <param name="startPageRepeated">Start service at pages which "start a new book". Specifies how many pages into the file we should start</param>
		public void GenerateRepeatedContinuousPAD(String fileName, float dpi, int staticPages, int repeatedPages, String wildcards, int startPageRepeated)
		{
			/*
			 * C# Code to perform the action
			 */
			int result = AnotoDoc_GenerateRepeatedContinuousPAD(doc, fileName, dpi, staticPages,
																repeatedPages, wildcards, startPageRepeated);
			if (result == -1)
			{
				throw new PaperGeneratorException("Unknown error creating repeated continuous PAD as file [" + fileName + "]!");
			}
		}//public void GenerateRepeatedContinuousPAD(String fileName, float dpi, int staticPages, int repeatedPages, String wildcards, int startPageRepeated)
		#endregion

		#region Generate Laser Pattern
		///
		/// <remarks>
		/// Generate Laser Pattern
		/// </remarks>
		///
		/// <summary>
		/// PAD is saved as a PAU
		/// Convert PAU to PDF for Laser printing
		/// </summary>
		///
		/// <param name="printerId">the printer id</param>
		/// <param name="limitedColors">use limited number of colors?</param>
		/// <param name="useAutoGeneratedPrintSwitches">use auto generated print switches, any switches set in AnotoDoc_AdditionalSwitches will be used to overwrite the GAPAT_PRNT_SWITCHES setting</param>
		public void PrintWithPatternOnLaser(int printerId, bool limitedColors, bool useAutoGeneratedPrintSwitches)
		{
			/*
			 * C# Code to perform the action
			 */
			// generate .pau file
			int result = AnotoDoc_PrintWithPatternOnLaser(doc, printerId, limitedColors, useAutoGeneratedPrintSwitches);
			// Any negative result counts as failure, unlike the -1 checks elsewhere.
			if (result < 0)
			{
				throw new PaperGeneratorException("Unknown error printing on laser with id [" + printerId + "]!");
			}
		}//public void PrintWithPatternOnLaser(int printerId, bool limitedColors, bool useAutoGeneratedPrintSwitches)

		/// <remarks>
		/// Instructs GAPAT to use additional switches when starting
		/// the GAPAT app. This can be used to overwrite existing switch settings.
		/// </remarks>
		///
		/// <summary>
		/// Additional switches
		/// </summary>
		///
		/// <param name="gapatSwitches">additional gapat switches</param>
		public void AdditionalSwitches(String gapatSwitches)
		{
			/*
			 * C# Code to perform the action
			 */
			int result = AnotoDoc_AdditionalSwitches(doc, gapatSwitches);
			// Success here is exactly 1, so 0 also throws.
			if (result != 1)
			{
				throw new PaperGeneratorException("Unknown error setting additional switches [" + gapatSwitches + "]!");
			}
		}//public void AdditionalSwitches(String gapatSwitches)

		/// <remarks>
		/// Generate laser pattern as a pau file
		/// </remarks>
		///
		/// <summary>
		/// Generate pattern for laser
		/// </summary>
		///
		/// <param name="outputFile">the .pau file to be created</param>
		/// <param name="limitedColors">use limited number of colors?</param>
		public void GeneratePatternForLaser(String outputFile, bool limitedColors)
		{
			/*
			 * C# Code to perform the action
			 */
			// generate .pau file
			int result = AnotoDoc_GeneratePatternForLaser(doc, outputFile, limitedColors);
			if (result < 0)
			{
				// Negative codes are mapped to text by GetErrorString, with the raw code kept in
				// brackets.
				throw new PaperGeneratorException(GetErrorString(result) + " [" + result + "]");
			}
		}//public void GeneratePatternForLaser(String outputFile, bool limitedColors)

		/// <remarks>
		/// Generate pattern for offset printing.
		/// </remarks>
		///
		/// <summary>
		/// Generate pattern for offset printing.
		/// </summary>
		///
		/// <param name="outputFile">the PAU file to be created</param>
		public void GeneratePatternForOffset(String outputFile)
		{
			/*
			 * C# Code to perform the action
			 */
			// generate .pau file
			int result = AnotoDoc_GeneratePatternForOffset(doc, outputFile);
			if (result < 0)
			{
				throw new PaperGeneratorException(GetErrorString(result) + " [" + result + "]");
			}
		}//public void GeneratePatternForOffset(String outputFile)
		#endregion

		#region Generate Background Image
		///
		/// <remarks>
		/// Generate Background Image
		/// </remarks>
		///
		/// <summary>
		/// Generate background image
		/// </summary>
		///
		/// <param name="imagePath">the path of the image to be generated</param>
		/// <param name="dpi">the resolution of the image to be generated</param>
		public void GenerateBackgroundImage(String imagePath, float dpi)
		{
			/*
			 * C# Code to perform the action
			 */
			int result = AnotoDoc_GenerateBackgroundImage(doc, imagePath, dpi);
			if (result < 0)
			{
				throw new PaperGeneratorException("Unknown error writing background image to file [" + imagePath + "]!");
			}
		}//public void GenerateBackgroundImage(String imagePath, float dpi)

		/// <remarks>
		/// Generate background images
		/// </remarks>
		///
		/// <summary>
		/// Generate background images
		/// </summary>
		///
		/// <param name="directoryPath">the directory to put the images in</param>
		/// <param name="dpi1">the laser resolution output in dpi</param>
		/// <param name="dpi2">the offset resolution output in dpi</param>
		public void GenerateBackgroundImages(String directoryPath, float dpi1, float dpi2)
		{
			/*
			 * C# Code to perform the action
			 */
			int result = AnotoDoc_GenerateBackgroundImages(doc, directoryPath, dpi1, dpi2);
			if (result < 0)
			{
				throw new PaperGeneratorException("Unknown error writing background images to directory [" + directoryPath + "]!");
			}
		}//public void GenerateBackgroundImages(String directoryPath, float dpi1, float dpi2)
		#endregion

		#region License
		///
		/// <remarks>
		/// License
		/// </remarks>
		///
		/// <summary>
		/// Set license
		/// </summary>
		///
		/// <param name="license">the license to set</param>
		public void SetLicense(License license)
		{
			/*
			 * C# Code to perform the action
			 */
			int result = AnotoDoc_SetLicense(doc, license.HLicense);
			// -1 means the native side rejected the licence for this document.
			if (result == -1)
			{
				throw new PaperGeneratorException("Verification of License failed!");
			}
		}//public void SetLicense(License license)

		/// <summary>
		/// Set pidget license.
		/// </summary>
		/// <param name="license">The license.</param>
		public void SetPidgetLicense(License license)
		{
			/*
			 * C# Code to perform the action
			 */
			int result = AnotoDoc_SetPidgetLicense(doc, license.HLicense);
			if (result == -1)
			{
				throw new PaperGeneratorException("Verification of Pidget License failed!");
			}
		}//public void SetPidgetLicense(License license)

		public License GetLicense()
		{
			// Lazy, cached lookup. A licence set later through SetLicense is not picked up once
			// this field is filled.
			if (lic == null)
			{
				IntPtr cPtr = AnotoDoc_GetLicense(doc);
				lic = new License(cPtr);
			}

			return lic;
		}//public License GetLicense()
		#endregion

		#region Page
		///
		/// <remarks>
		/// Page
		/// </remarks>
		///
		/// <summary>
		/// Create page
		/// </summary>
		///
		/// <param name="pageAddress">the page address den page</param>
		/// <param name="name">the name of the page</param>
		/// <param name="width">the width of the page</param>
		/// <param name="height">the height of the page</param>
		/// <returns>Page created</returns>
		public Page CreatePage(String pageAddress, String name, float width, float height)
		{
			/*
			 * C# Code to perform the action
			 */
			IntPtr cPtr = AnotoDoc_CreatePage(doc, pageAddress, name, width, height);
			// A zero pointer is the only failure signal, covering both a duplicate address and a
			// size outside the licence window.
			if (cPtr == IntPtr.Zero)
			{
				throw new PaperGeneratorException("Pageaddress already exists or width or height is not inside continuous window of license.");
			}
			else
			{
				return new Page(cPtr);
			}
		}//public Page CreatePage(String pageAddress, String name, float width, float height)

		/// <remarks>
		/// Get page
		/// </remarks>
		///
		/// <summary>
		/// Get page
		/// </summary>
		///
		/// <param name="pageAdress">the page address of the page to get</param>
		/// <returns>Page</returns>
		public Page GetPage(String pageAdress)
		{
			/*
			 * C# Code to perform the action
			 */
			IntPtr pagePtr = AnotoDoc_GetPage(doc, pageAdress);
			// The pointer is not checked, so an unknown address yields a Page around a zero
			// pointer rather than an exception.
			return new Page(pagePtr);
		}//public Page GetPage(String pageAdress)

		/// <remarks>
		/// Get all pages
		/// </remarks>
		///
		/// <summary>
		/// Get all pages
		/// </summary>
		public Page[] GetPages()
		{
			/*
			 * C# Code to perform the action
			 */
			// TWO STEPS: do it first with a NULL handle-point which returns the number of pages...
			int noPages = AnotoDoc_GetPages(doc, null, 0);
			if (noPages == -1)
			{
				throw new PaperGeneratorException("Unknown error getting pages!");
			}
			// The first call with a null array returns the page count, which sizes the array for
			// the second call.
			IntPtr[] pagePointers = new IntPtr[noPages];
			// Then we can use that and create an array with the correct numbers of elements
			int result = AnotoDoc_GetPages(doc, pagePointers, noPages);
			// A page added between the two calls would not fit in the array. The count from the
			// first call decides how many pages are wrapped.
			if (result == -1)
			{
				throw new PaperGeneratorException("Unknown error getting pages!");
			}

			Page[] pages = new Page[noPages];

			for (int i = 0; i < noPages; i++)
			{
				pages[i] = new Page(pagePointers[i]);
			}

			return pages;
		}//public Page[] GetPages()
		#endregion

		#region App-Info
		///
		/// <remarks>
		/// App-Info
		/// </remarks>
		///
		/// <summary>
		/// Add a new application info value
		/// </summary>
		///
		/// <param name="name">the name of the attribute</param>
		/// <param name="value">the value of the attribute</param>
		public void SetAppInfo(String name, String value)
		{
			/*
			 * C# Code to perform the action
			 */
			int result = AnotoDoc_SetAppInfo(doc, name, value);
			// -1 is reported as a duplicate name, so an existing entry is not overwritten by this
			// call.
			if (result == -1)
			{
				throw new PaperGeneratorException("Error setting app info, name alredy exists [" + name + ", " + value + "]!");
			}
		}//public void SetAppInfo(String name, String value)

		/// <remarks>
		/// Get app info
		/// </remarks>
		///
		/// <summary>
		/// Get app info
		/// </summary>
		///
		/// <param name="name">the name of the app info value to retrieve</param>
		public String GetAppInfo(String name)
		{
			/*
			 * C# Find the maximum number of characters
			 */
			int result = AnotoDoc_GetAppInfo(doc, name, null, 0);
			// -1 on the size probe is taken as "no such name", and the method returns null instead
			// of throwing.
			if (result == -1)
			{
				return (null);
			}

			// 1. acquire memory
			StringBuilder strBuf = new StringBuilder(result);

			// 2. get app info value in buffer
			result = AnotoDoc_GetAppInfo(doc, name, strBuf, result);
			if (result == -1)
			{
				throw new PaperGeneratorException("Unknown error getting app info for name [" + name + "]!");
			}

			return (strBuf.ToString());
		}//public String GetAppInfo(String name)

		/// <summary>
		/// Returns 0 both when the name is missing and when the text does not parse, so it cannot
		/// be told apart from a stored 0.
		/// </summary>
		public float GetAppInfoAsFloat(String name)
		{
			String appinfo = this.GetAppInfo(name);
			if (appinfo == null)
			{
				return 0.0f;
			}
			float appinfofloat;
			try
			{
				// Only a sign and a decimal point are allowed. Whitespace, thousands separators
				// and exponents fail, and the separator is always '.'. "-1.5" gives -1.5 and
				// "1e3" gives 0.
				appinfofloat = Single.Parse(appinfo, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
			}
			catch (Exception e)
			{
				// The failure is traced rather than rethrown.
				Trace.WriteLine("exception for string: " + appinfo);
				Trace.Write(e.ToString());
				return 0.0f;
			}
			return appinfofloat;
		}//public float GetAppInfoAsFloat(String name)

		/// <summary>
		/// Returns 0 for a missing name or unparseable text, such as "12.5" or an out-of-range
		/// value.
		/// </summary>
		public int GetAppInfoAsInt(String name)
		{
			String appinfo = this.GetAppInfo(name);
			if (appinfo == null)
			{
				return 0;
			}

			int appinfoint;
			try
			{
				appinfoint = int.Parse(appinfo);
			}
			catch (Exception)
			{
				return 0;
			}
			return appinfoint;
		}//public int GetAppInfoAsInt(String name)

		/// <remarks>
		/// Get app info name
		/// </remarks>
		///
		/// <summary>
		/// Get app info name
		/// </summary>
		///
		/// <param name="index">the index of the app info</param>
		public String GetAppInfoName(int index)
		{
			/*
			 * C# Find the maximum number of characters
			 */
			int result = AnotoDoc_GetAppInfoName(doc, index, null, 0);
			// -1 here means the index is outside 0 to GetAppInfoCount()-1.
			if (result == -1)
			{
				throw new PaperGeneratorException("Error getting app info, index not found [" + index + "]!");
			}

			// 1. acquire memory
			StringBuilder strBuf = new StringBuilder(result);

			// 2. get app info name in buffer
			result = AnotoDoc_GetAppInfoName(doc, index, strBuf, result);
			if (result == -1)
			{
				throw new PaperGeneratorException("Unknown error getting app info by index [" + index + "]!");
			}

			return (strBuf.ToString());
		}//public string GetAppInfoName(int index)

		/// <remarks>
		/// Get app info count
		/// </remarks>
		///
		/// <summary>
		/// Get app info count
		/// </summary>
		///
		/// <returns>number of app info values</returns>
		public int GetAppInfoCount()
		{
			return (AnotoDoc_GetAppInfoCount(doc));
		}//public int GetAppInfoCount()
		#endregion

		#region Error handling
		/// <summary>
		/// Return the error description for an error code
		/// </summary>
		/// <param name="errorCode">The returned error code from the C++ GAPAT interface</param>
		/// <returns>String with plain English</returns>
		private String GetErrorString(int errorCode)
		{
			// Maps the native error codes used by the pattern generation calls. Any code not
			// listed falls through to the default text.
			String errorString = "";
			switch (errorCode)
			{
				case -5: errorString = "Failed to open background file, file does not exist, read/write to XML file fails, output background image could not be created or bitmap separation intermediate file could not be opened."; break;
				case -6: errorString = "License file error: Malformed license (XML)."; break;
				case -15: errorString = "GAPAT failed to read the license file. GAPATHOME might be wrong."; break;
				case -16: errorString = "License invalid."; break;
				case -17: errorString = "License expired."; break;
				case -18: errorString = "Tried to generate pattern outside license rectangle."; break;
				case -19: errorString = "IMAGE_CONVERSION_ERROR: GS exists but fails to produce a boundingbox for an included document. Perhaps background is PS instead of EPS?"; break;
				case -22: errorString = "GAPAT failed to find a pidget group or pidget in its template."; break;
				case -23: errorString = "Illegal page address."; break;
				case -28: errorString = "UTF-8 input in text tag does not conform with UTF-8 encoding scheme."; break;
				case -29: errorString = "GAPAT_ERROR_HOME_MISSING: Environment variable $GAPATHOME must point to GAPAT root directory."; break;
				case -30: errorString = "Document does not start with GAPAT or document/pattern."; break;
				case -40: errorString = "Page/pages in page range or eps page select is outside the document range."; break;

				// Covers every unlisted code, including positive ones.
				default: errorString = "Unknown error writing pattern file"; break;
			}
			return errorString;
		}
		#endregion
	}//public class AnotoDoc : IDisposable
}//namespace Lantaria.PapgenApi
