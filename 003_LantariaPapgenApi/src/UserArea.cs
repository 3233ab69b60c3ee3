/*
 * Wraps a native papgen user area handle. It exposes the area's name and bounds, plus named
 * application info strings that can be added, read, listed by index and removed. Every string read
 * uses a size query with an empty buffer, followed by a call that fills the buffer. Float values
 * are written and parsed with en-US formatting, so they round-trip whatever the current culture
 * is.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Globalization;


namespace Lantaria.PapgenApi
{
	public class UserArea
	{
		private HandleRef userArea;
		
		public UserArea(IntPtr userAreaPtr)
		{
			userArea = new HandleRef(this, userAreaPtr);
		}

		public string GetName()
		{
			int len = UserArea_GetName(userArea, null, 0);
			StringBuilder sb = new StringBuilder(len);
			UserArea_GetName(userArea, sb, len);
			return sb.ToString();
		}
		
		public float GetTop()
		{
			return UserArea_GetTop(userArea);
		}

		public float GetLeft()
		{
			return UserArea_GetLeft(userArea);
		}

		public float GetWidth()
		{
			return UserArea_GetWidth(userArea);
		}

		public float GetHeight()
		{
			return UserArea_GetHeight(userArea);
		}
		
		public void SetAppInfo(string name, float value)
		{
			// en-US formatting fixes the decimal separator as '.', so 1.5f is stored as "1.5" even
			// under a culture that writes "1,5". This matches the parse in GetAppInfoAsFloat.
			SetAppInfo(name, value.ToString(new CultureInfo("en-us", false)));
		}

		public void SetAppInfo(string name, string value)
		{
			int rc = UserArea_SetAppInfo(userArea, name, value);
			// A native return of -1 is reported as a duplicate name.
			if (rc == -1) {
				throw new PaperGeneratorException("Appinfo named " + name + " already exists");
			}
		}

		public string GetAppInfo(string name)
		{
			int len = UserArea_GetAppInfo(userArea, name, null, 0);
			if (len == -1) {
				// user asked for non-existing Appinfo by name
				return null;
			}
			StringBuilder sb = new StringBuilder(len);
			UserArea_GetAppInfo(userArea, name, sb, len);
			return sb.ToString();
		}
		
		public float GetAppInfoAsFloat(string name)
		{
			string str = GetAppInfo(name);
			// A missing name and unparseable text both yield 0, so callers cannot tell them apart
			// from a stored zero.
			if (str == null) {
				return 0;
			}
			float f;
			try {
				f = Single.Parse(str, new CultureInfo("en-us", false));
			}
			catch (Exception) {
				return 0;
			}
			return f;
		}
		
		public int GetAppInfoAsInt(string name)
		{
			string str = GetAppInfo(name);
			if (str == null) {
				return 0;
			}
			int i;
			try {
				// Unlike the float variant, this parse uses the current culture.
				i = Int32.Parse(str);
			}
			catch (Exception) {
				return 0;
			}
			return i;
		}

		public string GetAppInfoName(int index)
		{
			// Valid indexes run from 0 to GetAppInfoCount() - 1. A -1 from the size query is
			// reported as an out-of-range index.
			int len = UserArea_GetAppInfoName(userArea, index, null, 0);
			if (len == -1) {
				throw new PaperGeneratorException("Array index out of bounds");
			}
			StringBuilder sb = new StringBuilder(len);
			UserArea_GetAppInfoName(userArea, index, sb, len);
			return sb.ToString();
		}

		public int GetAppInfoCount()
		{
			return UserArea_GetAppInfoCount(userArea);
		}

		public void RemoveAppInfo(string name)
		{
			int rc = UserArea_RemoveAppInfo(userArea, name);
			if (rc == -1) {
				throw new PaperGeneratorException("AppInfo " + name + " not found");
			}
		}

		[DllImport("papgen")]
		private static extern int UserArea_GetName(HandleRef hUserArea, StringBuilder charBuf, int size);

		[DllImport("papgen")]
		private static extern int UserArea_GetNameW(HandleRef hUserArea, HandleRef charBuf, int size);

		[DllImport("papgen")]
		private static extern float UserArea_GetTop(HandleRef hUserArea);

		[DllImport("papgen")]
		private static extern float UserArea_GetLeft(HandleRef hUserArea);

		[DllImport("papgen")]
		private static extern float UserArea_GetWidth(HandleRef hUserArea);

		[DllImport("papgen")]
		private static extern float UserArea_GetHeight(HandleRef hUserArea);

		/// <summary>
		/// The value is marshalled as UTF-16 (LPWStr), while name uses the default string
		/// marshalling. UserArea_GetAppInfo reads values back the same way.
		/// </summary>
		[DllImport("papgen")]
		private static extern int UserArea_SetAppInfo(
		          HandleRef hUserArea,
		          string name,
		          [MarshalAs(UnmanagedType.LPWStr)] string value);

		[DllImport("papgen")]
		private static extern int UserArea_GetAppInfo(
		          HandleRef hUserArea,
		          string name,
		          [MarshalAs(UnmanagedType.LPWStr)] StringBuilder charBuf,
		          int size);

		[DllImport("papgen")]
		private static extern int UserArea_GetAppInfoName(
		          HandleRef hUserArea,
		          int index,
		          StringBuilder charBuf,
		          int size);

		[DllImport("papgen")]
		private static extern int UserArea_GetAppInfoCount(HandleRef hUserArea);
		
		[DllImport("papgen")]
		private static extern int UserArea_RemoveAppInfo(HandleRef hUserArea, string name);
	}
}
