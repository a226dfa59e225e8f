/*
 * Drives MainForm's export through reflection against the device script loaded with a memory file,
 * then opens the saved workbook with EPPlus and checks sheet names, headers, values, formulas and
 * row counts. The tests cover standard and extended layouts for single- and multi-channel
 * instruments, the spacing between blocks, Skip lines, the command order when memory is cleared,
 * and the liquid height table.
 */
using System.IO;
using System.Windows.Forms;
using OfficeOpenXml;
using Xunit;
using static Read_Atmos.Tests.MainFormTests;

namespace Read_Atmos.Tests
{
    public class ExportTests
    {
        private const string Date = "Date\t12-12-2026\t09:30";
        private const string Labels = "PipetteID\tSize\tVnom\toC";

        /// <summary>
        /// A measurement line whose field i holds the number i from field 3 on: 17 fields
        /// single-channel, 26 multi-channel.
        /// </summary>
        private static string Measurement(string id, int size, int volume, int fields = 17) =>
            string.Join("\t", new[] { id, size.ToString(), volume.ToString() }
                .Concat(Enumerable.Range(3, fields - 3).Select(i => i.ToString())));

        /// <summary>
        /// Returns the path of a new temporary file holding the lines, which the tests pass to the
        /// device script with --memory.
        /// </summary>
        private static string MemoryFile(params string[] lines)
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Runs the download as "Download and Export" does once the file dialog has given a path,
        /// and reads the saved workbook back.
        /// </summary>
        private static ExcelPackage Export(MainForm form, ExportVerbosity verbosity, bool clearMemory = false)
        {
            // A fresh name on each call keeps two exports in one test from writing to the same
            // workbook.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            // Changes the form's own ExportConfig; both fields are set on every call, so nothing
            // from an earlier export carries over.
            var cfg = Field<ExportConfig>(form, "exportConfig");
            cfg.Verbosity = verbosity;
            cfg.ClearMemory = clearMemory;
            // Calls the private ExportData directly with the path, bypassing the save dialog; the
            // caller disposes the returned package.
            Call(form, "ExportData", path, cfg);
            return new ExcelPackage(new FileInfo(path));
        }

        /// <summary>
        /// The device and the form are disposed when this returns, but the workbook file stays on
        /// disk, so the returned package can still read it.
        /// </summary>
        private static ExcelPackage Download(ExportVerbosity verbosity, string option, params string[] memory)
        {
            using var device = new AtmosDevice($"{option} --memory {MemoryFile(memory)}");
            using var form = Connect();
            return Export(form, verbosity);
        }

        /// <summary>
        /// Reads columns from through to inclusive of one row; for example, from 1 to 5 gives the
        /// five values in A to E.
        /// </summary>
        private static object[] Row(ExcelWorksheet ws, int row, int from, int to) =>
            Enumerable.Range(from, to - from + 1).Select(c => ws.Cells[row, c].Value).ToArray();

        [Fact]
        public void StandardExportWritesSheetPerPipetteAndShowsTheFile()
        {
            // The Customer, Log and File Size lines come before Date and add no rows, as the row
            // count of 4 below shows.
            var memory = new[] { "Customer\tLab", "Log\t1", "File Size=100", Date, Labels,
                Measurement("P7", 200, 200), Measurement("P7", 200, 100) };
            using var device = new AtmosDevice("--memory " + MemoryFile(memory));
            using var form = Connect();
            using var package = Export(form, ExportVerbosity.Standard);

            var ws = Assert.Single(package.Workbook.Worksheets);
            Assert.Equal("200  ID  P7", ws.Name);
            Assert.Equal(new object[] { "Date", "12-12-2026", "09:30" }, Row(ws, 1, 1, 3));
            Assert.Equal(new object[] { "Pipette-ID", "VCal", "oC", "dV", "Leak %" }, Row(ws, 2, 1, 5));
            // Because field i holds i, each expected value names its source field: oC is field 3,
            // dV is field 15, and Leak % is computed from fields 5, 10, 11 and 7.
            Assert.Equal(new object[] { "P7", 200.0, 3.0, 15.0, 5 * ((10.0 - 11) / 7) }, Row(ws, 3, 1, 5));
            Assert.Equal("P7", ws.Cells[4, 1].Value);
            Assert.Equal(4, ws.Dimension.End.Row);
            Assert.Equal(package.File.FullName, Field<TextBox>(form, "tbExportedFile").Text);
            Assert.True(Field<Button>(form, "btnOpenFile").Enabled);
            // Each line counts with the CR that ends it; "End Data" counts too.
            var bytes = memory.Sum(line => line.Length + 1) + "End Data\r".Length;
            Assert.Equal($"End of Atmos data reached. Read {bytes} bytes", Status(form));
        }

