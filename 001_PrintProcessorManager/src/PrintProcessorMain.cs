/*
 * Windows Forms front end for a locally installed Windows service: it reads the service's remoting
 * port from a config file, gets a remote cTransfer object over TCP, and uses it to list form
 * applications, start printing, read and save server, proxy and default-printer settings, and
 * trigger application downloads. A ServiceController reports the service's state and starts, stops
 * or restarts it, and a timer polls that state every five seconds. Saving settings and downloading
 * applications run on BackgroundWorkers: progress value 1 puts the UI into a busy state,
 * completion restores it, and a successful save chains into a download. The service's log file is
 * followed through a Tail object, whose new text is moved onto the UI thread, capped in size and
 * scanned for ERROR or FATAL lines. The constructor must connect before the form shows; if it
 * cannot, it offers to start the service or exits the process.
 */
#region

using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml;
using MRG.Controls.UI;
using Remote;
using WinTail;
using Application = System.Windows.Forms.Application;
using MessageBox = System.Windows.Forms.MessageBox;

#endregion

namespace PrintProcessorManager
{
	public class PrintProcessorMain : Form
	{
		/// <summary>Currently used to mark an error from the log</summary>
		public const string LOG_ERROR = "ERROR";

		/// <summary>Currently used to mark a fatal error</summary>
		public const string LOG_FATAL = "FATAL";

		/// <summary>Currently used to mark a job that was succesfully extracted/moved</summary>
		public const string LOG_SUCCESFUL_JOB = "moved to success folder";

		private Button printAppButton;
		private Label printStatusLabel;
		private Timer printTimer;
		private Button downloadAppsButton;
		/// <summary>
		/// Bound in the constructor to the local machine and a fixed service name; its Status is a
		/// cached snapshot, so callers Refresh it or wait on it before acting on it.
		/// </summary>
		private ServiceController controller = new ServiceController();
        private TabControl tabController;
        private TabPage formsTab;
        private TabPage settingsTab;
        private Button buttonRestart;
        private Label printProcessorStatusLabel;
        private Button startStopButton;
        private IContainer components = null;
        /// <summary>
        /// Remoting proxy to the service, created in the constructor; every settings, app-list,
        /// print and download operation goes through it, and its calls throw when the service is
        /// unreachable.
        /// </summary>
        private cTransfer mi_Transfer;
        private PrintDialog printDialog;
        private string remoteUrl;
        private ComboBox defaultPrinterComboBox;
        private Label labelDefaultPrinter;
        private Button saveButton;
        private GroupBox controlButtons;
        private Label labelHost;
        private TextBox hostTextInput;
        private Label lblStatusSaved;
        private Timer tmrStatusSaved;
        private ListView appListBox;
        private ColumnHeader name;
        private ColumnHeader pages;
        private ColumnHeader ID;
        /// <summary>
        /// Shared by listApps, which resets it to column 0 ascending, and appListBox_ColumnClick,
        /// which flips its order or changes its column.
        /// </summary>
        private AppListItemSorter appListSorter = new AppListItemSorter();
        private SplitContainer splitContainer1;
        private Panel panelPrintUpdate;
        private Panel panelStatus;
        private Label versionLabel;
        private ColumnHeader patternType;
        private ColumnHeader deviceType;
        private FlowLayoutPanel flowLayoutPanel1;
        private GroupBox groupBoxFormidableSettings;
        private TextBox passwordTextBox;
        private TextBox usernameTextBox;
        private Label labelPassword;
        private Label labelUsername;
        private GroupBox groupBox2;
        private TabPage logTab;
        private TextBox logTextBox;
        private Timer serviceControllerTimer;
        private GroupBox proxyGroupBox;
        private TextBox proxyUsernameBox;
        private TextBox proxyAddressBox;
        private TextBox proxyPasswordBox;
        private TextBox proxyDomainBox;
        private TableLayoutPanel proxyTableLayoutPanel;
        private Label labelAddress;
        private Label labelProxyUsername;
        private Label labelProxyPassword;
        private Label labelProxyDomain;
        private RadioButton defaultProxyRadioButton;
        private RadioButton noneProxyRadioButton;
        private RadioButton customProxyRadioButton;
        private GroupBox groupBox3;
        private TextBox textAreaLastLogError;
        private BackgroundWorker backgroundWorkerSaveSettings;
        private Panel panelSaveButton;
        private LoadingCircle loadingCircle1;
        private Label labelSavingSettings;
        private BackgroundWorker backgroundWorkerDownloadApplications;
        private LoadingCircle loadingCircle2;
        private Label labelUpdatingApplications;
        private Panel panelUpdatingApplications;
        /// <summary>
        /// Stays empty until getRegistrySettings copies the service's "logfile" value; LogFilePath
        /// treats the empty value as its cue to fetch.
        /// </summary>
        private string logFilePath = string.Empty;
        /// <summary>
        /// App list from the previous listApps call; null before the first call, so nothing is
        /// marked as updated on the first load.
        /// </summary>
        private ArrayList lastApps;
        /// <summary>
        /// Shows the invalid-host marker next to hostTextInput; setting an empty message clears it.
        /// </summary>
        private ErrorProvider hostErrorProvider;
        /// <summary>
        /// Follows the log file; created on Load and detached in Dispose.
        /// </summary>
        private Tail myTail;
        /// <summary>
        /// False until the form's Load has started the tail; while false, doTail only fills the log
        /// tab and skips the status box and the error popups.
        /// </summary>
        private bool checkForErrorMessages;

        /// <summary>
        /// The full path to the log file of the PrintProcessor.
        /// </summary>
        public string LogFilePath
        {
            // Fetches settings on demand, so the tail can start even when the constructor's
            // recovery path skipped getRegistrySettings; that fetch also overwrites the settings
            // text boxes.
            get
            {
                if (this.logFilePath == string.Empty)
                {
                    getRegistrySettings();
                }
                return this.logFilePath;
            }
        }

        /// <summary>
        /// Passed to DownloadApps; set true after a host passes checkHostAlive and back to false
        /// after a successful download.
        /// </summary>
        private bool downloadAppsClean = false;
        /// <summary>
        /// Holds doTail so myTail_MoreData can hand it to Control.Invoke.
        /// </summary>
        private tailDelegate myTailDelegate;

		public delegate void tailDelegate(string newData);

		public PrintProcessorMain()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            // These flags must be set before RunWorkerAsync, because the DoWork handlers call
            // ReportProgress, which throws when progress reporting is off.
            this.backgroundWorkerSaveSettings.WorkerSupportsCancellation = true;
            this.backgroundWorkerSaveSettings.WorkerReportsProgress = true;
            
            this.backgroundWorkerDownloadApplications.WorkerSupportsCancellation = true;
            this.backgroundWorkerDownloadApplications.WorkerReportsProgress = true;

		    var versionString = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            this.versionLabel.Text = String.Format("Version {0}", versionString); 

            // Default sorted on name.
            this.appListBox.ListViewItemSorter = appListSorter;

			// "." means the local machine.
			controller.MachineName = ".";
			controller.ServiceName = "Velrimex PrintProcessor";

			myTailDelegate = doTail;

			this.hostErrorProvider = new ErrorProvider();

