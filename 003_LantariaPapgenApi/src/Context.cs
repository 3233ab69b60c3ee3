/*
 * Holds the library-wide drawing scale and origin: each setter passes the enum's integer value to
 * the native papgen library, then caches it in a static field that the getter returns without
 * asking the native side.
 */
using System.Runtime.InteropServices;

namespace Lantaria.PapgenApi 
{
	public class Context 
	{
		public enum Scale 
		{
			AD = 1,
			MM,
			INCH,
			PT
		}

		public enum Origo 
		{
			BOTTOM_LEFT = 1,
			TOP_LEFT
		}
		
		public enum Size 
		{
			SMALL = 0,
			MEDIUM,
			LARGE
		}

		private static Origo currentOrigo = Origo.BOTTOM_LEFT;
		private static Scale currentScale = Scale.AD;
		private static Context.Size currentSize = Context.Size.MEDIUM;

		[DllImport("papgen", EntryPoint = "SetScale")]
		private static extern  void Context_SetScale(int scale);

		[DllImport("papgen", EntryPoint = "SetOrigo")]
		private static extern void Context_SetOrigo(int origo);

		public static Scale CurrentScale 
		{
			get { return currentScale; }
			set 
			{
				// The native call comes first, so if it throws, the cached value stays as it was.
				Context_SetScale((int) value);
				currentScale = value;
			}
		}

		public static Origo CurrentOrigo 
		{
			get { return currentOrigo; }
			set 
			{
				Context_SetOrigo((int) value);
				currentOrigo = value;
			}
		}
	}
}