        [Fact]
        public void ExtendedSingleChannelWritesEveryFieldAndTheFormulas()
        {
            using var package = Download(ExportVerbosity.Extended, "", Date, Labels, Measurement("P7", 200, 100));

            var ws = package.Workbook.Worksheets[0];
            // Extended mode copies the labels line as the header row, so column E is empty because
            // Labels has only four names.
            Assert.Equal(new object?[] { "PipetteID", "Size", "Vnom", "oC", null }, Row(ws, 2, 1, 5));
            Assert.Equal(new object[] { "Vo", "dVAir", "LH", "dV*" }, Row(ws, 2, 18, 21));
            Assert.Equal(new object[] { "P7", 200.0, 100.0, 3.0 }, Row(ws, 3, 1, 4));
            // Column 17 holds field 16, the last of the 17 fields.
            Assert.Equal(16.0, ws.Cells[3, 17].Value);
            Assert.Equal("E3*(M3-(H3+(I3-J3)))/(K3-M3)", ws.Cells["R3"].Formula);
            Assert.Equal("R3*(K3-H3)/H3", ws.Cells["S3"].Formula);
            // LH is a value, not a formula: 25 is the liquid height for 100 in a 200 pipette, as
            // in the table test below.
            Assert.Equal(25.0, ws.Cells["T3"].Value);
            Assert.Equal("s3-(R3-G3)*T3*9.81/(H3*100)", ws.Cells["U3"].Formula);
        }

        [Fact]
        public void MultiChannelExportsUseTheWiderLayout()
        {
            // 26 fields, so the last one holds 25.
            var measurement = Measurement("P8", 300, 300, 26);
            using (var package = Download(ExportVerbosity.Standard, "--multi", Date, Labels, measurement))
            {
                var ws = package.Workbook.Worksheets[0];
                Assert.Equal(new object[] { "Pipette-ID", "VCal", "oC", "dV", "dV1", "dV8" },
                    Row(ws, 2, 1, 5).Concat(Row(ws, 2, 12, 12)));
                // In the multi-channel standard layout, dV comes from field 11 and dV1 to dV8 come
                // from fields 18 to 25.
                Assert.Equal(new object[] { "P8", 300.0, 3.0, 11.0, 18.0, 19.0, 20.0, 21.0, 22.0, 23.0, 24.0, 25.0 },
                    Row(ws, 3, 1, 12));
            }
            using (var package = Download(ExportVerbosity.Extended, "--multi", Date, Labels, measurement))
            {
                var ws = package.Workbook.Worksheets[0];
                // With 26 raw fields, the computed columns move from R–U out to columns 45–48
                // (AS–AV).
                Assert.Equal(new object[] { "Vo", "dVAir", "LH", "dV*" }, Row(ws, 2, 45, 48));
                Assert.Equal(25.0, ws.Cells[3, 26].Value);
                Assert.Equal("E3*(M3-(H3+(I3-J3)))/(K3-M3)", ws.Cells["AS3"].Formula);
                Assert.Equal("AS3*(K3-H3)/H3", ws.Cells["AT3"].Formula);
                // 42 is the liquid height for 300 in a 300 pipette.
                Assert.Equal(42.0, ws.Cells["AU3"].Value);
                Assert.Equal("AT3-(AS3-G3)*AU3*9.81/(H3*100)", ws.Cells["AV3"].Formula);
            }
        }

