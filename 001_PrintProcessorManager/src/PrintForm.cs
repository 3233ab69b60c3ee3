/*
 * Shows a fixed-size modal dialog that collects print options for one form and sends them to the
 * service. The constructor builds the controls, lists the installed printers and picks a starting
 * destination. It then runs updateEnabled once so the controls match the starting state. Checking
 * Duplex, Printer or File also runs updateEnabled, which keeps the dependent controls enabled only
 * while their option is on. On OK the control values are copied into a PrintJob and passed to
 * cTransfer.PrintForm. The dialog closes only when that call returns without throwing.
 */
#region

using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using Remote;

#endregion

namespace PrintProcessorManager
{
	/// <summary>
	/// The print dialog for one form. OK sends the chosen settings to the service as a PrintJob,
	/// which the service turns into a print-job file in the form's inbox (RemoteListener's
	/// OnPrintFormEvent): to a printer, or to a PDF or PostScript file.
	/// </summary>
	public class PrintForm : Form
	{
		/// <summary>
		/// formApp supplies the appId sent with the job and the texts in the caption and header
		/// label; transfer is the remote object that OK calls.
		/// </summary>
		private readonly FormApp formApp;
		private readonly cTransfer transfer;

		private NumericUpDown copiesUpDown;
		private CheckBox duplexCheckBox;
		private CheckBox tumbleCheckBox;
		private CheckBox safeColorModeCheckBox;
		private CheckBox rotateCheckBox;
		private NumericUpDown printCodeSizeUpDown;
		private RadioButton printerRadioButton;
		private ComboBox printerComboBox;
		private RadioButton fileRadioButton;
		private RadioButton pdfRadioButton;
		private RadioButton psRadioButton;
		private CheckBox cropmarksCheckBox;
		private CheckBox offsetCheckBox;
		private TextBox destinationTextBox;
		private Button browseButton;
		private Button okButton;
		private Button cancelButton;

		public PrintForm(FormApp formApp, string defaultPrinter, cTransfer transfer)
		{
			this.formApp = formApp;
			this.transfer = transfer;
			InitializeComponent();

			// InstalledPrinters yields printer names as strings; the list may be empty.
			foreach (String printer in PrinterSettings.InstalledPrinters)
			{
				printerComboBox.Items.Add(printer);
			}
			// The default printer is preselected only if it is among the installed ones; otherwise
			// the first printer is used, and with none the combo stays unselected.
			if (defaultPrinter != null && printerComboBox.Items.Contains(defaultPrinter))
			{
				printerComboBox.SelectedItem = defaultPrinter;
			}
			else if (printerComboBox.Items.Count > 0)
			{
				printerComboBox.SelectedIndex = 0;
			}
			// With no printer installed, a file is the only destination.
			printerRadioButton.Enabled = printerComboBox.Items.Count > 0;
			// The two radio buttons share a group box, so exactly one of them ends up checked
			// here.
			printerRadioButton.Checked = printerRadioButton.Enabled;
			fileRadioButton.Checked = !printerRadioButton.Enabled;
			// Called directly so the enabled states are right even for controls whose checked
			// state did not change during construction.
			updateEnabled(this, EventArgs.Empty);
		}

		private void updateEnabled(object sender, EventArgs e)
		{
			// Tumble only applies to two-sided printing, so it is usable only while Duplex is
			// checked.
			tumbleCheckBox.Enabled = duplexCheckBox.Checked;
			printerComboBox.Enabled = printerRadioButton.Checked;
			// PDF/PostScript, cropmarks, offset, the path box and Browse all apply only to file
			// output.
			pdfRadioButton.Enabled = psRadioButton.Enabled = cropmarksCheckBox.Enabled = offsetCheckBox.Enabled =
				destinationTextBox.Enabled = browseButton.Enabled = fileRadioButton.Checked;
		}

