/*
 * Runs a WinForms window that finds the device's serial port, connects, shows the device info,
 * then downloads its stored measurements line by line into an Excel workbook built with EPPlus.
 * Connect and AfterConnect create the ConnectionPort and AtmosProtocol and read the info whose
 * MultiChannel flag goes into exportConfig, and the export buttons copy the radio button and
 * checkbox into the same config. ExportData drives the read loop and hands each line to
 * ProcessLine. ProcessLine uses ProcessHeaderLine to absorb header lines, and ExcelWs,
 * StoreNormalValues and StoreAllValues to set up each pipette's sheet. The fields row, col, Date,
 * NbMeasurements and PipetteID carry state from one line of a download to the next, so lines must
 * be processed in arrival order.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using OfficeOpenXml;
using Read_Atmos.Properties;
using LanguageExt;
using LanguageExt.Common;
using static LanguageExt.Prelude;
using System.Diagnostics;
using CultureInfo = System.Globalization.CultureInfo;


namespace Read_Atmos {
	public class MainForm : Form {

        /// <summary>
        /// Becomes true in AfterConnect, and csMainButton_Click uses it to choose between
        /// connecting and exporting.
        /// </summary>
        private bool isConnected;
		/// <summary>
		/// First status strip item; every Display method writes its message and colour here.
		/// </summary>
		private ToolStripItem errorItem;
        private ConnectionPort? connectionPort;
        private AtmosProtocol? atmosProtocol;
        /// <summary>
        /// Current worksheet row, shared by ProcessLine, StoreNormalValues, StoreAllValues and the
        /// row deletion in ProcessHeaderLine; col is refreshed from the sheet's last used column.
        /// </summary>
        private int row, col;
        /// <summary>
        /// Last header line containing "Date", split on tabs across the date row of the next
        /// pipette block.
        /// </summary>
        private string Date = "";
        /// <summary>
        /// Counts data rows written since the last Date line; ProcessHeaderLine reads it to decide
        /// how many rows a Skip line deletes.
        /// </summary>
        private int NbMeasurements;
		/// <summary>
		/// Holds a pending PipetteID header line. Non-empty means the next data line opens a new
		/// block, and ProcessLine clears it afterwards.
		/// </summary>
		string PipetteID;
		/// <summary>
		/// Empty until an export finishes; btnOpenFile_Click refuses to open anything while it is
		/// empty.
		/// </summary>
		private string exportFilePath;

		/// <summary>
		/// Carries Verbosity and ClearMemory from the controls and Multi from the device info, and
		/// is read at every export step.
		/// </summary>
		private ExportConfig exportConfig = new ExportConfig();



        public MainForm()
		{
			#region "init GUI"
			InitializeComponent();
			this.Text = "Read Atmos";
			rbExportStandard.Checked = true;
			// The red "not connected" text stays until the first Display call replaces it.
			errorItem = statusStrip.Items[0];
			errorItem.ForeColor = Color.Red;
            errorItem.Text = "not connected";
            connectionPort = null;
            atmosProtocol = null;
            btnMainButton.Image = ByteArrayToImage(Resources.red_circle_16x16);
            btnMainButton.ImageAlign = ContentAlignment.MiddleLeft;
            btnMainButton.TextImageRelation = TextImageRelation.TextBeforeImage;
            
			row = 0;
			col = 0;
			NbMeasurements = 0;
			PipetteID = "";
			// EPPlus needs its license set before any ExcelPackage is created, otherwise creating
			// one throws.
			ExcelPackage.License.SetNonCommercialPersonal("TelnoVo");
			// Download and open controls stay disabled until AfterConnect enables them after a
			// successful connection.
			btnExport.Enabled = false;
			btnOpenFile.Enabled = false;
			panelDownload.Enabled = false;
			exportFilePath = string.Empty;
			#endregion
		}

		/// <summary>
		/// While not connected, a click connects, and any exception from Connect is swallowed here,
		/// so the status text is the only feedback. Once connected, it behaves like
		/// btnExport_Click.
		/// </summary>
		private void csMainButton_Click(object sender, EventArgs e)
		{
			if (!isConnected) {
				try {
					// Set the cursor to a wait cursor
                    Cursor.Current = Cursors.WaitCursor;
					Connect();
					return;
				} catch (Exception) {
					return;
				}
				finally {
					// Set the cursor back to default
					Cursor.Current = Cursors.Default;
				}
			}

			// The config is refreshed from the controls on each click, so changed options take
			// effect on the next download.
			exportConfig.Verbosity = rbExportStandard.Checked ? ExportVerbosity.Standard : ExportVerbosity.Extended;
			exportConfig.ClearMemory = cbClearMemory.Checked;

			if (atmosProtocol == null) {
				DisplayError("Atmos protocol is not initialized. Probably an error when connectiing to the serial por");
				return;
			}

			ExcelExport();
        }

		/// <summary>
		/// Looks up the device port through PortLister; an empty name means none was found, and no
		/// ConnectionPort is created. After a failed Connect result isConnected stays false, so the
		/// next click tries again.
		/// </summary>
		private void Connect() {
			string[] ports = System.IO.Ports.SerialPort.GetPortNames();
			foreach (string port in ports) {
			}
			string portName = PortLister.GetAtmosPortName();
			if (portName == string.Empty) {
                DisplayError("No Atmos port found.");
                btnMainButton.Image = ByteArrayToImage(Resources.red_circle_16x16);
                return ;
			}
			connectionPort = new ConnectionPort(portName);

            // Match runs one branch: success finishes setup in AfterConnect, and failure puts the
            // error message in the status strip.
            connectionPort.Connect().Match(
				x => {
                    AfterConnect(portName);
                    return;
				},
                ex => 
                {
                    DisplayError($"Failed to connect to port {portName}: {ex.Message}");
                    return;
				}
            );
		}

        /// <summary>
        /// The protocol wraps the same ConnectionPort, and its waiting event is routed to the
        /// status strip. DisplayAtmosInfo must run before any export because it sets
        /// exportConfig.Multi, which fixes the column layout. The connect button is then disabled
        /// and the download panel enabled.
        /// </summary>
        private void AfterConnect(string portName)
        {
	        isConnected = true;
	        atmosProtocol = new AtmosProtocol(connectionPort);
	        atmosProtocol.evtWaiting += ConnectionPort_evtWaiting;
	        btnMainButton.Image = ByteArrayToImage(Resources.green_circle_16x16);
	        DisplayAtmosInfo(atmosProtocol);
	        ChangeUiStateToConnected();
	        DisplaySuccess($"Connected to port {portName}");
	        btnMainButton.Enabled = false;
	        btnExport.Enabled = true;
	        panelDownload.Enabled = true;
		}

        private void ChangeUiStateToConnected()
        {
        }

        private void ConnectionPort_evtWaiting(object sender, EventArgs e)
        {
            DisplayInfo("waiting for Atmos data...");
        }

		/// <summary>
		/// Reads the device info through the protocol, shows it formatted in tbAtmosInfo and keeps
		/// its MultiChannel flag for the export layout.
		/// </summary>
		private void DisplayAtmosInfo(AtmosProtocol port)
		{
			AtmosProtocol.AtmosInfo info = port.readData("i");
			string infoMsg = AtmosProtocol.MakeInfoString(info);
			tbAtmosInfo.Text = infoMsg;
			exportConfig.Multi = info.MultiChannel;
		}
		
		/// <summary>
		/// Both the strip and the item are coloured, because the constructor gave the item its own
		/// ForeColor, which takes precedence over the strip's.
		/// </summary>
		private void DisplayError(string msg)
		{
			statusStrip.ForeColor = Color.Red;
			errorItem.ForeColor = Color.Red;
			errorItem.Text = msg;
		}

		private void DisplayInfo(string msg)
		{
			statusStrip.ForeColor = Color.Blue;
			errorItem.ForeColor = Color.Blue;
			errorItem.Text = msg;
		}

		private void DisplaySuccess(string msg)
		{
			statusStrip.ForeColor = Color.Green;
			errorItem.ForeColor = Color.Green;
			errorItem.Text = msg;
		}

		/// <summary>
		/// Returns the chosen path, or None when the user cancels; the dialog itself asks before
		/// overwriting an existing file.
		/// </summary>
		private Option<string> GetExcelFileName()
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog
			{
				Filter = "Excel Files|*.xlsx|All files (*.*)|*.*",
				Title = "Export to Excel File",
				RestoreDirectory = true,
				ValidateNames = true,
				OverwritePrompt = true           // Warn if file already exists
			};

			if (saveFileDialog.ShowDialog() == DialogResult.OK) {
				return Some(saveFileDialog.FileName);
			}
			return Option<string>.None;
		}

		/// <summary>
		/// Cancelling the dialog returns without a message. A missing directory is created before
		/// exporting, and a path with no directory part, for which Path.GetDirectoryName gives an
		/// empty string, is reported as invalid.
		/// </summary>
		private void ExcelExport()
		{
			string filePath;
			Option<string> result = GetExcelFileName();
			filePath = result.Match(
				path => path,      // If content exists, return the content
				() => string.Empty   // If it's None, return an empty string or a default value
			);
			if (string.IsNullOrEmpty(filePath)) {
				return;
			}

			// Check if the file path is valid and directory exists
			string? directoryPath = Path.GetDirectoryName(filePath);
			if (!string.IsNullOrEmpty(directoryPath)) {
				// Creat the directory if it doesn't exist
				if (!Directory.Exists(directoryPath)) {
					Directory.CreateDirectory(directoryPath);
				}
				ExportData(filePath, exportConfig);
			} else {
				DisplayError($"Invalid file path. {filePath}");
			}
		}

		/// <summary>
		/// Flushes stale input, then opens the file as an ExcelPackage and deletes all its sheets,
		/// so an overwritten workbook keeps none of its old content. One placeholder "Sheet1" is
		/// added for ExcelWs to rename when the first pipette block starts, and ws is passed by ref
		/// so ProcessLine can switch sheets.
		/// </summary>
		void ExportData(string filePath, ExportConfig cfg)
        {
			if (connectionPort == null) {
				DisplayError("Serial port is not initialized.");
				return;
			}
			connectionPort.flush();
			int readsize = 0;
			using (var package = new ExcelPackage(filePath))
			{
				package.Workbook.Properties.Title = "Atmos Data Export";
				package.Workbook.Properties.Company = "TelnoVo";
				package.Workbook.Properties.Created = DateTime.Now;
				package.Workbook.Worksheets.DeleteAll(_ => true);
				var ws = package.Workbook.Worksheets.Add("Sheet1");

				// Sends "k", then reads lines until one contains "End Data"; after each processed
				// line it writes "@" and pauses 10 ms before the next read. readsize adds up the
				// lengths of the lines as ReadLine returns them.
				connectionPort.Write("k");
				string line;
				while (true) {
					string xline = connectionPort.ReadLine();
					readsize += xline.Length;
					// A newline is appended here, and ProcessLine strips it again along with any
					// carriage return.
					line = xline += "\n";
					if (line.Contains("End Data"))
					{
						break;
					}
					ProcessLine(line, package, ref ws, cfg);
					connectionPort.Write("@");
					Thread.Sleep(10);
				}
				package.Save();
				// The workbook is saved before the optional memory clear, which waits one second
				// after its command.
				if (cfg.ClearMemory) {
					connectionPort.Write("w\r\n");
					Thread.Sleep(1000);
				}

				// The device clock is set after every completed export, whether or not memory was
				// cleared.
				UpdateCLock();
			} // <-- Using block ends here

			// Set only after the using block has disposed the package.
			exportFilePath = filePath; // Store the exported file path for later use
			if (exportFilePath != string.Empty) {
				tbExportedFile.Text = exportFilePath;
				btnOpenFile.Enabled = true;
			}
			DisplaySuccess($"End of Atmos data reached. Read {readsize} bytes");
		}

		/// <summary>
		/// Sends a password command and waits 700 ms, then sends the local time as
		/// day-month-year-weekday-hour-minute with unpadded numbers and pauses 1.5 s. DayOfWeek
		/// casts to 0 for Sunday through 6 for Saturday, so a Tuesday at 9:05 ends in "-2-9-5".
		/// </summary>
		void UpdateCLock()
		{
			if (connectionPort == null) {
				DisplayError("Serial port is not initialized.");
				return;
			}
			// start and send password to Atmos
			connectionPort.Write("p DEVICE_PASSWORD\r\n");
			Thread.Sleep(700);
			// Get the current date and time
			DateTime dt = DateTime.Now;
			// Format and send new date to Atmos
			string myLine =
				$"d {dt.Day}-{dt.Month}-{dt.Year}-{(int)dt.DayOfWeek}-{dt.Hour}-{dt.Minute}\r\n";
			connectionPort.Write(myLine);
			Thread.Sleep(1500);

		}
	
		/// <summary>
		/// Handles one line of the download. Header lines only update state through ProcessHeaderLine.
		/// The first data line after a PipetteID line picks or creates its sheet and writes a date
		/// row plus a label row. Every data line then adds one row below the sheet's last used row.
		/// </summary>
		void ProcessLine(string line, ExcelPackage package, ref ExcelWorksheet ws, 
					ExportConfig cfg)
		{
			// Terminators are removed before splitting, so the last tab field carries no trailing
			// newline.
			line = line.Replace("\n", "");
			line = line.Replace("\r", "");
			string[] tsub = line.Split('\t');		 // Tab-separated values
			// Header lines, short lines and Skip lines stop here after updating state.
			if (!ProcessHeaderLine(line, ws))
			{
				return;
			}

			// Runs once per PipetteID line. The sheet is named from the first two fields of this
			// data line, so fields "P1" and "200" give "200  ID  P1".
			if (PipetteID.Length > 1)
			{
				string excelPageName = tsub[1] + "  ID  " + tsub[0];
				ExcelWs(excelPageName, package, ref ws);
				// An empty sheet starts at row 1. Otherwise the date row goes three rows below the
				// last used row, so a sheet whose last row is 10 gets its date at 13 and its
				// labels at 14.
				if (ws.Dimension == null)
				{
					row = 1;
				}
				else
				{
					row = ws.Dimension.End.Row;
				}

				if (row > 1)
				{
					row += 3;
				}

				string[] subdt = Date.Split('\t');
				for (int j = 0; j < subdt.Length; j++)
				{
					ws.Cells[row, j + 1].Value = subdt[j];
				}

				row++;
				// Standard gets the short label row; Extended writes the PipetteID fields plus
				// labels for the computed columns.
				if (cfg.Verbosity == ExportVerbosity.Standard)
				{
					StoreNormalValues(ws, cfg, "Leak %");
				}
				else
				{
					StoreAllValues(ws, cfg, out _, out _);
				}
				PipetteID = "";
			}
			// A data line that arrives before any pipette block has written to the sheet is
			// dropped.
			if (ws.Dimension == null)
				return;				// nothing in the sheet
			// Each data row goes directly below the sheet's last used row, so rows removed by Skip
			// lines are filled again.
			col = ws.Dimension.End.Column;
			row = ws.Dimension.End.Row;
			row++;
			// Single-channel layout; the multi-channel layout follows after this block.
			if (!cfg.Multi)
			{
				NbMeasurements++;
				// Standard single-channel row: columns A to D take fields 0, 1, 3 and 15, and
				// column E is field5 × (field10 − field11) / field7, so 100, 2.5, 0.5 and 4 give
				// 100 × 2 / 4 = 50.
				if (cfg.Verbosity == ExportVerbosity.Standard)
				{
					ws.Cells[row, 1].Value = tsub[0];
					ws.Cells[row, 2].Value = double.Parse(tsub[1], CultureInfo.InvariantCulture);
					ws.Cells[row, 3].Value = double.Parse(tsub[3], CultureInfo.InvariantCulture);
					ws.Cells[row, 4].Value = double.Parse(tsub[15], CultureInfo.InvariantCulture);
					ws.Cells[row, 5].Value = double.Parse(tsub[5], CultureInfo.InvariantCulture) *
					((double.Parse(tsub[10], CultureInfo.InvariantCulture) -
					  double.Parse(tsub[11], CultureInfo.InvariantCulture)) /
					(double.Parse(tsub[7], CultureInfo.InvariantCulture)));
					ws.Cells[row, 5].Style.Numberformat.Format = "0.00";
					return;
				}

				// Extended single-channel row copies every field, as a double when it parses as an
				// invariant float and as an empty cell otherwise.
				ws.Cells[row, 1].Value = tsub[0];
				// all outher columns
				for (int j = 1; j < tsub.Length; j++)
				{
					double testvalue;
					if (!double.TryParse(tsub[j], System.Globalization.NumberStyles.Float,
						CultureInfo.InvariantCulture, out testvalue))
					{
						double testvalue1;
						if (double.TryParse(tsub[j], System.Globalization.NumberStyles.Float,
							CultureInfo.InvariantCulture, out testvalue1))
						{
							ws.Cells[row, j + 1].Value = testvalue1;
						}
						else
						{
							ws.Cells[row, j + 1].Value = string.Empty;
						}
						continue;
					}

					ws.Cells[row, j + 1].Value = testvalue;
				}

				string TheRow = row.ToString();
				// Columns R to U hold Excel formulas so they recalculate in the sheet: R = E(M −
				// (H + (I − J)))/(K − M), S = R(K − H)/H, and U = S − (R − G)·T·9.81/(H·100). The
				// lowercase "s" works because Excel references ignore case.
				ws.Cells[row, 18].Formula = "=E" + TheRow + "*(M" + TheRow + "-(H" + TheRow + "+(I" +
				TheRow + "-J" + TheRow + ")))/(K" + TheRow + "-M" + TheRow + ")";
				ws.Cells[row, 18].Style.Numberformat.Format = "0.00";
				ws.Cells[row, 19].Formula = "=R" + TheRow + "*(K" + TheRow + "-H" + TheRow + ")/H" + TheRow;
				ws.Cells[row, 19].Style.Numberformat.Format = "0.00";
				// Volume and pipette size are truncated to integers for the liquid_height lookup,
				// so "200.0" looks up as 200.
				int volume = (int)double.Parse(tsub[2], CultureInfo.InvariantCulture);
				int pipette = (int)double.Parse(tsub[1], CultureInfo.InvariantCulture);
				ws.Cells[row, 20].Value = liquid_height(volume, pipette);
				ws.Cells[row, 21].Formula = "=s" + TheRow + "-(R" + TheRow + "-G" + TheRow + ")*T" +
				TheRow + "*9.81/(H" + TheRow + "*100)";
				ws.Cells[row, 21].Style.Numberformat.Format = "0.00";
				return;
			}
			// Multi-channel layout: the same leading columns, with column D taken from field 11
			// instead of 15.
			NbMeasurements++;
			if (cfg.Verbosity == ExportVerbosity.Standard)
			{
				ws.Cells[row, 1].Value = tsub[0];
				ws.Cells[row, 2].Value = double.Parse(tsub[1], CultureInfo.InvariantCulture);
				ws.Cells[row, 3].Value = double.Parse(tsub[3], CultureInfo.InvariantCulture);
				ws.Cells[row, 4].Value = double.Parse(tsub[11], CultureInfo.InvariantCulture);
				// Fields 18 to 25 fill columns E to L, matching the dV1 to dV8 labels written by
				// StoreNormalValues.
				for (int jj = 18, kk = 5; jj != 26; jj++, kk++)
				{
					ws.Cells[row, kk].Value = double.Parse(tsub[jj], CultureInfo.InvariantCulture);
				}
				return;
			}

			// Extended multi-channel row: fields containing any digit are parsed as invariant
			// numbers, and others are kept as text.
			ws.Cells[row, 1].Value = tsub[0];
			// all outher columns
			for (int j = 1; j < tsub.Length; j++)
			{
				if (tsub[j].Any(char.IsDigit))
				{
					ws.Cells[row, j + 1].Value = double.Parse(tsub[j], CultureInfo.InvariantCulture);
				}
				else
				{
					ws.Cells[row, j + 1].Value = tsub[j];
				}
			}

			// The computed columns move to AS through AV and use the same formulas as R through U
			// in the single-channel layout.
			string theRow = row.ToString();
			ws.Cells[row, 45].Formula = "=E" + theRow + "*(M" + theRow + "-(H" + theRow + "+(I" +
			theRow + "-J" + theRow + ")))/(K" + theRow + "-M" + theRow + ")";
			ws.Cells[row, 46].Formula = "=AS" + theRow + "*(K" + theRow + "-H" + theRow + ")/H" + theRow;
			int nominalVolume = (int)double.Parse(tsub[2], CultureInfo.InvariantCulture);
			int pipetteSize = (int)double.Parse(tsub[1], CultureInfo.InvariantCulture);
			ws.Cells[row, 47].Value = liquid_height(nominalVolume, pipetteSize);
			ws.Cells[row, 48].Formula = "=AT" + theRow + "-(AS" + theRow + "-G" + theRow + ")*AU" +
			theRow + "*9.81/(H" + theRow + "*100)";
		}

		/// <summary>
		/// Writes the PipetteID line's tab fields across the current row, then labels the four
		/// computed columns from R (18) or, for multi-channel, AS (45). The out values end at 22 or
		/// 49 and the split fields, and ProcessLine discards both.
		/// </summary>
		void StoreAllValues(ExcelWorksheet ws, ExportConfig cfg, out int i, out string[] tsub)
		{
			tsub = PipetteID.Split('\t');
			for (i = 0; i < tsub.Length; i++)
			{
				ws.Cells[row, i + 1].Value = tsub[i];
			}

			i = 18;
			if (cfg.Multi)
			{
				i = 45;
			}

			ws.Cells[row, i++].Value = "Vo";
			ws.Cells[row, i++].Value = "dVAir";
			ws.Cells[row, i++].Value = "LH";
			ws.Cells[row, i++].Value = "dV*";
		}

		/// <summary>
		/// Writes the Standard label row: col5 in column E for single-channel, or dV1 to dV8 in
		/// columns E to L for multi-channel.
		/// </summary>
		void StoreNormalValues(ExcelWorksheet ws, ExportConfig cfg, string col5)
		{
			ws.Cells[row, 1].Value = "Pipette-ID";
			ws.Cells[row, 2].Value = "VCal";
			ws.Cells[row, 3].Value = "oC";
			ws.Cells[row, 4].Value = "dV";
			if (!cfg.Multi)
			{
				ws.Cells[row, 5].Value = col5;
			}
			else
			{
				for (int i = 1; i != 9; i++)
				{
					ws.Cells[row, i + 4].Value = "dV" + i;
				}
			}
		}
		/// <summary>
		/// Returns false for lines that only update state or are ignored, and true for data lines.
		/// Checks run in order, so a line containing both "Date" and "PipetteID" is taken as a Date
		/// line, which also resets NbMeasurements.
		/// </summary>
		bool ProcessHeaderLine(string line, ExcelWorksheet ws)
		{
			int size = 0;
			if (line.Length <= 2 || line.Contains("Last"))
			{
				return false;	 // break out of callback function
			}
			if (line.Contains("Customer") || line.Contains("Log"))
			{
				return false;
			}
			else if (line.Contains("File Size"))
			{
				size = int.Parse(line.Split('=')[1]);
				return false;
			}
			else if (line.Contains("Date"))
			{
				Date = line;
				NbMeasurements = 0;
				return false;
			}
			else if (line.Contains("PipetteID"))
			{
				PipetteID = line;
				return false;
			}
			else if (line.Contains("Skip"))
			{
				// A Skip line deletes the row at the current position and moves row up, once after
				// a measurement and three times when none came since the last Date line.
				if (NbMeasurements >= 1 && row >= 1)
				{
					ws.DeleteRow(row--);
				}
				else
				{
					ws.DeleteRow(row--); 
					ws.DeleteRow(row--);
					ws.DeleteRow(row--);
				}

				return false;
			}
			if (PipetteID == null)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Points ws at the sheet for Name: a placeholder "Sheet1" is renamed and taken, an
		/// existing sheet with that name is reused, and otherwise a new sheet is added. Reuse by
		/// name lets a pipette that appears again append to its earlier sheet.
		/// </summary>
		void ExcelWs(string Name, ExcelPackage wb, ref ExcelWorksheet ws)
		{
			foreach (ExcelWorksheet xlWs in wb.Workbook.Worksheets)
			{
				if (xlWs.Name == "Sheet1")
				{
					xlWs.Name = Name;
					ws = xlWs;
					return;
				}

				if (xlWs.Name.Equals(Name))
				{
					ws = xlWs;
					return;
				}
			}
			ws = wb.Workbook.Worksheets.Add("1");
			ws.Name = Name;
		}

		/// <summary>
		/// Looks up a liquid height in mm from the pipette's nominal size and the test volume.
		/// Full, half and tenth volume each have a fixed value; for example, size 200 gives 40, 25
		/// and 12 for volumes 200, 100 and 20. An unknown size returns 1, and other volumes on a
		/// known size fall through to the last line.
		/// </summary>
		double liquid_height(int Volume, int Pipette)
		{
			int nominalHeight = 50;
			switch (Pipette)
			{
				case 1000:
					if (Volume == Pipette)
					{
						return nominalHeight; //mm
					}
					if (Volume == Pipette / 2)
					{
						return 32; //mm
					}
					if (Volume == Pipette / 10)
					{
						return 13; //mm
					}

					break;
				case 300:
					nominalHeight = 42; //mm
					if (Volume == Pipette)
					{
						return nominalHeight;
					}
					if (Volume == Pipette / 2)
					{
						return 29; //mm
					}
					if (Volume == Pipette / 10)
					{
						return 12; //mm
					}

					break;
				case 200:
					nominalHeight = 40; //mm
					if (Volume == Pipette)
					{
						return nominalHeight;
					}
					if (Volume == Pipette / 2)
					{
						return 25; //mm
					}
					if (Volume == Pipette / 10)
					{
						return 12; //mm
					}

					break;
				case 100:
					nominalHeight = 29; //mm
					if (Volume == Pipette)
					{
						return nominalHeight;
					}
					if (Volume == Pipette / 2)
					{
						return 18; //mm
					}
					if (Volume == Pipette / 10)
					{
						return 7; //mm
					}

					break;
				// Pipette / 2 and Pipette / 10 are integer divisions, so this size matches volumes
				// 10 and 2.
				case 20:
					nominalHeight = 22; //mm
					if (Volume == Pipette)
					{
						return nominalHeight;
					}
					if (Volume == Pipette / 2)
					{
						return 11; //mm
					}
					if (Volume == Pipette / 10)
					{
						return 3; //mm
					}

					break;
				case 50:
					nominalHeight = 22; //mm
					if (Volume == Pipette)
					{
						return nominalHeight;
					}
					if (Volume == Pipette / 2)
					{
						return 11; //mm
					}
					if (Volume == Pipette / 10)
					{
						return 3;  //mm
					}

					break;
				case 10:
					nominalHeight = 22; //mm
					if (Volume == Pipette)
					{
						return nominalHeight;
					}
					if (Volume == Pipette / 2)
					{
						return 11; //mm
					}
					if (Volume == Pipette / 10)
					{
						return 3; //mm
					}

					break;
				default:
					return 1;
			}

			return nominalHeight * (int)Math.Sqrt(Volume / Pipette);
		}

		private void MainForm_Load(object sender, EventArgs e)
		{
		}


		/// <summary>
		/// Same path as the connected branch of csMainButton_Click: refresh the options from the
		/// controls, then export.
		/// </summary>
		private void btnExport_Click(object sender, EventArgs e)
		{
			exportConfig.Verbosity = rbExportStandard.Checked ? ExportVerbosity.Standard : ExportVerbosity.Extended;
			exportConfig.ClearMemory = cbClearMemory.Checked;

			if (atmosProtocol == null) {
				DisplayError("Atmos protocol is not initialized. Probably an error when connectiing to the serial por");
				return;
			}

			ExcelExport();
        }
		private Image ByteArrayToImage(byte[] byteArray)
		{
			// The image reads from its stream for as long as it lives, so the stream stays open.
			return Image.FromStream(new MemoryStream(byteArray));
		}

		/// <summary>
		/// Opens the last exported file through the shell, so the system's handler for the file
		/// type is used; a failure is shown in a message box.
		/// </summary>
		private void btnOpenFile_Click(object sender, EventArgs e)
		{
			if(exportFilePath == string.Empty)
			{
				MessageBox.Show("No file to open. Please export first.", "Error", 
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			try
			{
				Process.Start(new ProcessStartInfo
                {
                    FileName = exportFilePath,
                    UseShellExecute = true
                });
			}
			catch (Exception ex)
			{
                MessageBox.Show($"Failed to open file: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		#region "Designer"
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources =
				new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.btnMainButton = new System.Windows.Forms.Button();
			this.gbExportType = new System.Windows.Forms.GroupBox();
			this.rbExportExtended = new System.Windows.Forms.RadioButton();
			this.rbExportStandard = new System.Windows.Forms.RadioButton();
			this.cbClearMemory = new System.Windows.Forms.CheckBox();
			this.statusStrip = new System.Windows.Forms.StatusStrip();
			this.lblStatus1 = new System.Windows.Forms.ToolStripStatusLabel();
			this.tbAtmosInfo = new System.Windows.Forms.TextBox();
			this.btnExport = new System.Windows.Forms.Button();
			this.lblAtmosInfo = new System.Windows.Forms.Label();
			this.panelConnect = new System.Windows.Forms.Panel();
			this.panelDownload = new System.Windows.Forms.Panel();
			this.panelExported = new System.Windows.Forms.Panel();
			this.btnOpenFile = new System.Windows.Forms.Button();
			this.tbExportedFile = new System.Windows.Forms.TextBox();
			this.lblExported = new System.Windows.Forms.Label();
			this.gbExportType.SuspendLayout();
			this.statusStrip.SuspendLayout();
			this.panelConnect.SuspendLayout();
			this.panelDownload.SuspendLayout();
			this.panelExported.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnMainButton
			// 
			this.btnMainButton.Location = new System.Drawing.Point(30, 23);
			this.btnMainButton.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			this.btnMainButton.Name = "btnMainButton";
			this.btnMainButton.Size = new System.Drawing.Size(161, 44);
			this.btnMainButton.TabIndex = 0;
			this.btnMainButton.Text = "Connect Atmos";
			this.btnMainButton.UseVisualStyleBackColor = true;
			this.btnMainButton.Click += new System.EventHandler(this.csMainButton_Click);
			// 
			// gbExportType
			// 
			this.gbExportType.Controls.Add(this.rbExportExtended);
			this.gbExportType.Controls.Add(this.rbExportStandard);
			this.gbExportType.Location = new System.Drawing.Point(18, 104);
			this.gbExportType.Name = "gbExportType";
			this.gbExportType.Size = new System.Drawing.Size(161, 87);
			this.gbExportType.TabIndex = 1;
			this.gbExportType.TabStop = false;
			this.gbExportType.Text = "Export Type";
			// 
			// rbExportExtended
			// 
			this.rbExportExtended.AutoSize = true;
			this.rbExportExtended.Location = new System.Drawing.Point(30, 54);
			this.rbExportExtended.Name = "rbExportExtended";
			this.rbExportExtended.Size = new System.Drawing.Size(73, 19);
			this.rbExportExtended.TabIndex = 1;
			this.rbExportExtended.TabStop = true;
			this.rbExportExtended.Text = "Extended";
			this.rbExportExtended.UseVisualStyleBackColor = true;
			// 
			// rbExportStandard
			// 
			this.rbExportStandard.AutoSize = true;
			this.rbExportStandard.Location = new System.Drawing.Point(30, 26);
			this.rbExportStandard.Name = "rbExportStandard";
			this.rbExportStandard.Size = new System.Drawing.Size(72, 19);
			this.rbExportStandard.TabIndex = 0;
			this.rbExportStandard.TabStop = true;
			this.rbExportStandard.Text = "Standard";
			this.rbExportStandard.UseVisualStyleBackColor = true;
			// 
			// cbClearMemory
			// 
			this.cbClearMemory.AutoSize = true;
			this.cbClearMemory.Location = new System.Drawing.Point(48, 197);
			this.cbClearMemory.Name = "cbClearMemory";
			this.cbClearMemory.Size = new System.Drawing.Size(101, 19);
			this.cbClearMemory.TabIndex = 2;
			this.cbClearMemory.Text = "Clear Memory";
			this.cbClearMemory.UseVisualStyleBackColor = true;
			// 
			// statusStrip
			// 
			this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.lblStatus1});
			this.statusStrip.Location = new System.Drawing.Point(0, 401);
			this.statusStrip.Name = "statusStrip";
			this.statusStrip.Size = new System.Drawing.Size(567, 22);
			this.statusStrip.SizingGrip = false;
			this.statusStrip.TabIndex = 5;
			this.statusStrip.Text = "statusStrip1";
			// 
			// lblStatus1
			// 
			this.lblStatus1.Name = "lblStatus1";
			this.lblStatus1.Size = new System.Drawing.Size(54, 17);
			this.lblStatus1.Text = "Error text";
			// 
			// tbAtmosInfo
			// 
			this.tbAtmosInfo.BackColor = System.Drawing.SystemColors.Window;
			this.tbAtmosInfo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.tbAtmosInfo.Enabled = false;
			this.tbAtmosInfo.Location = new System.Drawing.Point(30, 127);
			this.tbAtmosInfo.Multiline = true;
			this.tbAtmosInfo.Name = "tbAtmosInfo";
			this.tbAtmosInfo.ReadOnly = true;
			this.tbAtmosInfo.Size = new System.Drawing.Size(161, 91);
			this.tbAtmosInfo.TabIndex = 6;
			this.tbAtmosInfo.TabStop = false;
			// 
			// btnExport
			// 
			this.btnExport.Location = new System.Drawing.Point(18, 23);
			this.btnExport.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			this.btnExport.Name = "btnExport";
			this.btnExport.Size = new System.Drawing.Size(161, 44);
			this.btnExport.TabIndex = 7;
			this.btnExport.Text = "Download and Export";
			this.btnExport.UseVisualStyleBackColor = true;
			this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
			// 
			// lblAtmosInfo
			// 
			this.lblAtmosInfo.AutoSize = true;
			this.lblAtmosInfo.Location = new System.Drawing.Point(30, 109);
			this.lblAtmosInfo.Name = "lblAtmosInfo";
			this.lblAtmosInfo.Size = new System.Drawing.Size(66, 15);
			this.lblAtmosInfo.TabIndex = 8;
			this.lblAtmosInfo.Text = "Atmos Info";
			// 
			// panelConnect
			// 
			this.panelConnect.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panelConnect.Controls.Add(this.btnMainButton);
			this.panelConnect.Controls.Add(this.lblAtmosInfo);
			this.panelConnect.Controls.Add(this.tbAtmosInfo);
			this.panelConnect.Location = new System.Drawing.Point(18, 22);
			this.panelConnect.Name = "panelConnect";
			this.panelConnect.Size = new System.Drawing.Size(241, 248);
			this.panelConnect.TabIndex = 9;
			// 
			// panelDownload
			// 
			this.panelDownload.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panelDownload.Controls.Add(this.btnExport);
			this.panelDownload.Controls.Add(this.gbExportType);
			this.panelDownload.Controls.Add(this.cbClearMemory);
			this.panelDownload.Location = new System.Drawing.Point(321, 22);
			this.panelDownload.Name = "panelDownload";
			this.panelDownload.Size = new System.Drawing.Size(209, 248);
			this.panelDownload.TabIndex = 10;
			// 
			// panelExported
			// 
			this.panelExported.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panelExported.Controls.Add(this.btnOpenFile);
			this.panelExported.Controls.Add(this.tbExportedFile);
			this.panelExported.Controls.Add(this.lblExported);
			this.panelExported.Location = new System.Drawing.Point(18, 291);
			this.panelExported.Name = "panelExported";
			this.panelExported.Size = new System.Drawing.Size(512, 83);
			this.panelExported.TabIndex = 11;
			// 
			// btnOpenFile
			// 
			this.btnOpenFile.Location = new System.Drawing.Point(407, 40);
			this.btnOpenFile.Name = "btnOpenFile";
			this.btnOpenFile.Size = new System.Drawing.Size(75, 23);
			this.btnOpenFile.TabIndex = 2;
			this.btnOpenFile.Text = "Open";
			this.btnOpenFile.UseVisualStyleBackColor = true;
			this.btnOpenFile.Click += new System.EventHandler(this.btnOpenFile_Click);
			// 
			// tbExportedFile
			// 
			this.tbExportedFile.Location = new System.Drawing.Point(30, 40);
			this.tbExportedFile.Name = "tbExportedFile";
			this.tbExportedFile.ReadOnly = true;
			this.tbExportedFile.Size = new System.Drawing.Size(371, 23);
			this.tbExportedFile.TabIndex = 1;
			// 
			// lblExported
			// 
			this.lblExported.AutoSize = true;
			this.lblExported.Location = new System.Drawing.Point(30, 22);
			this.lblExported.Name = "lblExported";
			this.lblExported.Size = new System.Drawing.Size(77, 15);
			this.lblExported.TabIndex = 0;
			this.lblExported.Text = "Exported File:";
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(567, 423);
			this.Controls.Add(this.panelExported);
			this.Controls.Add(this.panelDownload);
			this.Controls.Add(this.panelConnect);
			this.Controls.Add(this.statusStrip);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			this.Name = "MainForm";
			this.Text = "Form1";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.gbExportType.ResumeLayout(false);
			this.gbExportType.PerformLayout();
			this.statusStrip.ResumeLayout(false);
			this.statusStrip.PerformLayout();
			this.panelConnect.ResumeLayout(false);
			this.panelConnect.PerformLayout();
			this.panelDownload.ResumeLayout(false);
			this.panelDownload.PerformLayout();
			this.panelExported.ResumeLayout(false);
			this.panelExported.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
        System.ComponentModel.IContainer components;
        Button btnMainButton;
		GroupBox gbExportType;
		RadioButton rbExportExtended;
		RadioButton rbExportStandard;
		CheckBox cbClearMemory;
		StatusStrip statusStrip;
		ToolStripStatusLabel lblStatus1;
		TextBox tbAtmosInfo;
		Button btnExport;
		Label lblAtmosInfo;
        Panel panelConnect;
		Panel panelDownload;
		Panel panelExported;
		Button btnOpenFile;
		TextBox tbExportedFile;
		Label lblExported;
		#endregion
	}
}