			// Activator.GetObject only builds the proxy; the first remote call, in
			// getRegistrySettings, is what fails when the service is down. That failure, or one in
			// getListeningPort, leads to the recovery path below.
			try
			{
				int listeningPort = getListeningPort();
				this.remoteUrl = string.Format("tcp://{0}:{1}/PrintProcessorService", "localhost", listeningPort);
				mi_Transfer = (cTransfer) Activator.GetObject(typeof (cTransfer), this.remoteUrl);

				updateStatusLabel();
				populatePrinterComboBox();
				getRegistrySettings();
				listApps();
			}
			catch (Exception ex)
			{
				try
				{
					// Only a service that is not running gets the start prompt; if it reports
					// Running but the connection failed, control falls through to the error dialog
					// and exit. A Status read that throws, such as for a service that is not
					// installed, is swallowed by the empty catch and ends the same way.
					if (this.controller.Status != ServiceControllerStatus.Running)
					{
						// Answering No exits the process; Yes starts the service unless it is
						// already starting, then blocks until it runs.
						if (
							MessageBox.Show("PrintProcessor Service doesn't seem to be running. (" + this.controller.Status +
							                ")\n" +
							                (this.controller.Status == ServiceControllerStatus.StartPending
							                 	? "Do you want to wait for it to start?"
							                 	: "Do you want to start it?"), "Service not ready",
							                MessageBoxButtons.YesNo) == DialogResult.Yes
							)
						{
							try
							{
								updateStatusLabel();
                                if (this.controller.Status != ServiceControllerStatus.StartPending && this.controller.Status != ServiceControllerStatus.Running)
								    //they might have started it while this message box was visible..
								{
									this.controller.Start();
								}
								// WaitForStatus without a timeout blocks the UI thread until the
								// service reaches Running.
								this.controller.WaitForStatus(ServiceControllerStatus.Running);
								updateStatusLabel();
								// Only the app list is loaded here; the printer and settings
								// fields fill in when the Settings tab is opened, and LogFilePath
								// fetches its value on demand.
								listApps();
							}
							catch (Exception)
							{
								MessageBox.Show(this,
								                "Error Starting PrintProcessor.\nMake sure you have sufficient rights to start Window services.\n(Windows Vista and Windows 7 users have to run the PrintProcessor \nas administrator by right clicking on the program's shortcut)",
								                "PrintProcessor Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
								Environment.Exit(0);
							}
							finally
							{
								this.Cursor = Cursors.Arrow;
							}
							// Returning keeps the form alive; the finally block still resets the
							// cursor.
							return;
						}
						else
						{
							Environment.Exit(0);
						}
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					this.Cursor = Cursors.Arrow;
				}
				MessageBox.Show(this, "Error connecting to PrintProcessor:\n" + ex.Message, "PrintProcessor Error",
				                MessageBoxButtons.OK, MessageBoxIcon.Error);
				Environment.Exit(0);
			}
			finally
			{
				this.Cursor = Cursors.Arrow;
			}
		}

		private int getListeningPort()
		{
			var doc = new XmlDocument();
			// With a null XmlResolver, loading does not fetch external resources such as a DTD.
			doc.XmlResolver = null;
			// Looks for the service's config next to this executable; if the path contains a
			// PrintProcessorManager folder, that segment is removed, so
			// C:\App\PrintProcessorManager\PreProcessor.exe.config becomes
			// C:\App\PreProcessor.exe.config.
			string filename = Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "PreProcessor.exe.config";
			if (filename.IndexOf("PrintProcessorManager") != -1)
			{
				filename = filename.Replace("PrintProcessorManager" + Path.DirectorySeparatorChar, "");
			}

			// Used when the config file does not exist.
			int port = 4711;
			if (File.Exists(filename))
			{
				doc.Load(filename);

				var mgr = new XmlNamespaceManager(doc.NameTable);
				const string xmlns = "http://www.springframework.net";
				mgr.AddNamespace("mh", xmlns);

				// The objects elements sit in the Spring.NET XML namespace, so each step below
				// spring needs the mh prefix. A missing node or a non-numeric value throws here,
				// and the constructor's catch handles it.
				var portNode = (XmlElement) doc.SelectSingleNode(
				                             	"//spring/mh:objects/mh:object[@id='remoteListener']/mh:property[@name='ListeningPort']",
				                             	mgr);
				port = int.Parse(portNode.Attributes["value"].Value);
			}
			return port;
		}

		private void printAppButton_Click(object sender, EventArgs e)
		{
			textAreaLastLogError.Clear();
			try
			{
				if (appListBox.SelectedItems.Count > 0)
				{
					// MultiSelect is off, so index 0 is the only selection; the item carries its
					// FormApp.
					var selectedItem = (AppListViewItem) appListBox.SelectedItems[0];

					// The dialog gets the stored default printer and the shared remoting proxy; it
					// is modal, so this handler returns only after the dialog closes.
					var printForm = new PrintForm(selectedItem.FormApp, this.getDefaultPrinter(), mi_Transfer);
					printForm.ShowDialog();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
			finally
			{
				this.Cursor = Cursors.Arrow;
			}
		}

		private void listAppsButton_Click(object sender, EventArgs e)
		{
			try
			{
				listApps();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Rebuilds the list from the service: each FormApp becomes an AppListViewItem, set in bold
		/// italic when isUpdated finds no entry with the same name and version in the previous
		/// list. The list is then sorted by the first column ascending and kept for the next
		/// comparison.
		/// </summary>
		private void listApps()
		{
            this.Cursor = Cursors.WaitCursor;

            ArrayList apps = mi_Transfer.GetAppList().appList;
            
            // BeginUpdate and EndUpdate stop redrawing while items are cleared and added.
            this.appListBox.BeginUpdate();
            appListBox.Items.Clear();
            Font boldItalicFont = new Font(this.appListBox.Font.Name, this.appListBox.Font.Size, FontStyle.Bold | FontStyle.Italic);

            foreach (FormApp fa in apps)
            {
                AppListViewItem item = new AppListViewItem(fa);
                if (this.isUpdated(fa))
                    item.Font = boldItalicFont; 
                appListBox.Items.Add(item);
            }
            this.appListBox.EndUpdate();

            // Resets any sort chosen by a column click back to the default.
            appListSorter.SortColumn = 0;
            appListSorter.Order = SortOrder.Ascending;
            appListBox.Sort();
            
            // Must be stored after the loop; storing it earlier would compare the list with itself
            // and mark nothing.
            this.lastApps = apps;
        }

        /// <summary>
        /// True when newFa is new or has a different version: with previous entries (A,1) and
        /// (B,2), (A,1) gives false while (A,2) and (C,1) give true. Always false on the first
        /// load.
        /// </summary>
        private bool isUpdated(FormApp newFa)
        {
            if (this.lastApps == null)
                return false;

            foreach (FormApp fa in this.lastApps)
            {
                if (fa.Name == newFa.Name && fa.Version == newFa.Version)
                    return false;
            }
            return true;
        }

		/// <summary>
		/// One-shot: the first tick clears the print status label and stops the timer.
		/// </summary>
		private void printTimer_Tick(object sender, EventArgs e)
		{
			printStatusLabel.Text = String.Empty;
			printTimer.Stop();
			printTimer.Enabled = false;
		}

		private void downloadAppsButton_Click(object sender, EventArgs e)
		{
			textAreaLastLogError.Clear();
            this.Cursor = Cursors.WaitCursor;
            // The download runs on the worker; its completion handler restores the cursor and
            // re-enables the tabs.
            backgroundWorkerDownloadApplications.RunWorkerAsync();
		}

		private void restartPrintProcessor_Click(object sender, EventArgs e)
		{
			restartPrintProcessor();
		}

		/// <summary>
		/// A service that can be stopped is stopped first; otherwise, for example when it is
		/// already stopped, it is only started. Each WaitForStatus blocks the UI thread without a
		/// timeout, and updateStatusLabel repaints the label between steps.
		/// </summary>
		private void restartPrintProcessor()
		{
            this.Cursor = Cursors.WaitCursor;
			try
			{
                if (controller.CanStop)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped);
                    updateStatusLabel();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped);
                    updateStatusLabel();
                }
				controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running);
                updateStatusLabel();
                controller.WaitForStatus(ServiceControllerStatus.Running);
                updateStatusLabel();
			    this.Cursor = Cursors.Arrow;
			}
			catch (Exception)
			{
				MessageBox.Show("Error restarting PrintProcessor.\nMake sure you have sufficient rights to start Windows services.\n(Windows Vista users have to run the PrintProcessor as administrator\nby right clicking on the program's shortcut)");
			}
			finally
			{
				this.Cursor = Cursors.Arrow;
			}
		}

		private void updateStatusLabel()
		{
			try
			{
				// ServiceController caches the status, so Refresh comes first; the label's own
				// Refresh forces a repaint even while a caller blocks the UI thread in a wait.
				controller.Refresh();
				printProcessorStatusLabel.Text = controller.Status.ToString();
				printProcessorStatusLabel.Refresh();
				// Start/Stop is usable only in the two stable states; pending states disable it so
				// no command is sent during a transition.
				switch (controller.Status)
				{
					case ServiceControllerStatus.Stopped:
						startStopButton.Enabled = true;
						startStopButton.Text = "Start";
						break;
					case ServiceControllerStatus.Running:
						startStopButton.Enabled = true;
						startStopButton.Text = "Stop";
						break;
					default:
						startStopButton.Enabled = false;
						break;
				}
			}
			catch (Exception)
			{
				// Any failure to read the status, such as a service that is not installed, shows
				// "Not Installed." and leaves the button as it was.
				printProcessorStatusLabel.Text = "Not Installed.";
			}
			finally
			{
				this.Cursor = Cursors.Arrow;
			}
		}

		/// <summary>
		/// Copies the service's settings into the form and stores logfile for LogFilePath; a
		/// missing key makes ToString throw, and the exception goes to the caller.
		/// </summary>
		private void getRegistrySettings()
		{
			hashTableResponse resp = mi_Transfer.GetRegistrySettings();
			this.hostTextInput.Text = resp.hashTable["hostname"].ToString();
		    this.usernameTextBox.Text = resp.hashTable["username"].ToString();
            this.passwordTextBox.Text = resp.hashTable["password"].ToString();
            this.logFilePath = resp.hashTable["logfile"].ToString();

            this.proxyAddressBox.Text = resp.hashTable["proxyAddress"].ToString();
            this.proxyUsernameBox.Text = resp.hashTable["proxyUsername"].ToString();
            this.proxyPasswordBox.Text = resp.hashTable["proxyPassword"].ToString();
            this.proxyDomainBox.Text = resp.hashTable["proxyDomain"].ToString();

            // An unknown proxyMode leaves the radio buttons unchanged. CUSTOM also shows the proxy
            // panel directly, because proxy_CheckedChanged fires only when the checked state
            // actually changes.
            switch (resp.hashTable["proxyMode"].ToString())
            {
                case "DEFAULT":
                    this.defaultProxyRadioButton.Checked = true;
                    break;
                case "NONE":
                    this.noneProxyRadioButton.Checked = true;
                    break;
                case "CUSTOM":
                    this.customProxyRadioButton.Checked = true;
                    this.proxyTableLayoutPanel.Visible = true;

                    break;
            }
		}

		/// <summary>
		/// Returns the stored default printer name, or an empty string if the remote call fails;
		/// the exception is swallowed so the combo can still be filled without the service.
		/// </summary>
		private string getDefaultPrinter()
		{
			try
			{
				var resp = mi_Transfer.GetRegistrySettings();
				return (string)resp.hashTable["defaultPrinter"];
			}
			catch (Exception)
			{
			}
			finally
			{
				Cursor = Cursors.Arrow;
			}
			return "";
		}

		private void selectPrinter(string printerName)
		{
			// Leaves the selection unchanged when the name is not in the list, for example a
			// printer that has been removed.
			if (defaultPrinterComboBox.Items.Contains(printerName))
			{
				defaultPrinterComboBox.SelectedItem = printerName;
			}
		}

		
		/// <summary>
		/// A Stopped service is started; any other status is asked to stop, and updateStatusLabel
		/// then sets the button for the new state.
		/// </summary>
		private void startStopButton_Click(object sender, EventArgs e)
		{
			try
			{
                controller.Refresh();
                if (controller.Status == ServiceControllerStatus.Stopped)
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running);
                    updateStatusLabel();
                    controller.WaitForStatus(ServiceControllerStatus.Running);
                    updateStatusLabel();
                }
                else
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped);
                }
                updateStatusLabel();
			}
            catch (Exception)
            {
                MessageBox.Show("Error controlling the PrintProcessor.\nMake sure you have sufficient rights to start Window services.\n(Windows Vista users have to run the PrintProcessor as administrator\nby right clicking on the program's shortcut)");
            }
			finally
			{
				this.Cursor = Cursors.Arrow;
			}
		}

		private void populatePrinterComboBox()
		{
			defaultPrinterComboBox.BeginUpdate();
			defaultPrinterComboBox.Items.Clear();
			defaultPrinterComboBox.Items.Add("<none>"); //no printer
			foreach (String printer in PrinterSettings.InstalledPrinters)
			{
				defaultPrinterComboBox.Items.Add(printer);
			}
			defaultPrinterComboBox.EndUpdate();
			selectPrinter(getDefaultPrinter());
		}

		private void saveButton_Click(object sender, EventArgs e)
		{
		    this.Cursor = Cursors.WaitCursor;

            // The combo text is read here on the UI thread and passed to the worker as its
            // argument.
            backgroundWorkerSaveSettings.RunWorkerAsync(defaultPrinterComboBox.Text);
		}

		private void tmrStatusSaved_Tick(object sender, EventArgs e)
		{
			// One-shot: the first tick clears the saved-status label.
			tmrStatusSaved.Enabled = false;
			lblStatusSaved.Text = "";
		}

		private void selectedTabChanged(object sender, EventArgs e)
		{
			var tabControl = (TabControl) sender;
			string strSelectedTab = tabControl.SelectedTab.Name;
			// Tabs are matched by control name; opening Settings refreshes the service status and
			// reloads printers and settings from the service.
			if (strSelectedTab == "settingsTab")
			{
				updateStatusLabel();
				refreshPage();
			}
		}

        private void startTail()
        {
            // LogFilePath may make a remote call if the settings have not been read yet.
            myTail = new Tail(this.LogFilePath);
            myTail.MoreData += myTail_MoreData;
            myTail.Start();
        }

        private void stopTail()
        {
            // Does nothing when no tail was started; otherwise it unsubscribes before stopping, so
            // no more data reaches the handler.
            if (myTail != null)
            {
                myTail.MoreData -= myTail_MoreData;
                myTail.Stop();
            }
        }

		private void doTail(string newData)
		{
			// Keeps the log box at no more than 16384 characters. A longer chunk is cut to its
			// last 16384, and the box drops as many leading characters as the combined length is
			// over the cap: 16000 existing plus 1000 new removes the first 616.
			int maxChars = 1024 * 16;
            
            // remove from newData to ensure log box doesn't exceed specified char count
            if (newData.Length > maxChars)
                newData = newData.Remove(0, newData.Length - maxChars); 
            
            // remove from log box to ensure it doesn't exceed specified char count
            int tot = (this.logTextBox.Text.Length + newData.Length);
            if (tot > maxChars)
                this.logTextBox.Text = this.logTextBox.Text.Remove(0, tot - maxChars); 
            
            // append data to main log box
            logTextBox.AppendText(newData);

            // The status box gets only the last line of the chunk: after trimming, the text from
            // the last '\n' onwards, or the whole chunk when there is no line break after index 0.
            if (this.checkForErrorMessages)
            {
                var trimmedData = newData.Trim();
                var lastLinebreak = trimmedData.LastIndexOf('\n');
                string lastMessages;
                if (lastLinebreak > 0)
                    lastMessages = trimmedData.Substring(lastLinebreak);
                else
                    lastMessages = trimmedData;

                textAreaLastLogError.Text = lastMessages;
                
                // find lines with ERROR or FATAL from newData
                string errors = extractErrors(newData);

                // Every chunk that holds ERROR or FATAL lines raises its own modal message box.
                if (errors.Length > 0)
                    MessageBox.Show(errors, "PrintProcessor Error");
            }
		}

        /// <summary>
        /// Uses log special strings to extract print job error lines from logData.
        /// </summary>
        private string extractErrors(string logData)
        {
            char[] delimiters = new char[] { '\n' };

            var logLines = logData.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            string errorStrings = string.Empty;
            
            string level = "";
            int levelLength;

            foreach (var logLine in logLines)
            {
                // The level is read at a fixed offset, from index 20 up to the next space. Lines
                // shorter than 30 characters are ignored, and a line with no space at or after
                // index 20 gives a negative length and is skipped. A line with "ERROR " starting
                // at index 20 yields level "ERROR" and is kept.
                if (logLine.Length >= 30)
                {
                    levelLength = logLine.IndexOf(' ', 20) - 20;

                    if (levelLength >= 0)
                    {
                        level = logLine.Substring(20, levelLength);
                        // Matching lines are joined one after another, with the '\n' removed by
                        // Split.
                        if (level.Equals(LOG_ERROR) || level.Equals(LOG_FATAL))
                            errorStrings += logLine;
                    }
                }
            }


            return errorStrings;
        }

        /// <summary>
        /// Handles the tail library's event when new data arrives to the log.
        /// </summary>
        /// <param name="tailObject"></param>
        /// <param name="newData"></param>
        private void myTail_MoreData(object tailObject, string newData)
        {
            // Empty chunks are dropped before any UI work.
            if (newData == String.Empty)
                return;
            
            // Invoke runs doTail on the thread that owns logTextBox and blocks the calling thread
            // until it finishes.
            logTextBox.Invoke(myTailDelegate, new object[] {newData});
        }

		private void refreshPage()
		{
			// Save is enabled only when the service answered; if loading printers or settings
			// throws, saving is disabled.
			try
			{
				populatePrinterComboBox();
				getRegistrySettings();
				saveButton.Enabled = true;
			}
			catch (Exception)
			{
				saveButton.Enabled = false;
			}
			finally
			{
				this.Cursor = Cursors.Arrow;
			}
		}

        private void hostname_Validated(object sender, EventArgs e)
        {
            // host can't be empty
            if (hostTextInput.Text.Trim().Length == 0)
                this.setRegistryHostInvalid();
            else
                checkHostAlive(this.hostTextInput.Text);
        }

        private void checkHostAlive(string address)
        {
            var worker = new BackgroundWorker();
            // Runs on a worker thread: the service tests an HTTPS URL built from the address, and
            // the result is its success flag.
            worker.DoWork += (sender, e) =>
                                 {
                                     // do check
                                     e.Result =
                                         mi_Transfer.TestConnection(
                                             "https://" + address + "/formidable/registry/").success;
                                 };
            // Runs on the UI thread and re-enables the host box. A thrown error or a false result
            // marks the host invalid; success clears the marker, enables Save and Update, and asks
            // for a clean download next time.
            worker.RunWorkerCompleted += (sender, e) =>
                                             {
                                                 this.UseWaitCursor = false;
                                                 hostTextInput.Enabled = true;
                                                 //do UI updates
                                                 if (e.Error != null)
                                                 {
                                                     this.setRegistryHostInvalid();
                                                     return;
                                                 }

                                                 if ((bool) e.Result) // success
                                                 {
                                                     hostErrorProvider.SetError(hostTextInput, "");
                                                     // valid host entered, set save button enabled now
                                                     saveButton.Enabled = true;

                                                     // download applications only when save settings opened 
                                                     // and the host name is fixed
                                                     this.downloadAppsButton.Enabled = true;
                                                     this.downloadAppsClean = true;
                                                 }
                                                 else
                                                     this.setRegistryHostInvalid();
                                             };
            // The host box stays disabled while the check runs, so its text cannot change under
            // the check.
            hostTextInput.Enabled = false;
            this.UseWaitCursor = true; // indicate on save button
            worker.RunWorkerAsync();
        }

        private void setRegistryHostInvalid()
        {
            // Disables both Save and Update until a later host check succeeds.
            hostErrorProvider.SetError(hostTextInput, "Invalid hostname");
            // at least display error and disable save button if previously OK
            saveButton.Enabled = false;
            downloadAppsButton.Enabled = false;
        }

        private void appListBox_SelectedIndexChanged(object sender, EventArgs e)
		{
            // Print is enabled only while an app is selected.
            this.printAppButton.Enabled = ((ListView)sender).SelectedItems.Count > 0;
		}

        private void PrintProcessorMain_Load(object sender, EventArgs e)
        {
            // The tail starts before error checking is switched on.
            this.startTail();

            this.checkForErrorMessages = true;
        }

        private void serviceControllerTimer_Tick(object sender, EventArgs e)
        {
            // Polls on the designer's 5000 ms interval, so service changes made outside this form
            // show up.
            updateStatusLabel();
        }

        private void groupBoxFormidableSettings_Validated(object sender, EventArgs e)
        {
            // Enables Update whenever both credential boxes are non-empty, whatever the result of
            // the host check.
            this.downloadAppsButton.Enabled = (this.usernameTextBox.Text.Length > 0 &&
                                                this.passwordTextBox.Text.Length > 0);
        }

        private void proxy_CheckedChanged(object sender, EventArgs e)
        {
            // Wired only to the Custom radio button, so the proxy fields are visible exactly while
            // Custom is checked.
            this.proxyTableLayoutPanel.Visible = ((RadioButton) sender).Checked;
        }

        private void appListBox_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Clicking the column already sorted flips its order; clicking another column sorts
            // that one ascending.
            if (e.Column == appListSorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (appListSorter.Order == SortOrder.Ascending)
                {
                    appListSorter.Order = SortOrder.Descending;
                }
                else
                {
                    appListSorter.Order = SortOrder.Ascending;
                }
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                appListSorter.SortColumn = e.Column;
                appListSorter.Order = SortOrder.Ascending;
            }

            // Perform the sort with these new sort options.
            appListBox.Sort();
        }

        private void backgroundWorkerSaveSettings_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread as three remote steps: default printer, then host,
            // credentials and proxy settings, then ReloadConfig. The progress handler acts only on
            // value 1; 33, 66 and 100 cause no UI change.
            backgroundWorkerSaveSettings.ReportProgress(1);
            mi_Transfer.SetDefaultPrinter((string)e.Argument);
            backgroundWorkerSaveSettings.ReportProgress(33);

            // DEFAULT is sent unless None or Custom is checked.
            var proxyMode = "DEFAULT";

            if (this.noneProxyRadioButton.Checked)
                proxyMode = "NONE";
            else if (this.customProxyRadioButton.Checked)
                proxyMode = "CUSTOM";

            // Only the host is trimmed; the other fields are sent as typed.
            this.mi_Transfer.SetRegistrySettings(
                    hostTextInput.Text.Trim(),
                    this.usernameTextBox.Text,
                    this.passwordTextBox.Text,
                    this.proxyAddressBox.Text,
                    this.proxyUsernameBox.Text,
                    this.proxyPasswordBox.Text,
                    this.proxyDomainBox.Text,
                    proxyMode);

            backgroundWorkerSaveSettings.ReportProgress(66);

            this.mi_Transfer.ReloadConfig();

            backgroundWorkerSaveSettings.ReportProgress(100, "test");
        }

        private void backgroundWorkerSaveSettings_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Progress 1 marks the start: the tabs are disabled and the spinner and saving label
            // shown.
            if (e.ProgressPercentage == 1)
            {
                this.tabController.Enabled = false;
                this.labelSavingSettings.Visible = this.loadingCircle1.Visible = this.loadingCircle1.Active = true;
            }
        }

        private void backgroundWorkerSaveSettings_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // set UI
            if (e.Error != null)
            {
                // A SocketException gets a connection message, any other error its own message. On
                // success the Forms tab is selected and the download worker started, so a
                // successful save always ends with an app refresh; the busy UI is restored in
                // every case.
                if (e.Error is SocketException)
                    MessageBox.Show("Error connection to PrintProcessor service. Is it started?");
                else
                    MessageBox.Show("Error: " + e.Error.Message);
            }
            else if (e.Cancelled == true)
            {
                // The user canceled the operation.
                MessageBox.Show("Save settings thread was cancelled.");
            }
            else
            {
                this.tabController.SelectedIndex = 0;
                this.backgroundWorkerDownloadApplications.RunWorkerAsync();
            }

            this.labelSavingSettings.Visible = this.loadingCircle1.Visible = this.loadingCircle1.Active = false;
            this.Cursor = Cursors.Arrow;
            this.tabController.Enabled = true;
        }

        private void backgroundWorkerDownloadApplications_DoWork(object sender, DoWorkEventArgs e)
        {
            this.backgroundWorkerDownloadApplications.ReportProgress(1);

            bResponse resp = mi_Transfer.DownloadApps(this.downloadAppsClean);
            // A failed response is turned into an exception so RunWorkerCompleted sees it as
            // e.Error.
            if (!resp.success)
                throw new Exception(resp.message);

            this.backgroundWorkerDownloadApplications.ReportProgress(100);
        }

        private void backgroundWorkerDownloadApplications_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The list is hidden behind the busy panel and the tabs disabled until completion.
            if (e.ProgressPercentage == 1)  // busy message visible
            {
                this.tabController.Enabled = false;
                this.panelUpdatingApplications.Visible = this.labelUpdatingApplications.Visible =
                    this.loadingCircle2.Visible = this.loadingCircle2.Active = true;
                this.appListBox.Visible = false;
            }
        }

        private void backgroundWorkerDownloadApplications_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // do UI updates
            if (e.Error != null)
            {
                if (e.Error is SocketException)
                    MessageBox.Show("Error connection to PrintProcessor service. Is it started?");
                else
                    MessageBox.Show("Error: " + e.Error.Message);
            }
            else if (e.Cancelled == true)
            {
                // The user canceled the operation.
                MessageBox.Show("Download applications thread was cancelled.");
            }
            else
            {
                // On success the clean flag is cleared, the list font is reset to regular so only
                // items marked by isUpdated stand out, and the list and printers are reloaded.
                downloadAppsClean = false;
                this.appListBox.Font = new Font(this.appListBox.Font.Name, this.appListBox.Font.Size);
                listApps();
                populatePrinterComboBox();
            }

            this.panelUpdatingApplications.Visible = this.labelUpdatingApplications.Visible =
                this.loadingCircle2.Visible = this.loadingCircle2.Active = false;
            this.appListBox.Visible = true;

            this.Cursor = Cursors.Arrow;
            this.tabController.Enabled = true;
        }

        private void hostTextInput_Enter(object sender, EventArgs e)
        {
            // Entering the host box disables Save until hostname_Validated's check succeeds.
            this.saveButton.Enabled = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The tail is stopped before the components are disposed, so no more log data is
                // sent to the form.
                stopTail();
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof (PrintProcessorMain));
            this.printAppButton = new Button();
            this.printStatusLabel = new Label();
            this.printTimer = new Timer(this.components);
            this.downloadAppsButton = new Button();
            this.tabController = new TabControl();
            this.formsTab = new TabPage();
            this.splitContainer1 = new SplitContainer();
            this.panelUpdatingApplications = new Panel();
            this.labelUpdatingApplications = new Label();
            this.loadingCircle2 = new LoadingCircle();
            this.appListBox = new ListView();
            this.name = new ColumnHeader();
            this.ID = new ColumnHeader();
            this.pages = new ColumnHeader();
            this.patternType = new ColumnHeader();
            this.deviceType = new ColumnHeader();
            this.groupBox3 = new GroupBox();
            this.textAreaLastLogError = new TextBox();
            this.panelPrintUpdate = new Panel();
            this.settingsTab = new TabPage();
            this.flowLayoutPanel1 = new FlowLayoutPanel();
            this.groupBox2 = new GroupBox();
            this.labelDefaultPrinter = new Label();
            this.defaultPrinterComboBox = new ComboBox();
            this.groupBoxFormidableSettings = new GroupBox();
            this.passwordTextBox = new TextBox();
            this.usernameTextBox = new TextBox();
            this.labelPassword = new Label();
            this.labelUsername = new Label();
            this.labelHost = new Label();
            this.hostTextInput = new TextBox();
            this.proxyGroupBox = new GroupBox();
            this.customProxyRadioButton = new RadioButton();
            this.noneProxyRadioButton = new RadioButton();
            this.defaultProxyRadioButton = new RadioButton();
            this.proxyTableLayoutPanel = new TableLayoutPanel();
            this.proxyDomainBox = new TextBox();
            this.proxyPasswordBox = new TextBox();
            this.proxyUsernameBox = new TextBox();
            this.proxyAddressBox = new TextBox();
            this.labelAddress = new Label();
            this.labelProxyUsername = new Label();
            this.labelProxyPassword = new Label();
            this.labelProxyDomain = new Label();
            this.panelSaveButton = new Panel();
            this.labelSavingSettings = new Label();
            this.loadingCircle1 = new LoadingCircle();
            this.saveButton = new Button();
            this.lblStatusSaved = new Label();
            this.controlButtons = new GroupBox();
            this.versionLabel = new Label();
            this.panelStatus = new Panel();
            this.printProcessorStatusLabel = new Label();
            this.buttonRestart = new Button();
            this.startStopButton = new Button();
            this.logTab = new TabPage();
            this.logTextBox = new TextBox();
            this.printDialog = new PrintDialog();
            this.tmrStatusSaved = new Timer(this.components);
            this.serviceControllerTimer = new Timer(this.components);
            this.backgroundWorkerSaveSettings = new BackgroundWorker();
            this.backgroundWorkerDownloadApplications = new BackgroundWorker();
            this.tabController.SuspendLayout();
            this.formsTab.SuspendLayout();
            ((ISupportInitialize) (this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.panelUpdatingApplications.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.panelPrintUpdate.SuspendLayout();
            this.settingsTab.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBoxFormidableSettings.SuspendLayout();
            this.proxyGroupBox.SuspendLayout();
            this.proxyTableLayoutPanel.SuspendLayout();
            this.panelSaveButton.SuspendLayout();
            this.controlButtons.SuspendLayout();
            this.panelStatus.SuspendLayout();
            this.logTab.SuspendLayout();
            this.SuspendLayout();
            this.printAppButton.Enabled = false;
            this.printAppButton.Location = new Point(6, 4);
            this.printAppButton.Name = "printAppButton";
            this.printAppButton.Size = new Size(75, 23);
            this.printAppButton.TabIndex = 2;
            this.printAppButton.Text = "Print...";
            this.printAppButton.UseVisualStyleBackColor = true;
            this.printAppButton.Click += this.printAppButton_Click;
            this.printStatusLabel.AutoSize = true;
            this.printStatusLabel.Location = new Point(23, 34);
            this.printStatusLabel.Name = "printStatusLabel";
            this.printStatusLabel.Size = new Size(0, 13);
            this.printStatusLabel.TabIndex = 4;
            this.printTimer.Interval = 5000;
            this.printTimer.Tick += this.printTimer_Tick;
            this.downloadAppsButton.Location = new Point(6, 34);
            this.downloadAppsButton.Name = "downloadAppsButton";
            this.downloadAppsButton.Size = new Size(75, 23);
            this.downloadAppsButton.TabIndex = 4;
            this.downloadAppsButton.Text = "Update";
            this.downloadAppsButton.UseVisualStyleBackColor = true;
            this.downloadAppsButton.Click += this.downloadAppsButton_Click;
            this.tabController.Controls.Add(this.formsTab);
            this.tabController.Controls.Add(this.settingsTab);
            this.tabController.Controls.Add(this.logTab);
            this.tabController.Dock = DockStyle.Fill;
            this.tabController.Location = new Point(0, 0);
            this.tabController.Name = "tabController";
            this.tabController.SelectedIndex = 0;
            this.tabController.Size = new Size(503, 558);
            this.tabController.TabIndex = 6;
            this.tabController.SelectedIndexChanged += this.selectedTabChanged;
            this.formsTab.Controls.Add(this.splitContainer1);
            this.formsTab.Location = new Point(4, 22);
            this.formsTab.Name = "formsTab";
            this.formsTab.Padding = new Padding(3);
            this.formsTab.Size = new Size(495, 532);
            this.formsTab.TabIndex = 0;
            this.formsTab.Text = "Forms";
            this.formsTab.UseVisualStyleBackColor = true;
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.Location = new Point(3, 3);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = Orientation.Horizontal;
            this.splitContainer1.Panel1.Controls.Add(this.panelUpdatingApplications);
            this.splitContainer1.Panel1.Controls.Add(this.appListBox);
            this.splitContainer1.Panel2.Controls.Add(this.groupBox3);
            this.splitContainer1.Panel2.Controls.Add(this.panelPrintUpdate);
            this.splitContainer1.Size = new Size(489, 526);
            this.splitContainer1.SplitterDistance = 421;
            this.splitContainer1.TabIndex = 8;
            this.panelUpdatingApplications.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.panelUpdatingApplications.Controls.Add(this.labelUpdatingApplications);
            this.panelUpdatingApplications.Controls.Add(this.loadingCircle2);
            this.panelUpdatingApplications.Dock = DockStyle.Fill;
            this.panelUpdatingApplications.Location = new Point(0, 0);
            this.panelUpdatingApplications.Name = "panelUpdatingApplications";
            this.panelUpdatingApplications.Size = new Size(489, 421);
            this.panelUpdatingApplications.TabIndex = 10;
            this.panelUpdatingApplications.Visible = false;
            this.labelUpdatingApplications.Anchor = AnchorStyles.Left | AnchorStyles.Right;                   
            this.labelUpdatingApplications.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.labelUpdatingApplications.Location = new Point(3, 252);
            this.labelUpdatingApplications.Name = "labelUpdatingApplications";
            this.labelUpdatingApplications.Size = new Size(483, 28);
            this.labelUpdatingApplications.TabIndex = 9;
            this.labelUpdatingApplications.Text = "Updating forms";
            this.labelUpdatingApplications.TextAlign = ContentAlignment.MiddleCenter;
            this.labelUpdatingApplications.Visible = false;
            this.loadingCircle2.Active = false;
            this.loadingCircle2.Anchor = AnchorStyles.Left | AnchorStyles.Right;                   
            this.loadingCircle2.Color = Color.LightSteelBlue;
            this.loadingCircle2.InnerCircleRadius = 5;
            this.loadingCircle2.Location = new Point(3, 94);
            this.loadingCircle2.Name = "loadingCircle2";
            this.loadingCircle2.NumberSpoke = 12;
            this.loadingCircle2.OuterCircleRadius = 11;
            this.loadingCircle2.RotationSpeed = 100;
            this.loadingCircle2.Size = new Size(481, 155);
            this.loadingCircle2.SpokeThickness = 2;
            this.loadingCircle2.StylePreset = LoadingCircle.StylePresets.MacOSX;
            this.loadingCircle2.TabIndex = 8;
            this.loadingCircle2.Text = "loadingCircle2";
            this.loadingCircle2.Visible = false;
            this.appListBox.Columns.AddRange(new ColumnHeader[] {
            this.name,
            this.ID,
            this.pages,
            this.patternType,
            this.deviceType});
            this.appListBox.Dock = DockStyle.Fill;
            this.appListBox.FullRowSelect = true;
            this.appListBox.HideSelection = false;
            this.appListBox.Location = new Point(0, 0);
            this.appListBox.MinimumSize = new Size(300, 300);
            this.appListBox.MultiSelect = false;
            this.appListBox.Name = "appListBox";
            this.appListBox.Size = new Size(489, 421);
            this.appListBox.Sorting = SortOrder.Ascending;
            this.appListBox.TabIndex = 7;
            this.appListBox.UseCompatibleStateImageBehavior = false;
            this.appListBox.View = View.Details;
            this.appListBox.ColumnClick += this.appListBox_ColumnClick;
            this.appListBox.SelectedIndexChanged += this.appListBox_SelectedIndexChanged;
            this.name.Text = "Name";
            this.name.Width = 140;
            this.ID.Text = "ID";
            this.pages.Text = "Pages";
            this.patternType.Text = "Form type";
            this.deviceType.Text = "Pattern type";
            this.groupBox3.AutoSize = true;
            this.groupBox3.Controls.Add(this.textAreaLastLogError);
            this.groupBox3.Dock = DockStyle.Fill;
            this.groupBox3.Location = new Point(0, 0);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(402, 101);
            this.groupBox3.TabIndex = 6;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Status";
            this.textAreaLastLogError.Cursor = Cursors.Default;
            this.textAreaLastLogError.Dock = DockStyle.Fill;
            this.textAreaLastLogError.Location = new Point(3, 16);
            this.textAreaLastLogError.Multiline = true;
            this.textAreaLastLogError.Name = "textAreaLastLogError";
            this.textAreaLastLogError.ReadOnly = true;
            this.textAreaLastLogError.Size = new Size(396, 82);
            this.textAreaLastLogError.TabIndex = 0;
            this.panelPrintUpdate.Controls.Add(this.printAppButton);
            this.panelPrintUpdate.Controls.Add(this.printStatusLabel);
            this.panelPrintUpdate.Controls.Add(this.downloadAppsButton);
            this.panelPrintUpdate.Dock = DockStyle.Right;
            this.panelPrintUpdate.Location = new Point(402, 0);
            this.panelPrintUpdate.Name = "panelPrintUpdate";
            this.panelPrintUpdate.Size = new Size(87, 101);
            this.panelPrintUpdate.TabIndex = 5;
            this.settingsTab.Controls.Add(this.flowLayoutPanel1);
            this.settingsTab.Controls.Add(this.lblStatusSaved);
            this.settingsTab.Controls.Add(this.controlButtons);
            this.settingsTab.Location = new Point(4, 22);
            this.settingsTab.Name = "settingsTab";
            this.settingsTab.Padding = new Padding(3);
            this.settingsTab.Size = new Size(495, 532);
            this.settingsTab.TabIndex = 1;
            this.settingsTab.Text = "Settings";
            this.settingsTab.UseVisualStyleBackColor = true;
            this.flowLayoutPanel1.AutoScroll = true;
            this.flowLayoutPanel1.AutoSize = true;
            this.flowLayoutPanel1.Controls.Add(this.groupBox2);
            this.flowLayoutPanel1.Controls.Add(this.groupBoxFormidableSettings);
            this.flowLayoutPanel1.Controls.Add(this.proxyGroupBox);
            this.flowLayoutPanel1.Controls.Add(this.panelSaveButton);
            this.flowLayoutPanel1.Dock = DockStyle.Fill;
            this.flowLayoutPanel1.FlowDirection = FlowDirection.TopDown;
            this.flowLayoutPanel1.Location = new Point(3, 3);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new Size(489, 426);
            this.flowLayoutPanel1.TabIndex = 12;
            this.flowLayoutPanel1.WrapContents = false;
            this.groupBox2.Controls.Add(this.labelDefaultPrinter);
            this.groupBox2.Controls.Add(this.defaultPrinterComboBox);
            this.groupBox2.Location = new Point(3, 3);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(354, 57);
            this.groupBox2.TabIndex = 12;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Printer settings";
            this.labelDefaultPrinter.AutoSize = true;
            this.labelDefaultPrinter.Location = new Point(6, 22);
            this.labelDefaultPrinter.Name = "labelDefaultPrinter";
            this.labelDefaultPrinter.Size = new Size(73, 13);
            this.labelDefaultPrinter.TabIndex = 5;
            this.labelDefaultPrinter.Text = "Default printer";
            this.defaultPrinterComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.defaultPrinterComboBox.FormattingEnabled = true;
            this.defaultPrinterComboBox.Location = new Point(103, 19);
            this.defaultPrinterComboBox.Name = "defaultPrinterComboBox";
            this.defaultPrinterComboBox.Size = new Size(221, 21);
            this.defaultPrinterComboBox.TabIndex = 4;
            this.groupBoxFormidableSettings.Controls.Add(this.passwordTextBox);
            this.groupBoxFormidableSettings.Controls.Add(this.usernameTextBox);
            this.groupBoxFormidableSettings.Controls.Add(this.labelPassword);
            this.groupBoxFormidableSettings.Controls.Add(this.labelUsername);
            this.groupBoxFormidableSettings.Controls.Add(this.labelHost);
            this.groupBoxFormidableSettings.Controls.Add(this.hostTextInput);
            this.groupBoxFormidableSettings.Location = new Point(3, 66);
            this.groupBoxFormidableSettings.Name = "groupBoxFormidableSettings";
            this.groupBoxFormidableSettings.Size = new Size(354, 100);
            this.groupBoxFormidableSettings.TabIndex = 11;
            this.groupBoxFormidableSettings.TabStop = false;
            this.groupBoxFormidableSettings.Text = "Server settings";
            this.groupBoxFormidableSettings.Validated += this.groupBoxFormidableSettings_Validated;
            this.passwordTextBox.Location = new Point(103, 63);
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.Size = new Size(221, 20);
            this.passwordTextBox.TabIndex = 13;
            this.passwordTextBox.UseSystemPasswordChar = true;
            this.usernameTextBox.Location = new Point(103, 39);
            this.usernameTextBox.Name = "usernameTextBox";
            this.usernameTextBox.Size = new Size(221, 20);
            this.usernameTextBox.TabIndex = 12;
            this.labelPassword.AutoSize = true;
            this.labelPassword.Location = new Point(16, 66);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Size = new Size(53, 13);
            this.labelPassword.TabIndex = 11;
            this.labelPassword.Text = "Password";
            this.labelUsername.AutoSize = true;
            this.labelUsername.Location = new Point(16, 42);
            this.labelUsername.Name = "labelUsername";
            this.labelUsername.Size = new Size(55, 13);
            this.labelUsername.TabIndex = 10;
            this.labelUsername.Text = "Username";
            this.labelHost.AutoSize = true;
            this.labelHost.Location = new Point(16, 19);
            this.labelHost.Name = "labelHost";
            this.labelHost.Size = new Size(29, 13);
            this.labelHost.TabIndex = 9;
            this.labelHost.Text = "Host";
            this.hostTextInput.Location = new Point(103, 16);
            this.hostTextInput.Name = "hostTextInput";
            this.hostTextInput.Size = new Size(221, 20);
            this.hostTextInput.TabIndex = 8;
            this.hostTextInput.Enter += this.hostTextInput_Enter;
            this.hostTextInput.Validated += this.hostname_Validated;
            this.proxyGroupBox.AutoSize = true;
            this.proxyGroupBox.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.proxyGroupBox.Controls.Add(this.customProxyRadioButton);
            this.proxyGroupBox.Controls.Add(this.noneProxyRadioButton);
            this.proxyGroupBox.Controls.Add(this.defaultProxyRadioButton);
            this.proxyGroupBox.Controls.Add(this.proxyTableLayoutPanel);
            this.proxyGroupBox.Location = new Point(3, 172);
            this.proxyGroupBox.MinimumSize = new Size(354, 0);
            this.proxyGroupBox.Name = "proxyGroupBox";
            this.proxyGroupBox.Size = new Size(354, 178);
            this.proxyGroupBox.TabIndex = 14;
            this.proxyGroupBox.TabStop = false;
            this.proxyGroupBox.Text = "Proxy";
            this.customProxyRadioButton.AutoSize = true;
            this.customProxyRadioButton.Location = new Point(201, 16);
            this.customProxyRadioButton.Name = "customProxyRadioButton";
            this.customProxyRadioButton.Size = new Size(60, 17);
            this.customProxyRadioButton.TabIndex = 9;
            this.customProxyRadioButton.Text = "Custom";
            this.customProxyRadioButton.UseVisualStyleBackColor = true;
            this.customProxyRadioButton.CheckedChanged += this.proxy_CheckedChanged;
            this.noneProxyRadioButton.AutoSize = true;
            this.noneProxyRadioButton.Location = new Point(144, 16);
            this.noneProxyRadioButton.Name = "noneProxyRadioButton";
            this.noneProxyRadioButton.Size = new Size(51, 17);
            this.noneProxyRadioButton.TabIndex = 8;
            this.noneProxyRadioButton.Text = "None";
            this.noneProxyRadioButton.UseVisualStyleBackColor = true;
            this.defaultProxyRadioButton.AutoSize = true;
            this.defaultProxyRadioButton.Checked = true;
            this.defaultProxyRadioButton.Location = new Point(19, 16);
            this.defaultProxyRadioButton.Name = "defaultProxyRadioButton";
            this.defaultProxyRadioButton.Size = new Size(119, 17);
            this.defaultProxyRadioButton.TabIndex = 7;
            this.defaultProxyRadioButton.TabStop = true;
            this.defaultProxyRadioButton.Text = "Use system defaults";
            this.defaultProxyRadioButton.UseVisualStyleBackColor = true;
            this.proxyTableLayoutPanel.AutoSize = true;
            this.proxyTableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.proxyTableLayoutPanel.ColumnCount = 2;
            this.proxyTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28.88889F));
            this.proxyTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 71.11111F));
            this.proxyTableLayoutPanel.Controls.Add(this.proxyDomainBox, 1, 3);
            this.proxyTableLayoutPanel.Controls.Add(this.proxyPasswordBox, 1, 2);
            this.proxyTableLayoutPanel.Controls.Add(this.proxyUsernameBox, 1, 1);
            this.proxyTableLayoutPanel.Controls.Add(this.proxyAddressBox, 1, 0);
            this.proxyTableLayoutPanel.Controls.Add(this.labelAddress, 0, 0);
            this.proxyTableLayoutPanel.Controls.Add(this.labelProxyUsername, 0, 1);
            this.proxyTableLayoutPanel.Controls.Add(this.labelProxyPassword, 0, 2);
            this.proxyTableLayoutPanel.Controls.Add(this.labelProxyDomain, 0, 3);
            this.proxyTableLayoutPanel.Location = new Point(9, 55);
            this.proxyTableLayoutPanel.Name = "proxyTableLayoutPanel";
            this.proxyTableLayoutPanel.RowCount = 4;
            this.proxyTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.proxyTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.proxyTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.proxyTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.proxyTableLayoutPanel.Size = new Size(319, 104);
            this.proxyTableLayoutPanel.TabIndex = 6;
            this.proxyTableLayoutPanel.Visible = false;
            this.proxyDomainBox.Location = new Point(95, 81);
            this.proxyDomainBox.Name = "proxyDomainBox";
            this.proxyDomainBox.Size = new Size(221, 20);
            this.proxyDomainBox.TabIndex = 4;
            this.proxyPasswordBox.Location = new Point(95, 55);
            this.proxyPasswordBox.Name = "proxyPasswordBox";
            this.proxyPasswordBox.Size = new Size(221, 20);
            this.proxyPasswordBox.TabIndex = 3;
            this.proxyPasswordBox.UseSystemPasswordChar = true;
            this.proxyUsernameBox.Location = new Point(95, 29);
            this.proxyUsernameBox.Name = "proxyUsernameBox";
            this.proxyUsernameBox.Size = new Size(221, 20);
            this.proxyUsernameBox.TabIndex = 2;
            this.proxyAddressBox.Location = new Point(95, 3);
            this.proxyAddressBox.Name = "proxyAddressBox";
            this.proxyAddressBox.Size = new Size(221, 20);
            this.proxyAddressBox.TabIndex = 1;
            this.labelAddress.AutoSize = true;
            this.labelAddress.Location = new Point(3, 0);
            this.labelAddress.Name = "labelAddress";
            this.labelAddress.Size = new Size(45, 13);
            this.labelAddress.TabIndex = 5;
            this.labelAddress.Text = "Address";
            this.labelProxyUsername.AutoSize = true;
            this.labelProxyUsername.Location = new Point(3, 26);
            this.labelProxyUsername.Name = "labelProxyUsername";
            this.labelProxyUsername.Size = new Size(55, 13);
            this.labelProxyUsername.TabIndex = 6;
            this.labelProxyUsername.Text = "Username";
            this.labelProxyPassword.AutoSize = true;
            this.labelProxyPassword.Location = new Point(3, 52);
            this.labelProxyPassword.Name = "labelProxyPassword";
            this.labelProxyPassword.Size = new Size(53, 13);
            this.labelProxyPassword.TabIndex = 7;
            this.labelProxyPassword.Text = "Password";
            this.labelProxyDomain.AutoSize = true;
            this.labelProxyDomain.Location = new Point(3, 78);
            this.labelProxyDomain.Name = "labelProxyDomain";
            this.labelProxyDomain.Size = new Size(43, 13);
            this.labelProxyDomain.TabIndex = 8;
            this.labelProxyDomain.Text = "Domain";
            this.panelSaveButton.Controls.Add(this.labelSavingSettings);
            this.panelSaveButton.Controls.Add(this.loadingCircle1);
            this.panelSaveButton.Controls.Add(this.saveButton);
            this.panelSaveButton.Location = new Point(3, 356);
            this.panelSaveButton.Name = "panelSaveButton";
            this.panelSaveButton.Size = new Size(354, 50);
            this.panelSaveButton.TabIndex = 15;
            this.labelSavingSettings.AutoSize = true;
            this.labelSavingSettings.Location = new Point(266, 19);
            this.labelSavingSettings.Name = "labelSavingSettings";
            this.labelSavingSettings.Size = new Size(88, 13);
            this.labelSavingSettings.TabIndex = 7;
            this.labelSavingSettings.Text = "Saving settings...";
            this.labelSavingSettings.Visible = false;
            this.loadingCircle1.Active = false;
            this.loadingCircle1.Color = Color.DarkGray;
            this.loadingCircle1.InnerCircleRadius = 5;
            this.loadingCircle1.Location = new Point(210, 0);
            this.loadingCircle1.Name = "loadingCircle1";
            this.loadingCircle1.NumberSpoke = 12;
            this.loadingCircle1.OuterCircleRadius = 11;
            this.loadingCircle1.RotationSpeed = 100;
            this.loadingCircle1.Size = new Size(55, 50);
            this.loadingCircle1.SpokeThickness = 2;
            this.loadingCircle1.StylePreset = LoadingCircle.StylePresets.MacOSX;
            this.loadingCircle1.TabIndex = 0;
            this.loadingCircle1.Visible = false;
            this.saveButton.Location = new Point(4, 14);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new Size(75, 23);
            this.saveButton.TabIndex = 6;
            this.saveButton.Text = "Save";
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += this.saveButton_Click;
            this.lblStatusSaved.AutoSize = true;
            this.lblStatusSaved.Location = new Point(147, 327);
            this.lblStatusSaved.Name = "lblStatusSaved";
            this.lblStatusSaved.Size = new Size(0, 13);
            this.lblStatusSaved.TabIndex = 10;
            this.controlButtons.Controls.Add(this.versionLabel);
            this.controlButtons.Controls.Add(this.panelStatus);
            this.controlButtons.Dock = DockStyle.Bottom;
            this.controlButtons.Location = new Point(3, 429);
            this.controlButtons.Name = "controlButtons";
            this.controlButtons.Size = new Size(489, 100);
            this.controlButtons.TabIndex = 7;
            this.controlButtons.TabStop = false;
            this.controlButtons.Text = "PrintProcessor Service";
            this.versionLabel.AutoSize = true;
            this.versionLabel.Location = new Point(9, 28);
            this.versionLabel.Name = "versionLabel";
            this.versionLabel.Size = new Size(0, 13);
            this.versionLabel.TabIndex = 4;
            this.panelStatus.AutoSize = true;
            this.panelStatus.Controls.Add(this.printProcessorStatusLabel);
            this.panelStatus.Controls.Add(this.buttonRestart);
            this.panelStatus.Controls.Add(this.startStopButton);
            this.panelStatus.Dock = DockStyle.Right;
            this.panelStatus.Location = new Point(293, 16);
            this.panelStatus.Name = "panelStatus";
            this.panelStatus.Size = new Size(193, 81);
            this.panelStatus.TabIndex = 3;
            this.printProcessorStatusLabel.AutoSize = true;
            this.printProcessorStatusLabel.Location = new Point(3, 46);
            this.printProcessorStatusLabel.Name = "printProcessorStatusLabel";
            this.printProcessorStatusLabel.Size = new Size(106, 13);
            this.printProcessorStatusLabel.TabIndex = 1;
            this.printProcessorStatusLabel.Text = "PrintProcessor status";
            this.buttonRestart.Location = new Point(115, 41);
            this.buttonRestart.Name = "buttonRestart";
            this.buttonRestart.Size = new Size(75, 23);
            this.buttonRestart.TabIndex = 0;
            this.buttonRestart.Text = "Restart";
            this.buttonRestart.UseVisualStyleBackColor = true;
            this.buttonRestart.Click += this.restartPrintProcessor_Click;
            this.startStopButton.Location = new Point(115, 12);
            this.startStopButton.Name = "startStopButton";
            this.startStopButton.Size = new Size(75, 23);
            this.startStopButton.TabIndex = 2;
            this.startStopButton.UseVisualStyleBackColor = true;
            this.startStopButton.Click += this.startStopButton_Click;
            this.logTab.Controls.Add(this.logTextBox);
            this.logTab.Location = new Point(4, 22);
            this.logTab.Name = "logTab";
            this.logTab.Padding = new Padding(3);
            this.logTab.Size = new Size(495, 532);
            this.logTab.TabIndex = 2;
            this.logTab.Text = "Log";
            this.logTab.UseVisualStyleBackColor = true;
            this.logTextBox.BackColor = SystemColors.Window;
            this.logTextBox.Dock = DockStyle.Fill;
            this.logTextBox.Location = new Point(3, 3);
            this.logTextBox.Multiline = true;
            this.logTextBox.Name = "logTextBox";
            this.logTextBox.ReadOnly = true;
            this.logTextBox.ScrollBars = ScrollBars.Both;
            this.logTextBox.Size = new Size(489, 526);
            this.logTextBox.TabIndex = 0;
            this.printDialog.UseEXDialog = true;
            this.tmrStatusSaved.Interval = 5000;
            this.tmrStatusSaved.Tick += this.tmrStatusSaved_Tick;
            this.serviceControllerTimer.Enabled = true;
            this.serviceControllerTimer.Interval = 5000;
            this.serviceControllerTimer.Tick += this.serviceControllerTimer_Tick;
            this.backgroundWorkerSaveSettings.DoWork += this.backgroundWorkerSaveSettings_DoWork;
            this.backgroundWorkerSaveSettings.ProgressChanged += this.backgroundWorkerSaveSettings_ProgressChanged;
            this.backgroundWorkerSaveSettings.RunWorkerCompleted += this.backgroundWorkerSaveSettings_RunWorkerCompleted;
            this.backgroundWorkerDownloadApplications.DoWork += this.backgroundWorkerDownloadApplications_DoWork;
            this.backgroundWorkerDownloadApplications.ProgressChanged += this.backgroundWorkerDownloadApplications_ProgressChanged;
            this.backgroundWorkerDownloadApplications.RunWorkerCompleted += this.backgroundWorkerDownloadApplications_RunWorkerCompleted;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new Size(503, 558);
            this.Controls.Add(this.tabController);
            this.Icon = ((Icon) (resources.GetObject("$this.Icon")));
            this.Name = "PrintProcessorMain";
            this.Text = "PrintProcessor Manager";
            this.Load += this.PrintProcessorMain_Load;
            this.tabController.ResumeLayout(false);
            this.formsTab.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((ISupportInitialize) (this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.panelUpdatingApplications.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.panelPrintUpdate.ResumeLayout(false);
            this.panelPrintUpdate.PerformLayout();
            this.settingsTab.ResumeLayout(false);
            this.settingsTab.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBoxFormidableSettings.ResumeLayout(false);
            this.groupBoxFormidableSettings.PerformLayout();
            this.proxyGroupBox.ResumeLayout(false);
            this.proxyGroupBox.PerformLayout();
            this.proxyTableLayoutPanel.ResumeLayout(false);
            this.proxyTableLayoutPanel.PerformLayout();
            this.panelSaveButton.ResumeLayout(false);
            this.panelSaveButton.PerformLayout();
            this.controlButtons.ResumeLayout(false);
            this.controlButtons.PerformLayout();
            this.panelStatus.ResumeLayout(false);
            this.panelStatus.PerformLayout();
            this.logTab.ResumeLayout(false);
            this.logTab.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