		private void browseButton_Click(object sender, EventArgs e)
		{
			using (var dialog = new SaveFileDialog())
			{
				// The filter follows the file type chosen at the moment Browse is clicked, and the
				// current text seeds the suggested name; a cancelled dialog leaves the text
				// unchanged.
				dialog.Filter = pdfRadioButton.Checked ? "PDF files (*.pdf)|*.pdf" : "PostScript files (*.ps)|*.ps";
				dialog.FileName = destinationTextBox.Text;
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					destinationTextBox.Text = dialog.FileName;
				}
			}
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			// For a printer the destination is the combo's text, and for a file it is the trimmed
			// path. An empty result shows a warning and leaves the dialog open.
			string destination = printerRadioButton.Checked ? printerComboBox.Text : destinationTextBox.Text.Trim();
			if (destination.Length == 0)
			{
				MessageBox.Show(this, printerRadioButton.Checked ? "Choose a printer." : "Enter the file to print to.",
				                "Print", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			this.Cursor = Cursors.WaitCursor;
			try
			{
				var job = new PrintJob();
				job.appId = formApp.Name;
				// The service writes the file from its own folder, so a file name is made absolute here.
				job.destination = fileRadioButton.Checked ? Path.GetFullPath(destination) : destination;
				job.numCopies = (int) copiesUpDown.Value;
				job.duplex = duplexCheckBox.Checked;
				// A disabled checkbox keeps its Checked state, so tumble is ANDed with duplex to
				// make sure it is never sent without duplex.
				job.tumble = duplexCheckBox.Checked && tumbleCheckBox.Checked;
				job.safeColorMode = safeColorModeCheckBox.Checked;
				job.rotate = rotateCheckBox.Checked;
				// The up-down's decimal value, limited to 1–72 in 0.5 steps, is narrowed to float;
				// for example 6.5 is sent as 6.5f.
				job.paperPrintCodeSize = (float) printCodeSizeUpDown.Value;
				job.toFile = fileRadioButton.Checked;
				// pdf is sent as the radio button stands even when Printer is chosen; toFile tells
				// the two cases apart.
				job.pdf = pdfRadioButton.Checked;
				job.cropmarks = cropmarksCheckBox.Checked;
				job.offset = offsetCheckBox.Checked;

				transfer.PrintForm(job);
				// Setting DialogResult on a modal form closes it; on an exception this line is
				// skipped and the form stays open for another try.
				this.DialogResult = DialogResult.OK;
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Error sending the print job to PrintProcessor:\n" + ex.Message, "PrintProcessor Error",
				                MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				// Runs on both success and failure, so the wait cursor never outlives the call.
				this.Cursor = Cursors.Arrow;
			}
		}

		/// <summary>
		/// Builds the layout in code with fixed pixel positions. Copies range from 1 to 10000 and
		/// start at 1. Print code size starts at 6 pt. PDF is the default file type. The
		/// PDF/PostScript buttons sit in their own panel, so checking one does not uncheck Printer
		/// or File. Enter triggers OK through AcceptButton, and Escape closes with Cancel through
		/// CancelButton and its DialogResult.
		/// </summary>
		private void InitializeComponent()
		{
			var formLabel = new Label();
			formLabel.AutoSize = true;
			formLabel.Location = new Point(12, 12);
			formLabel.Text = String.Format("{0} ({1}), {2} page(s)", formApp.Description, formApp.Name, formApp.Pages);

			var optionsGroupBox = new GroupBox();
			optionsGroupBox.Location = new Point(12, 36);
			optionsGroupBox.Size = new Size(376, 134);
			optionsGroupBox.Text = "Print";

			var copiesLabel = new Label();
			copiesLabel.AutoSize = true;
			copiesLabel.Location = new Point(12, 26);
			copiesLabel.Text = "Copies";
			this.copiesUpDown = new NumericUpDown();
			this.copiesUpDown.Location = new Point(150, 22);
			this.copiesUpDown.Size = new Size(70, 20);
			this.copiesUpDown.Minimum = 1;
			this.copiesUpDown.Maximum = 10000;
			this.copiesUpDown.Value = 1;

			this.duplexCheckBox = new CheckBox();
			this.duplexCheckBox.Location = new Point(12, 52);
			this.duplexCheckBox.Size = new Size(120, 20);
			this.duplexCheckBox.Text = "Duplex";
			this.duplexCheckBox.CheckedChanged += this.updateEnabled;
			this.tumbleCheckBox = new CheckBox();
			this.tumbleCheckBox.Location = new Point(150, 52);
			this.tumbleCheckBox.Size = new Size(200, 20);
			this.tumbleCheckBox.Text = "Tumble (flip on short edge)";

			this.safeColorModeCheckBox = new CheckBox();
			this.safeColorModeCheckBox.Location = new Point(12, 78);
			this.safeColorModeCheckBox.Size = new Size(130, 20);
			this.safeColorModeCheckBox.Text = "Safe colour mode";
			this.rotateCheckBox = new CheckBox();
			this.rotateCheckBox.Location = new Point(150, 78);
			this.rotateCheckBox.Size = new Size(120, 20);
			this.rotateCheckBox.Text = "Rotate";

			var printCodeSizeLabel = new Label();
			printCodeSizeLabel.AutoSize = true;
			printCodeSizeLabel.Location = new Point(12, 106);
			printCodeSizeLabel.Text = "Print code size (pt)";
			this.printCodeSizeUpDown = new NumericUpDown();
			this.printCodeSizeUpDown.Location = new Point(150, 102);
			this.printCodeSizeUpDown.Size = new Size(70, 20);
			this.printCodeSizeUpDown.DecimalPlaces = 1;
			this.printCodeSizeUpDown.Increment = 0.5m;
			this.printCodeSizeUpDown.Minimum = 1;
			this.printCodeSizeUpDown.Maximum = 72;
			this.printCodeSizeUpDown.Value = 6;

			optionsGroupBox.Controls.AddRange(new Control[]
			                                  {
			                                  	copiesLabel, this.copiesUpDown, this.duplexCheckBox, this.tumbleCheckBox,
			                                  	this.safeColorModeCheckBox, this.rotateCheckBox, printCodeSizeLabel,
			                                  	this.printCodeSizeUpDown
			                                  });

			var destinationGroupBox = new GroupBox();
			destinationGroupBox.Location = new Point(12, 178);
			destinationGroupBox.Size = new Size(376, 140);
			destinationGroupBox.Text = "Destination";

			this.printerRadioButton = new RadioButton();
			this.printerRadioButton.Location = new Point(12, 24);
			this.printerRadioButton.Size = new Size(80, 20);
			this.printerRadioButton.Text = "Printer";
			this.printerRadioButton.CheckedChanged += this.updateEnabled;
			this.printerComboBox = new ComboBox();
			this.printerComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			this.printerComboBox.Location = new Point(100, 22);
			this.printerComboBox.Size = new Size(262, 21);

			this.fileRadioButton = new RadioButton();
			this.fileRadioButton.Location = new Point(12, 54);
			this.fileRadioButton.Size = new Size(80, 20);
			this.fileRadioButton.Text = "File";
			this.fileRadioButton.CheckedChanged += this.updateEnabled;
			// PDF and PostScript are a group of their own, apart from Printer and File.
			var fileTypePanel = new Panel();
			fileTypePanel.Location = new Point(100, 50);
			fileTypePanel.Size = new Size(262, 24);
			this.pdfRadioButton = new RadioButton();
			this.pdfRadioButton.Location = new Point(0, 2);
			this.pdfRadioButton.Size = new Size(70, 20);
			this.pdfRadioButton.Text = "PDF";
			this.pdfRadioButton.Checked = true;
			this.psRadioButton = new RadioButton();
			this.psRadioButton.Location = new Point(80, 2);
			this.psRadioButton.Size = new Size(100, 20);
			this.psRadioButton.Text = "PostScript";
			fileTypePanel.Controls.AddRange(new Control[] {this.pdfRadioButton, this.psRadioButton});

			this.cropmarksCheckBox = new CheckBox();
			this.cropmarksCheckBox.Location = new Point(100, 80);
			this.cropmarksCheckBox.Size = new Size(100, 20);
			this.cropmarksCheckBox.Text = "Cropmarks";
			this.offsetCheckBox = new CheckBox();
			this.offsetCheckBox.Location = new Point(210, 80);
			this.offsetCheckBox.Size = new Size(100, 20);
			this.offsetCheckBox.Text = "Offset";

			this.destinationTextBox = new TextBox();
			this.destinationTextBox.Location = new Point(100, 106);
			this.destinationTextBox.Size = new Size(226, 20);
			this.browseButton = new Button();
			this.browseButton.Location = new Point(332, 104);
			this.browseButton.Size = new Size(30, 23);
			this.browseButton.Text = "...";
			this.browseButton.Click += this.browseButton_Click;

			destinationGroupBox.Controls.AddRange(new Control[]
			                                      {
			                                      	this.printerRadioButton, this.printerComboBox, this.fileRadioButton,
			                                      	fileTypePanel, this.cropmarksCheckBox, this.offsetCheckBox,
			                                      	this.destinationTextBox, this.browseButton
			                                      });

			this.okButton = new Button();
			this.okButton.Location = new Point(232, 330);
			this.okButton.Size = new Size(75, 23);
			this.okButton.Text = "OK";
			this.okButton.Click += this.okButton_Click;
			this.cancelButton = new Button();
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(313, 330);
			this.cancelButton.Size = new Size(75, 23);
			this.cancelButton.Text = "Cancel";

			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(400, 365);
			this.Controls.AddRange(new Control[] {formLabel, optionsGroupBox, destinationGroupBox, this.okButton, this.cancelButton});
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Print " + formApp.Description;
		}
	}
}