        [Fact]
        public void SecondBlockFollowsAfterTwoEmptyRowsAndSkipRemovesRows()
        {
            // Row 4 is blank, so the Skip after the second measurement leaves only the first
            // measurement in this block.
            using (var package = Download(ExportVerbosity.Standard, "", Date, Labels, Measurement("P7", 200, 200),
                Measurement("P7", 200, 100), "Skip", "Date	13-12-2026", Labels, Measurement("P7", 200, 20)))
            {
                var ws = Assert.Single(package.Workbook.Worksheets);
                Assert.Equal(200.0, ws.Cells[3, 2].Value);
                Assert.Equal(new object?[] { null, null }, Row(ws, 4, 1, 1).Concat(Row(ws, 5, 1, 1)));
                Assert.Equal("13-12-2026", ws.Cells[6, 2].Value);
                Assert.Equal("Pipette-ID", ws.Cells[7, 1].Value);
                // The second block begins after the two blank rows: its date is in row 6, its
                // header in row 7 and its single measurement in row 8.
                Assert.Equal(8, ws.Dimension.End.Row);
            }
            // A Skip before any measurement of its block removes the last three rows.
            using (var package = Download(ExportVerbosity.Standard, "", Date, Labels, Measurement("P7", 200, 200),
                Measurement("P7", 200, 100), Measurement("P7", 200, 20), "Date	13-12-2026", "Skip"))
            {
                Assert.Equal(2, package.Workbook.Worksheets[0].Dimension.End.Row);
            }
        }

        [Fact]
        public void ClearMemoryFollowsTheDataAndTheClockIsSetLast()
        {
            using var device = new AtmosDevice("--memory " + MemoryFile(Date, Labels, Measurement("P7", 200, 200)));
            using var form = Connect();
            var now = DateTime.Now;
            Export(form, ExportVerbosity.Standard, clearMemory: true).Dispose();

            // The device echoes every command it receives: with ClearMemory set, w and the
            // password follow the data reads, and the clock command d comes last.
            Assert.Equal(new[] { "i", "k", "@", "@", "@", "w", "p DEVICE_PASSWORD" }, device.Commands.Take(7));
            // The date is taken before the export, and only the prefix up to the weekday number is
            // compared because the time part follows it.
            Assert.StartsWith($"d {now.Day}-{now.Month}-{now.Year}-{(int)now.DayOfWeek}-", device.Commands[7]);
            using var second = Export(form, ExportVerbosity.Standard);
            // After the memory is cleared, a second download still makes a sheet, but it has no
            // cells.
            Assert.Null(Assert.Single(second.Workbook.Worksheets).Dimension);
        }

        [Fact]
        public void LiquidHeightFollowsItsTable()
        {
            using var form = new MainForm();
            // For each pipette size, the table covers 100%, 50% and 10% of nominal volume; the
            // last row checks sizes and volumes that fall outside those points.
            var cases = new[]
            {
                (1000, 1000, 50.0), (500, 1000, 32.0), (100, 1000, 13.0),
                (300, 300, 42.0), (150, 300, 29.0), (30, 300, 12.0),
                (200, 200, 40.0), (100, 200, 25.0), (20, 200, 12.0),
                (100, 100, 29.0), (50, 100, 18.0), (10, 100, 7.0),
                (50, 50, 22.0), (25, 50, 11.0), (5, 50, 3.0),
                (20, 20, 22.0), (10, 20, 11.0), (2, 20, 3.0),
                (10, 10, 22.0), (5, 10, 11.0), (1, 10, 3.0),
                (100, 5000, 1.0), (150, 200, 0.0), (2000, 1000, 50.0), (900, 100, 87.0),
            };
            foreach (var (volume, pipette, height) in cases)
            {
                // Comparing whole tuples makes a failure report which volume and pipette pair gave
                // the wrong height.
                Assert.Equal((volume, pipette, height), (volume, pipette, (double)Call(form, "liquid_height", volume, pipette)));
            }
        }
    }
}
