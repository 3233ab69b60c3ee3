/*
 * Wraps a native license handle from the papgen library and exposes its limits for pages, books
 * and shelves, its template data, its page address and its pidgets. A license either wraps an
 * existing handle or is loaded from a file. When loaded from a file it is checked twice: a zero
 * handle and then the sentinel name "---No license loaded---" both raise PaperGeneratorException.
 * The string getters call the native function once with a null buffer to get a length, then call
 * it again to fill a StringBuilder of that capacity. Page addresses have four dot-separated parts,
 * and ContainsPageAddress and AddressPlusOffset use them to test and step addresses within the
 * license's range.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Lantaria.PapgenApi {

  public class License : IDisposable {
    /// <summary>
    /// HandleRef ties the handle to this wrapper, so the wrapper stays reachable until each native
    /// call returns and the finalizer cannot delete the handle in the middle of a call.
    /// </summary>
    private HandleRef lic;
    /// <summary>
    /// Set only by the file constructor; it stays null for licenses wrapped from a handle.
    /// </summary>
    private string licensePath;

    /// <summary>
    /// Takes ownership of the given handle: disposing or finalizing this object deletes it
    /// natively.
    /// </summary>
    public License(HandleRef hlicense) {
      lic = hlicense;
    }

    /// <summary>
    /// Takes ownership of the raw pointer the same way, wrapping it in a HandleRef bound to this
    /// object.
    /// </summary>
    public License(IntPtr hlicensePtr) {
      lic = new HandleRef(this, hlicensePtr);
    }

    public License(string licenseFile) {
      // A zero pointer means loading failed outright; a non-zero pointer can still be an empty
      // license, which the name check below catches.
      IntPtr ptr = License_LoadFromFile(licenseFile);
      if (ptr == System.IntPtr.Zero) {
        throw new PaperGeneratorException("Unknown error loading license from file " + licenseFile);
      }
      lic = new HandleRef(this, ptr);
      licensePath = licenseFile;

      // A handle without a real license reports this sentinel as its name, so the file is treated
      // as corrupt.
      if(GetName().Equals("---No license loaded---")) {
        throw new PaperGeneratorException("Error loading license from file " + licenseFile + ", license name was: '"+GetName()+"', which is an indication that the file is corrupt.");
      }
    }

    /// <summary>
    /// Dispose can run twice, once explicitly and once from the finalizer if SuppressFinalize was
    /// not reached; only the first run deletes the native handle.
    /// </summary>
    public void Dispose() {
      if (lic.Handle != IntPtr.Zero) {
        License_Delete(lic);
        lic = new HandleRef(this, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs only if Dispose was never called, because Dispose suppresses finalization.
    /// </summary>
    ~License() {
      Dispose();
    }

    [DllImport("papgen", EntryPoint="License_LoadFromFile")]
    private static extern IntPtr License_LoadFromFile(string jarg1);
    [DllImport("papgen", EntryPoint="License_Delete")]
    private static extern void License_Delete(HandleRef jarg1);
    [DllImport("papgen", EntryPoint="License_GetMaxPages")]
    private static extern int License_GetMaxPages(HandleRef jarg1);
    [DllImport("papgen", EntryPoint="License_GetMaxBooks")]
    private static extern int License_GetMaxBooks(HandleRef jarg1);
    [DllImport("papgen", EntryPoint="License_GetMaxShelves")]
    private static extern int License_GetMaxShelves(HandleRef jarg1);
    [DllImport("papgen", EntryPoint="License_GetTemplateId")]
    private static extern int License_GetTemplateId(HandleRef jarg1);
    [DllImport("papgen", EntryPoint="License_GetTemplateName")]
    private static extern int License_GetTemplateName(HandleRef jarg1, System.Text.StringBuilder jarg2, int jarg3);
    [DllImport("papgen", EntryPoint="License_GetName")]
    private static extern int License_GetName(HandleRef jarg1, System.Text.StringBuilder jarg2, int jarg3);
    [DllImport("papgen", EntryPoint="License_GetPageAddress")]
    private static extern int License_GetPageAddress(HandleRef jarg1, System.Text.StringBuilder jarg2, int jarg3);
    [DllImport("papgen", EntryPoint="License_GetTemplateWidth")]
    private static extern int License_GetTemplateWidth(HandleRef jarg1);
    [DllImport("papgen", EntryPoint="License_GetTemplateHeight")]
    private static extern int License_GetTemplateHeight(HandleRef jarg1);
    [DllImport("papgen", EntryPoint="License_FitsTemplate")]
    private static extern bool License_FitsTemplate(HandleRef jarg1, float jarg2, float jarg3, float jarg4, float jarg5);
    [DllImport("papgen", EntryPoint="License_GetPidgets")]
    private static extern int License_GetPidgets(HandleRef jarg1, IntPtr[] jarg2, int jarg3);

    public HandleRef HLicense {
      get { return lic; }
    }

    public string LicenseFile {
      get { return licensePath; }
    }

    /// <summary>
    /// Checks against this license's own page address, which is fetched from native code on each
    /// call.
    /// </summary>
    public bool ContainsPageAddress(string pageAddress) {
      return ContainsPageAddress(pageAddress, GetPageAddress());
    }

    public static bool ContainsPageAddress(string pageAddress, string licenseAddress) {
      string[] temp = pageAddress.Split('.');
      if(temp.Length != 4) {
        return false;
      }
      string[] licAddress = licenseAddress.Split('.');
      for (int i=0; i<4; i++) {
        if (licAddress[i] == "*") {
          return true;
        }
        if (licAddress[i] != temp[i]) {
          return false;
        }
      }
      return true;
    }

    public bool IsEncrypted() {
      return IsEncrypted(GetTemplateName());
    }

    static private string ENCRYPTED_TEMPLATE_NAME_A4 = "Encrypted Data Push and Copy A4";
    static private string ENCRYPTED_TEMPLATE_NAME_A2 = "Encrypted Data Push and Copy A2";
    static private string ENCRYPTED_TEMPLATE_NAME_A0 = "Encrypted Data Push and Copy A0";
    /// <summary>
    /// Exact, case-sensitive match against the three encrypted template names; null or any other
    /// name gives false.
    /// </summary>
    public static bool IsEncrypted(string templateName) {
      if(ENCRYPTED_TEMPLATE_NAME_A4.Equals(templateName)) {
        return true;
      } else
      if(ENCRYPTED_TEMPLATE_NAME_A2.Equals(templateName)) {
        return true;
      } else
      if(ENCRYPTED_TEMPLATE_NAME_A0.Equals(templateName)) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// These count getters, like the template size getters below, pass the handle straight through
    /// and return whatever the native side reports, with no error check.
    /// </summary>
    public int GetMaxPages() {
      return License_GetMaxPages(lic);
    }

    public int GetMaxBooks() {
      return License_GetMaxBooks(lic);
    }

    public int GetMaxShelves() {
      return License_GetMaxShelves(lic);
    }

    public int GetTemplateId() {
      return License_GetTemplateId(lic);
    }

    /// <summary>
    /// Makes two native calls: the first, with a null buffer and size 0, returns the length used as
    /// the StringBuilder capacity, and the second fills the buffer. GetName and GetPageAddress
    /// follow the same pattern, also without checking for -1.
    /// </summary>
    public string GetTemplateName() {
      int len = License_GetTemplateName(lic, null, 0);
      StringBuilder sb = new StringBuilder(len);
      License_GetTemplateName(lic, sb, len);
      return sb.ToString();
    }

    public string GetName() {
      int len = License_GetName(lic, null, 0);
      StringBuilder sb = new StringBuilder(len);
      License_GetName(lic, sb, len);
      return sb.ToString();
    }

    public string GetPageAddress() {
      int len = License_GetPageAddress(lic, null, 0);
      StringBuilder sb = new StringBuilder(len);
      License_GetPageAddress(lic, sb, len);
      return sb.ToString();
    }

    public int GetTemplateWidth() {
      return License_GetTemplateWidth(lic);
    }

    public int GetTemplateHeight() {
      return License_GetTemplateHeight(lic);
    }

    /// <summary>
    /// Whether the rectangle fits is decided natively; this method only forwards the four values.
    /// </summary>
    public bool FitsTemplate(float top, float left, float width, float height) {
      return License_FitsTemplate(lic, top, left, width, height);
    }

    /// <summary>
    /// Uses the same count-then-fill pattern as the string getters, but with an IntPtr array. Each
    /// handle is wrapped in a Pidget, and a count of 0 gives an empty array.
    /// </summary>
    public Pidget[] GetPidgets() {
      int len = License_GetPidgets(lic, null, 0);
      IntPtr[] arr = new IntPtr[len];
      License_GetPidgets(lic, arr, len);
      Pidget[] pidgets = new Pidget[len];
      for(int i=0; i<len; i++) {
        pidgets[i] = new Pidget(arr[i]);
      }
      return pidgets;
    }

    public string AddressPlusOffset(string patternIdBase, int toAdd) {
      if (!ContainsPageAddress(patternIdBase)) {
        throw new IndexOutOfRangeException("License " + GetPageAddress() + " does not contain " + patternIdBase);
      }

      string[] sections = patternIdBase.Split('.');
      int one = Int32.Parse(sections[0]);
      int two = Int32.Parse(sections[1]);
      int three = Int32.Parse(sections[2]);
      int four = Int32.Parse(sections[3]);

      if ((four + toAdd) >= GetMaxPages()) {
        throw new IndexOutOfRangeException(patternIdBase + " cannot add " + toAdd + " pages inside this book");
      }
      four += toAdd;
      return one + "." + two + "." + three + "." + four;
    }
  }
}
