/*
 * Starts the manager's message loop with its main window.
 */
using System;
using System.Windows.Forms;

namespace PrintProcessorManager
{
	internal static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new PrintProcessorMain());
		}
	}
}
