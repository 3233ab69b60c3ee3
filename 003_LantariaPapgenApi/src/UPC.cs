/*
 * Wraps a native papgen Upc object that hands out unique page identifiers and addresses under a
 * license, and reports how many pages, books, shelves and segments remain. The constructor enables
 * it for a path and template id. The page and address getters read strings through a
 * size-then-fill pair of native calls. Running out is signalled by exceptions that point the
 * caller to SwitchLicense, and Dispose releases the native object once.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;


namespace Lantaria.PapgenApi
{
	public class Upc : IDisposable
	{
		private HandleRef upc;
		
		public Upc(string path, int templateId)
		{
			// A zero pointer from Upc_Enable is reported as a template id that conflicts with the
			// one in control.xml under path.
			IntPtr ptr = Upc_Enable(path, templateId);
			if (ptr == IntPtr.Zero) {
				throw new PaperGeneratorException("TemplateId [" + templateId + "] does not match id already in control.xml in [" + path + "]");
			}
			upc = new HandleRef(this, ptr);
		}

		public void Dispose()
		{
      // A handle that was already released returns early, so repeated Dispose calls do not reach
      // Upc_Delete twice.
      if (upc.Handle == IntPtr.Zero)
      {
        return;
      }
      int rc = Upc_Delete(upc);
      // The handle is cleared before the error check, so even after Upc_Delete returns -1 and an
      // exception is thrown, a later Dispose returns early.
      upc = new HandleRef(this, IntPtr.Zero);
      if (rc == -1)
      {
        throw new PaperGeneratorException("Unable to do Upc_Delete()!");
      }
    }
		
		public string GetUniquePage()
		{
			int len = Upc_GetUniquePage(upc, null, 0);
			// A length of -1 means the license has no pages left; the caller is expected to catch
			// NoMorePagesException, call SwitchLicense and retry.
			if (len == -1) {
				throw new NoMorePagesException("No more pages in this License, need to call switchLicense()!");
			}
			StringBuilder sb = new StringBuilder(len);
			Upc_GetUniquePage(upc, sb, len);
			return sb.ToString();
		}
		
		public string GetNextAddress()
		{
			int len = Upc_GetNextAddress(upc, null, 0);
			if (len == -1) {
				throw new NoMorePagesException("No more pages in this License, need to call switchLicense()!");
			}
			StringBuilder sb = new StringBuilder(len);
			Upc_GetNextAddress(upc, sb, len);
			return sb.ToString();
		}
	
		public License GetLicense()
		{
			// The returned pointer is wrapped as is, with no zero check here.
			License l = new License(Upc_GetLicense(upc));
			return l;
		}
		
		public License SwitchLicense()
		{
			IntPtr ptr = Upc_SwitchLicense(upc);
			// A zero pointer means no further license is available.
			if (ptr == IntPtr.Zero) {
				throw new NoMoreLicensesException("Need to obtain a new License!");
			}
			return new License(ptr);
		}
		
		public Boolean SwitchBook()
		{
			return Upc_SwitchBook(upc);
		}

		public Boolean Commit()
		{
			return Upc_Commit(upc);
		}
		
		public int GetRemaingPages()
		{
			return Upc_GetRemainingPages(upc);
		}
		
		public int GetRemainingPagesInBook()
		{
			return Upc_GetRemainingPagesInBook(upc);
		}
		
		public int GetRemainingBooksInShelf()
		{
			return Upc_GetRemainingBooksInShelf(upc);
		}
		
		public int GetRemainingShelvesInSegment()
		{
			return Upc_GetRemainingShelvesInSegment(upc);
		}
		
		public void ResetAll()
		{
			int rc = Upc_ResetAll(upc);
			if (rc == -1) {
				throw new PaperGeneratorException("Unknown error in Upc::ResetAll()!");
			}
		}
		
		[DllImport("papgen")]
		private static extern IntPtr Upc_Enable(string path, int templateId);
		
		[DllImport("papgen")]
		private static extern int Upc_GetUniquePage(HandleRef hUpc, StringBuilder charBuf, int size);
		
		[DllImport("papgen")]
		private static extern int Upc_GetNextAddress(HandleRef hUpc, StringBuilder charBuf, int size);
		
		[DllImport("papgen")]
		private static extern IntPtr Upc_GetLicense(HandleRef jarg1);

		[DllImport("papgen")]
		private static extern IntPtr Upc_SwitchLicense(HandleRef jarg1);

		[DllImport("papgen")]
		private static extern bool Upc_SwitchBook(HandleRef hUpc);

		[DllImport("papgen")]
		private static extern bool Upc_Commit(HandleRef hUpc);

		[DllImport("papgen")]
		private static extern int Upc_GetRemainingPages(HandleRef hUpc);

		[DllImport("papgen")]
		private static extern int Upc_GetRemainingPagesInBook(HandleRef hUpc);

		[DllImport("papgen")]
		private static extern int Upc_GetRemainingBooksInShelf(HandleRef hUpc);

		[DllImport("papgen")]
		private static extern int Upc_GetRemainingShelvesInSegment(HandleRef hUpc);

		[DllImport("papgen")]
		private static extern int Upc_ResetAll(HandleRef hUpc);

		[DllImport("papgen")]
		private static extern int Upc_Delete(HandleRef hUpc);

  }
}
