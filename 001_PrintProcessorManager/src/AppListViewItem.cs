#region

using System.Windows.Forms;
using Remote;

#endregion

namespace PrintProcessorManager
{
	/// <summary>
	/// One form in the main window's list, with its sub-items in the list's column order: name
	/// (the form's description), ID (the app id), pages, form type (pattern type: copied or
	/// unique) and pattern type (device type).
	/// </summary>
	public class AppListViewItem : ListViewItem
	{
		private readonly FormApp formApp;

		public AppListViewItem(FormApp formApp)
			: base(new[]
			       {
			       	formApp.Description ?? formApp.Name,
			       	formApp.Name,
			       	formApp.Pages.ToString(),
			       	formApp.PatternType ?? "",
			       	formApp.DeviceType ?? ""
			       })
		{
			this.formApp = formApp;
		}

		public FormApp FormApp
		{
			get { return formApp; }
		}
	}
}
