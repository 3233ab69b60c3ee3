/*
 * Wraps a native papgen pidget handle and reads its name, position, size and built-in graphics
 * setting through P/Invoke calls. The string constants name some built-in pidgets. Every method
 * forwards the stored handle, and no method here frees it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;


namespace Lantaria.PapgenApi
{
	public class Pidget
	{
		// Builtin pidgets (just some examples follows here)
		public const string SendBook10x10  = "Send PGC book to phone - d (10x10 mm)";
		public const string SendPage10x10  = "Send PGC page to phone - d (10x10 mm)";
		public const string SendEncrypted10x10  = "Send All Encrypted Forms to phone - d (10x10mm)";
		
		public const string StartPage4x4 = "New logical page (4x4 mm)";
		public const string StartBook4x4 = "New logical book (4x4 mm)";
		public const string StartPage = "New logical page";
		public const string StartBook = "New logical book";

		public const string Barcode4x4 = "Barcode next stroke (4x4 mm)";
		public const string Barcode8x8 = "Barcode next stroke (8x8 mm)";
	
		private HandleRef _handle;

		public Pidget(IntPtr hpidPtr)
		{
			// HandleRef ties the raw pointer to this wrapper, so the object stays reachable for
			// the duration of each native call.
			_handle = new HandleRef(this, hpidPtr);
		}
		
		public Pidget(HandleRef hpid)
		{
			_handle = hpid;
		}	

		public string GetName()
		{
			// This is a two-call pattern: a null buffer of size 0 returns the length needed, then
			// a StringBuilder of that capacity is filled by the second call.
			int len = Pidget_GetName(_handle, null, 0);
			StringBuilder sb = new StringBuilder(len);
			Pidget_GetName(_handle, sb, len);
			return sb.ToString();
		}

		public float GetTop()
		{
			return Pidget_GetTop(_handle);
		}

		public float GetLeft()
		{
			return Pidget_GetLeft(_handle);
		}

		public float GetWidth()
		{
			return Pidget_GetWidth(_handle);
		}

		public float GetHeight()
		{
			return Pidget_GetHeight(_handle);
		}

		public void UseBuiltInGraphics(bool generateGraphics)
		{
			int rc = Pidget_UseBuiltInGraphics(_handle, generateGraphics);
			// The native side reports failure with -1, and any other return counts as success.
			if (rc == -1) {
				throw new PaperGeneratorException("Error calling dll function Pidget_UseBuiltInGraphics(" + generateGraphics + ")");
			}
		}
		
		[DllImport("papgen")]
		private static extern int Pidget_GetName(HandleRef hPidget, StringBuilder charBuf, int size);
		
		[DllImport("papgen")]
		private static extern float Pidget_GetTop(HandleRef hPidget);
		
		[DllImport("papgen")]
		private static extern float Pidget_GetLeft(HandleRef hPidget);
		
		[DllImport("papgen")]
		private static extern float Pidget_GetWidth(HandleRef hPidget);
		
		[DllImport("papgen")]
		private static extern float Pidget_GetHeight(HandleRef hPidget);
		
		[DllImport("papgen")]
		private static extern int Pidget_UseBuiltInGraphics(HandleRef hPidget, bool fGenerateGraphics);
		
	}
}
