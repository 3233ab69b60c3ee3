using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Lantaria.PapgenApi
{
	///
	/// <summary>
	/// Drawing Area
	/// </summary>
	///
	public class DrawingArea
	{
		#region Wrapper methods
		///
		/// <remarks>
		/// declaration of C interface methods of shared object library
		/// </remarks>
		///
		/// <summary>
		/// declare functions for the dynamic library functions used
		/// </summary>
		[DllImport("papgen", EntryPoint = "DrawingArea_CreateUserArea")]
		private static extern IntPtr DrawingArea_CreateUserArea(HandleRef hDrawingArea, String name, float top, float left, float width, float height);
		/// <summary>
		/// A second entry point that takes the name as wide characters.
		/// </summary>
		[DllImport("papgen", EntryPoint = "DrawingArea_CreateUserAreaW", CharSet = CharSet.Unicode)]
		private static extern IntPtr DrawingArea_CreateUserAreaW(HandleRef hDrawingArea, String name, float top, float left, float width, float height);
		[DllImport("papgen", EntryPoint = "DrawingArea_GetUserAreas")]
		private static extern int DrawingArea_GetUserAreas(HandleRef hDrawingArea, IntPtr[] userAreaHandles, int noAreas);
		[DllImport("papgen", EntryPoint = "DrawingArea_GetName")]
		private static extern int DrawingArea_GetName(HandleRef hDrawingArea, StringBuilder charBuf, int size);
		[DllImport("papgen", EntryPoint = "DrawingArea_GetNameW", CharSet = CharSet.Unicode)]
		private static extern int DrawingArea_GetNameW(HandleRef hDrawingArea, StringBuilder charBuf, int size);
		[DllImport("papgen", EntryPoint = "DrawingArea_GetTop")]
		private static extern float DrawingArea_GetTop(HandleRef hDrawingArea);
		[DllImport("papgen", EntryPoint = "DrawingArea_GetLeft")]
		private static extern float DrawingArea_GetLeft(HandleRef hDrawingArea);
		[DllImport("papgen", EntryPoint = "DrawingArea_GetWidth")]
		private static extern float DrawingArea_GetWidth(HandleRef hDrawingArea);
		[DllImport("papgen", EntryPoint = "DrawingArea_GetHeight")]
		private static extern float DrawingArea_GetHeight(HandleRef hDrawingArea);
		#endregion

		#region Private attributes
		/// <summary>
		/// Not owned: the class has no Dispose, so the native area lives and dies with its
		/// document.
		/// </summary>
		private HandleRef _handle;      // handle variable to hold reference to the drawing area
		#endregion

		#region Constructors and Destructor
		///
		/// <remarks>
		/// constructors and destructor
		/// </remarks>
		///
		/// <summary>
		/// constructor of drawing area
		/// </summary>
		///
		/// <param name="drawingAreaPtr">drawing area handle</param>
		public DrawingArea(IntPtr drawingAreaPtr)
		{
			// The pointer is wrapped without a zero check, so callers must pass a valid area
			// pointer.
			_handle = new HandleRef(this, drawingAreaPtr);
		}//public DrawingArea(IntPtr drawingAreaPtr)

		///
		/// <summary>
		/// constructor of drawing area
		/// </summary>
		///
		/// <param name="drawingarea">handle to drawing area</param>
		public DrawingArea(HandleRef drawingarea)
		{
			// Keeps the caller's HandleRef as is, including whatever owner object it already
			// names.
			_handle = drawingarea;
		}//public DrawingArea(HandleRef drawingarea)
		#endregion

		#region Create User Area
		/// <remarks>
		/// create a user area and insert it into a drawing area
		/// </remarks>
		///
		/// <summary>
		/// create a user area
		/// </summary>
		///
		/// <param name="name">name of user area</param>
		/// <param name="top">top position in the document</param>
		/// <param name="left">left position in the document</param>
		/// <param name="width">width of the user area</param>
		/// <param name="height">height of the user area</param>
		///
		/// <returns>user area created</returns>
		public UserArea CreateUserArea(String name, float top, float left, float width, float height)
		{
			/*
			 * C# Code to perform the action
			 */
			IntPtr userAreaPtr = DrawingArea_CreateUserArea(_handle, name, top, left, width, height);
			// A zero pointer means the native side refused the area, reported as not fitting
			// inside this drawing area.
			if (userAreaPtr != IntPtr.Zero)
			{
				return new UserArea(userAreaPtr);
			}
			else
			{
				throw new PaperGeneratorException("Can't create UserArea! (userarea is not inside the drawingarea)");
			}
		}//public UserArea CreateUserArea(String name, float top, float left, float width, float height)

		/// <remarks>
		/// create a user area and insert it into a drawing area
		/// </remarks>
		///
		/// <summary>
		/// create a user area
		/// </summary>
		///
		/// <param name="name">name of user area</param>
		/// <param name="top">top position in the document</param>
		/// <param name="left">left position in the document</param>
		/// <param name="width">width of the user area</param>
		/// <param name="height">height of the user area</param>
		///
		/// <returns>user area created</returns>
		public UserArea CreateUserAreaW(String name, float top, float left, float width, float height)
		{
			/*
			 * C# Code to perform the action
			 */
			IntPtr userAreaPtr = DrawingArea_CreateUserAreaW(_handle, name, top, left, width, height);
			if (userAreaPtr != IntPtr.Zero)
			{
				return new UserArea(userAreaPtr);
			}
			else
			{
				throw new PaperGeneratorException("Can't create UserArea! (userarea is not inside the drawingarea)");
			}
		}//public UserArea CreateUserAreaW(String name, float top, float left, float width, float height)
		#endregion

		#region Get User Area
		/// <remarks>
		/// get a list of the user areas that exist in the drawing areas
		/// </remarks>
		///
		/// <summary>
		/// get the user areas
		/// </summary>
		///
		/// <returns>a list of user areas</returns>
		public UserArea[] GetUserAreas()
		{
			/*
			 * C# Code to perform the action
			 */
			// TWO STEPS: do it first with a NULL handle-point which returns the number of areas...
			int noAreas = DrawingArea_GetUserAreas(_handle, null, 0);
			// The first call with a null array returns the count. Zero or a negative value returns
			// an empty array, so callers never get null.
			if (noAreas > 0)
			{
				IntPtr[] userAreaPointers = new IntPtr[noAreas];
				// Then we can use that and create an array with the correct numbers of elements
				int result = DrawingArea_GetUserAreas(_handle, userAreaPointers, noAreas);
				// Only -1 is a failure. The count from the first call decides how many entries are
				// wrapped.
				if (result == -1)
				{
					throw new PaperGeneratorException("Can't retrieve UserAreas for this DrawingArea!");
				}
				else
				{
					UserArea[] userAreas = new UserArea[noAreas];
					for (int c = 0; c < noAreas; c++)
					{
						userAreas[c] = new UserArea(userAreaPointers[c]);
					}
					return userAreas;
				}
			}
			else   // this means there are no user areas ...
			{
				return new UserArea[0];
			}
		}//public UserArea[] GetUserAreas()
		#endregion

		#region Drawing Area attributes
		/// <remarks>
		/// get attributes of a drawing area
		/// </remarks>
		///
		/// <summary>
		/// get name of the drawing area
		/// </summary>
		///
		/// <returns>name of the drawing area</returns>
		public String GetName()
		{
			/*
			 * C# Find the maximum number of characters
			 */
			int result = DrawingArea_GetName(_handle, null, 0);
			// -1 from the size probe fails fast. The second call's result is not checked.
			if (result == -1)
			{
				// Uses the code constructor, so the message reads "Unknown error with code:-1".
				throw new PaperGeneratorException(result);
			}

			// 1. acquire memory
			StringBuilder strBuf = new StringBuilder(result);

			// 2. get name in buffer
			DrawingArea_GetName(_handle, strBuf, result);

			return (strBuf.ToString());
		}//public String GetName()
		///
		/// <summary>
		/// get name of the drawing area
		/// </summary>
		///
		/// <returns>name of the drawing area</returns>
		public String GetNameW()
		{
			/*
			 * C# Find the maximum number of characters
			 */
			int result = DrawingArea_GetNameW(_handle, null, 0);
			if (result == -1)
			{
				throw new PaperGeneratorException(result);
			}

			// 1. acquire memory
			StringBuilder strBuf = new StringBuilder(result);

			// 2. get name in buffer
			DrawingArea_GetNameW(_handle, strBuf, result);

			return (strBuf.ToString());
		}//public String GetNameW()

		/// <summary>
		/// get top of the drawing area
		/// </summary>
		///
		/// <returns>top</returns>
		public float GetTop()
		{
			/*
			 * C# Code to perform the action
			 */
			return (DrawingArea_GetTop(_handle));
		}//public float GetTop()

		/// <summary>
		/// get left attribute of the drawing area
		/// </summary>
		///
		/// <returns>left</returns>
		public float GetLeft()
		{
			/*
			 * C# Code to perform the action
			 */
			return (DrawingArea_GetLeft(_handle));
		}//public float GetLeft()

		///
		/// <summary>
		/// get width of the drawing area
		/// </summary>
		///
		/// <returns>width</returns>
		public float GetWidth()
		{
			/*
			 * C# Code to perform the action
			 */
			return (DrawingArea_GetWidth(_handle));
		}//public float GetWidth()

		///
		/// <summary>
		/// get height of the drawing area
		/// </summary>
		///
		/// <returns>height</returns>
		public float GetHeight()
		{
			/*
			 * C# Code to perform the action
			 */
			return (DrawingArea_GetHeight(_handle));
		}//public float GetHeight()
		#endregion
	}//public class DrawingArea
}//namespace Lantaria.PapgenApi
