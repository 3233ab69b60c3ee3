/*
 * Wraps the Windows spooler API to send raw bytes to a named printer without driver formatting.
 * Every send follows the same call order: OpenPrinter, StartDocPrinter, StartPagePrinter, one or
 * more WritePrinter calls, then EndPagePrinter, EndDocPrinter and ClosePrinter in reverse.
 * SendFileToPrinter and SendStringToPrinter copy their data into unmanaged memory and hand it to
 * SendBytesToPrinter as a single write. SendChunkedFileToPrinter runs the sequence itself to
 * stream a large file in fixed-size pieces.
 */
using System;
using System.Runtime.InteropServices;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Sends raw data to a Windows printer through the spooler.
	/// </summary>
	public class RawPrinterHelper
	{
		// Structure and API declarions:
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
		public class DOCINFOA
		{
			/// <summary>
			/// Field order must match the Win32 DOC_INFO_1 structure, which StartDocPrinter
			/// receives at level 1. pOutputFile is never set, so it is passed as null and the job
			/// goes to the printer rather than to a file.
			/// </summary>
			[MarshalAs(UnmanagedType.LPStr)] public string pDocName;
			[MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
			[MarshalAs(UnmanagedType.LPStr)] public string pDataType;
		}

		/// <summary>
		/// The A entry points take ANSI strings, matching the Ansi charset declared on DOCINFOA.
		/// </summary>
		[DllImport("winspool.Drv", EntryPoint="OpenPrinterA", SetLastError=true, CharSet=CharSet.Ansi, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

		[DllImport("winspool.Drv", EntryPoint="ClosePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool ClosePrinter(IntPtr hPrinter);

		[DllImport("winspool.Drv", EntryPoint="StartDocPrinterA", SetLastError=true, CharSet=CharSet.Ansi, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

		[DllImport("winspool.Drv", EntryPoint="EndDocPrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool EndDocPrinter(IntPtr hPrinter);

		[DllImport("winspool.Drv", EntryPoint="StartPagePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool StartPagePrinter(IntPtr hPrinter);

		[DllImport("winspool.Drv", EntryPoint="EndPagePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool EndPagePrinter(IntPtr hPrinter);

		/// <summary>
		/// pBytes must point to unmanaged memory holding at least dwCount bytes; dwWritten reports
		/// how many were accepted.
		/// </summary>
		[DllImport("winspool.Drv", EntryPoint="WritePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        /// <summary>
        /// sends file to printer with document name "Form"
        /// </summary>
        /// <param name="szPrinterName"></param>
        /// <param name="pBytes"></param>
        /// <param name="dwCount"></param>
        /// <returns></returns>
        public static bool SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount)
        {
            return SendBytesToPrinter(szPrinterName, pBytes, dwCount, "Form");
        }
		/// <summary>
		/// Each End or Close call runs only if its matching start succeeded. The result is
		/// WritePrinter's return value alone, so failing to open the printer or start the document
		/// or page gives false.
		/// </summary>
		public static bool SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount, string documentName)
		{
			Int32    dwError = 0, dwWritten = 0;
			IntPtr    hPrinter = new IntPtr(0);
			DOCINFOA    di = new DOCINFOA();
			bool    bSuccess = false;

			// Your own Document Name
            di.pDocName = documentName;
			// RAW tells the spooler to pass the bytes to the printer unchanged.
			di.pDataType = "RAW";
			
			// Open the printer.
			if( OpenPrinter(szPrinterName.Normalize(), out hPrinter, IntPtr.Zero) )
			{
				// Start a document.
				if( StartDocPrinter(hPrinter, 1, di) )
				{
					// Start a page.
					if( StartPagePrinter(hPrinter) )
					{
						// Write your bytes.
                        bSuccess = WritePrinter(hPrinter, pBytes, dwCount, out dwWritten);
						EndPagePrinter(hPrinter);
					}
					EndDocPrinter(hPrinter);
				}
				ClosePrinter(hPrinter);
			}
			// If you did not succeed, GetLastError may give more information.
			if( bSuccess == false ) 
			{
				dwError = Marshal.GetLastWin32Error();
			}
			return bSuccess;
			
		}

		/// <summary>
		/// Reads the whole file into one managed array, copies it into a CoTaskMem block and sends
		/// it in a single write. Convert.ToInt32 throws OverflowException for files of 2 GB or
		/// more, so larger files need SendChunkedFileToPrinter.
		/// </summary>
		public static bool SendFileToPrinter( string szPrinterName, string szFileName, string documentName )
		{
			// Open the file.
			System.IO.FileStream fs = new System.IO.FileStream(szFileName, System.IO.FileMode.Open);
			
			// Create a BinaryReader on the file.
			System.IO.BinaryReader br = new System.IO.BinaryReader(fs);
			try
			{
				byte[] bytes = new byte[fs.Length];

				bool success = false;

				// Unmanaged pointer.
				IntPtr ptrUnmanagedBytes = new IntPtr(0);
				int nLength = Convert.ToInt32(fs.Length);
			
				// Read binary data from file
				bytes = br.ReadBytes( nLength );
				br.Close();

			
				// Allocate some unmanaged memory for those bytes.
				ptrUnmanagedBytes =  Marshal.AllocCoTaskMem( nLength );
			
				// Copy the managed byte arry into the unmanaged array.
				Marshal.Copy(bytes, 0, ptrUnmanagedBytes, nLength);
			
				// Send the unmanaged bytes to the printer.
				success = SendBytesToPrinter( szPrinterName, ptrUnmanagedBytes, nLength, documentName );

				// Free the unmanaged memory that you allocated earlier.
				Marshal.FreeCoTaskMem( ptrUnmanagedBytes );
				// The unmanaged block has been freed by this point, so only the result is
				// returned.
				return success;
			}
			finally
			{
				br.Close();
			}
		}

		/// <summary>
		/// Sends under the document name "Form" through the three-argument overload.
		/// </summary>
		public static bool SendStringToPrinter( string szPrinterName, string szString )
		{
			IntPtr pBytes;
			Int32 dwCount; 
		
			// Assume that the printer expects ANSI text, and then convert
			// the string to ANSI text. 
			pBytes = Marshal.StringToCoTaskMemAnsi(szString);

			// How many bytes did the conversion give, up to its terminating zero?
			dwCount = 0;
			// Counts bytes up to the terminating zero that StringToCoTaskMemAnsi appends, so "AB"
			// gives 2. A string with an embedded zero character is sent only up to that point.
			while (Marshal.ReadByte(pBytes, dwCount) != 0)
				dwCount++;

			// Send the converted ANSI string to the printer. 
 			bool success = SendBytesToPrinter(szPrinterName, pBytes, dwCount);
			
				Marshal.FreeCoTaskMem(pBytes);
			return success;
		}

		/// <summary>
		/// Streams the file through one reusable 8 MB unmanaged buffer, so memory use stays fixed
		/// whatever the file size. Nested finally blocks undo each successful step in reverse order
		/// even when a write throws.
		/// </summary>
		public static bool SendChunkedFileToPrinter( string szPrinterName, string szFileName, string documentName )
		{
			// Open the file.
			System.IO.FileStream fs = new System.IO.FileStream(szFileName, System.IO.FileMode.Open);
			
			// Create a BinaryReader on the file.
			System.IO.BinaryReader br = new System.IO.BinaryReader(fs);
		
			bool success = false;

			// Unmanaged pointer.
			IntPtr ptrUnmanagedBytes = new IntPtr(0);
			const int chunkSize = 1024 * 1024 * 8;  // 8MB chunk size
			byte[] bytes;			
			int dwError = 0, dwWritten = 0;
			IntPtr hPrinter = new IntPtr(0);
			DOCINFOA di = new DOCINFOA();			

			// Your own Document Name
			di.pDocName = documentName;
			di.pDataType = "RAW";
			
			try
			{
				// Open the printer.
				if( OpenPrinter(szPrinterName.Normalize(), out hPrinter, IntPtr.Zero) )
				{
					try
					{
						// Start a document.
						if( StartDocPrinter(hPrinter, 1, di) )
						{
							try
							{
								// Start a page.
								if( StartPagePrinter(hPrinter) )
								{
									// Allocate some unmanaged memory for those bytes.
									ptrUnmanagedBytes = Marshal.AllocCoTaskMem(chunkSize);

									try
									{
										// An empty file has nothing to write, and is sent all the same.
										success = true;

										// ReadBytes returns up to chunkSize bytes and an empty
										// array at end of file, so a 20 MB file is written as 8, 8
										// and 4 MB.
										while ( (bytes = br.ReadBytes(chunkSize)).Length > 0)
										{
											int bytesRead = bytes.Length;
											System.Diagnostics.Trace.WriteLine("Read " + bytes.Length + " bytes");

											// Copy the managed byte arry into the unmanaged array.
											Marshal.Copy(bytes, 0, ptrUnmanagedBytes, bytesRead);

											// Send the unmanaged bytes to the printer.
											success = WritePrinter (hPrinter, ptrUnmanagedBytes, bytesRead, out dwWritten);

											if (!success)
											{
												dwError = Marshal.GetLastWin32Error();
												// A failed write throws with the Win32 error code.
												// The finally blocks still end the page and document
												// and close the printer before the exception leaves
												// the method.
												throw new Exception("Could not WritePrinter(): " + dwError); 
											}
											
										}		
									}
									finally
									{
										// Free the unmanaged memory that you allocated earlier.
										Marshal.FreeCoTaskMem(ptrUnmanagedBytes);
										EndPagePrinter(hPrinter);
									}
								}
							}
							finally
							{
								EndDocPrinter(hPrinter);
							}
						}
					}
					finally
					{
						ClosePrinter(hPrinter);
					}
				} 
			}
			finally
			{
				br.Close();
			}
			
			
			// False means the printer, document or page could not be started; write failures come
			// out as exceptions instead.
			return success;
		}
	
	}
}
