/*
 * Reads a pipe-delimited control file and takes four settings from its first complete line: a SQL
 * Server connection string, a fixed-width journal file, a status output file and a company code.
 * Each journal line becomes a debit row and a credit row in a DataTable, which is passed as a
 * table-valued parameter to one stored procedure. The procedure's output parameters are then
 * written to the console and to the status file. Main stores the last command-line argument in a
 * shared static field before calling writeToSP, which reads it, and every step appends progress
 * and parsed values to a fixed log file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Globalization;

namespace TestApp_UDTT
{
    class Program
    {
        /// <summary>
        /// Carries the control-file path from Main to writeToSP. It stays empty when no argument is
        /// given, and writeToSP then falls back to its default path.
        /// </summary>
        public static class Globals
        {
            public static string stringcommand = "";
        }

        /// <summary>
        /// Runs the job in order: resolve and read the control file, define the table schema, parse
        /// the journal, then call the procedure. Control-file failures are logged and end the
        /// method quietly. Exceptions while reading the journal are not caught here and leave the
        /// method. Only the database step catches errors and reports them into the status file.
        /// </summary>
        static void writeToSP()
        {
            System.Console.WriteLine("*** START OF PROCESSING ***");

            // Prepare DataTable for TVP (memory)
            DataTable tTable = new DataTable();

            // Defaults for settings (will be overridden from control file)
            string chvConnectionString = "";
            // These stay empty strings unless the control file has at least one line with four or
            // more '|'-separated values.
            string chvJournalPath = "";
            string chvOutfileFilePath = "";
            string inco = "";

            // Logging
            string infile = "d:\\payday\\datafiles\\bcxsql_error_Line.csv";
            // infile is the progress log that every step appends to. sFile is the control-file
            // path, kept only when no argument was given.
            string sFile = "d:\\payday\\datafiles\\bcxsqlinfile.csv";

            if (Globals.stringcommand == "")
            {
                Console.WriteLine("No Parameters");
            }
            else
            {
                sFile = Globals.stringcommand;
            }

            System.IO.File.AppendAllText(infile, "1. Receive Commands from PayDay: " + Environment.NewLine);

            // Whitespace is trimmed first and quotes second, so an argument such as ` "ctl.txt" `
            // becomes ctl.txt, while a space inside the quotes, as in `" ctl.txt"`, is kept.
            sFile = sFile?.Trim().Trim('"');
            System.IO.File.AppendAllText(infile, $"1a. Opening control file (raw): '{sFile}'" + Environment.NewLine);

            if (string.IsNullOrEmpty(sFile))
            {
                System.IO.File.AppendAllText(infile, "ERROR: Control filename is empty." + Environment.NewLine);
                return;
            }

            // Both early returns happen before the output path is known, so they leave only log
            // lines and no status file.
            if (!System.IO.File.Exists(sFile))
            {
                System.IO.File.AppendAllText(infile, "ERROR: Control file not found: " + sFile + Environment.NewLine);
                return;
            }

            try
            {
                // FileShare.ReadWrite lets the control file be opened while another process still
                // holds it open for writing. ASCII decoding turns any byte above 127 into '?'.
                using (FileStream ctrlFs = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader srCtrl = new StreamReader(ctrlFs, Encoding.ASCII))
                {
                    // Each accepted line is appended to these four lists, but the settings are
                    // always read from index 0. The first line with four values therefore decides
                    // them, and later lines are only logged. Example: lines 'A|B|C|D' then
                    // 'E|F|G|H' leave the journal path as B.
                    var rXX1 = new List<string>();
                    var rXX2 = new List<string>();
                    var rXX3 = new List<string>();
                    var rXX4 = new List<string>();

                    while (!srCtrl.EndOfStream)
                    {
                        var lineText = srCtrl.ReadLine();
                        if (lineText == null)
                        {
                            System.IO.File.AppendAllText(infile, "WARN: Null line read from control file." + Environment.NewLine);
                            break;
                        }

                        // Control file is expected to contain at least 4 values separated by '|'
                        var parts = lineText.Split('|');
                        // Split keeps empty fields, so 'a||c|d' counts as four values with an
                        // empty journal path. Values beyond the fourth are ignored.
                        if (parts.Length < 4)
                        {
                            System.IO.File.AppendAllText(infile, $"WARN: Control file line has fewer than 4 values: '{lineText}'" + Environment.NewLine);
                            continue;
                        }

                        // Maintain list entries to preserve original mechanism (index 0 will be used later)
                        rXX1.Add(parts[0]); System.IO.File.AppendAllText(infile, "2. Received Command: [connection string hidden]" + Environment.NewLine);
                        rXX2.Add(parts[1]); System.IO.File.AppendAllText(infile, "3. Received Command: " + parts[1] + Environment.NewLine);
                        rXX3.Add(parts[2]); System.IO.File.AppendAllText(infile, "4. Received Command: " + parts[2] + Environment.NewLine);
                        rXX4.Add(parts[3]); System.IO.File.AppendAllText(infile, "5. Received Command: " + parts[3] + Environment.NewLine);

                        chvConnectionString = rXX1[0]; System.IO.File.AppendAllText(infile, "6. Connection String: [hidden]" + Environment.NewLine);
                        chvJournalPath = rXX2[0]; System.IO.File.AppendAllText(infile, "7. Journal Path: " + chvJournalPath + Environment.NewLine);
                        chvOutfileFilePath = rXX3[0]; System.IO.File.AppendAllText(infile, "7. Output for Screen: " + chvOutfileFilePath + Environment.NewLine);
                        inco = rXX4[0]; System.IO.File.AppendAllText(infile, "8. Co.No.: " + inco + Environment.NewLine);
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access problems and any other read failure end the run here, before the journal
                // or the database is touched.
                System.IO.File.AppendAllText(infile, "ERROR: Access denied when opening control file: " + ex.Message + Environment.NewLine);
                return;
            }
            catch (Exception ex)
            {
                System.IO.File.AppendAllText(infile, "ERROR: Exception opening/reading control file: " + ex.GetType() + " - " + ex.Message + Environment.NewLine);
                return;
            }

            // fill DataTable with transactions
            System.Console.WriteLine("---  Preparing DataTable...");

            System.IO.File.AppendAllText(infile, "9. Clear internal tTable: " + Environment.NewLine);
            tTable.Clear();
            // Column order is the contract with the procedure's table type. A table-valued
            // parameter built from a DataTable is matched to the server type by position, not by
            // name. Reordering or inserting columns therefore needs matching changes to both
            // Rows.Add calls and to the server type. There are 28 columns, and each Rows.Add
            // supplies 28 values in this order.
            System.IO.File.AppendAllText(infile, "10. Add Temporary Columns: " + Environment.NewLine);
            // Step 1. Define the Temporary Table
            // ***********************************
            tTable.Columns.Add("UNIQUE_IDENTIFIER", typeof(Int64));
            tTable.Columns.Add("FINANCIAL_PERIOD", typeof(string));
            tTable.Columns.Add("LEDGER_TRANSACTION_TYPE", typeof(string));
            tTable.Columns.Add("VENDOR_CODE", typeof(string));
            tTable.Columns.Add("JOURNAL_REFERENCE", typeof(string));
            tTable.Columns.Add("JOURNAL_DESCRIPTION_1", typeof(string));
            tTable.Columns.Add("JOURNAL_DESCRIPTION_2", typeof(string));
            tTable.Columns.Add("JOURNAL_DESCRIPTION_3", typeof(string));
            // TRANSACTION_DATE is Int32, so the DataTable converts the eight-character string
            // placed in it when the row is added. Text that does not parse as an integer makes
            // Rows.Add throw.
            tTable.Columns.Add("TRANSACTION_DATE", typeof(Int32));
            tTable.Columns.Add("SCOA_FUNCTION_GUID", typeof(string));
            tTable.Columns.Add("SCOA_FUND_GUID", typeof(string));
            tTable.Columns.Add("SCOA_ITEM_GUID", typeof(string));
            tTable.Columns.Add("SCOA_PROJECT_GUID", typeof(string));
            tTable.Columns.Add("SCOA_COST_GUID", typeof(string));
            tTable.Columns.Add("SCOA_REGION_GUID", typeof(string));
            tTable.Columns.Add("ENTITY_COST_CENTRE_CODE", typeof(string));
            tTable.Columns.Add("ENTITY_SUB_ITEM_CODE", typeof(string));
            tTable.Columns.Add("ENTITY_PROJECT_CODE", typeof(string));
            tTable.Columns.Add("FLEET_UNIT_CODE", typeof(string));
            tTable.Columns.Add("FLEET_EXPENDITURE_INCOME_CODE", typeof(string));
            tTable.Columns.Add("FLEET_READING", typeof(double));
            tTable.Columns.Add("JOB_NUMBER", typeof(string));
            tTable.Columns.Add("JOB_ACTIVITY_CODE", typeof(string));
            tTable.Columns.Add("JOB_CATEGORY_CODE", typeof(string));
            tTable.Columns.Add("QUANTITY", typeof(double));
            tTable.Columns.Add("DEBIT_AMOUNT", typeof(double));
            tTable.Columns.Add("CREDIT_AMOUNT", typeof(double));
            tTable.Columns.Add("REPLACE_WITH_DEFAULT", typeof(Boolean));

            System.IO.File.AppendAllText(infile, "11. Columns created: " + tTable?.Columns?.Count + Environment.NewLine);
            Console.WriteLine("*** PROCESSING JOURNAL ENTRIES ***");

            // Step 2. Add Actual Data to the Temporary Table
            // ***************************************************

            chvJournalPath = chvJournalPath?.Trim().Trim('"');
            // The journal path gets the same whitespace-then-quote trimming as the control path.
            // The output path is used exactly as read.
            System.IO.File.AppendAllText(infile, "12. Add data to temp table: " + chvJournalPath + Environment.NewLine);

            // The output file is emptied before the journal is read, so the status lines and any
            // error written below describe only this run. The journal path is not checked first, so
            // a missing file, or a line shorter than the record, throws and ends the run with the
            // output file left empty.
            File.WriteAllText(chvOutfileFilePath, "");
            // Each line is one fixed-width record and needs at least 615 characters, since the
            // last field starts at 605 and is 10 long.
            using (StreamReader file = new StreamReader(chvJournalPath, Encoding.ASCII))
            {
                System.IO.File.AppendAllText(infile, "12aa. Open jnlfile: " + Environment.NewLine);
                // counter becomes UNIQUE_IDENTIFIER and rises once per row, not once per line, so
                // journal line n yields rows 2n-1 and 2n.
                int counter = 1;
                System.IO.File.AppendAllText(infile, "12a. BeforeReading JNL File lines: " + chvJournalPath + Environment.NewLine);
                while (!file.EndOfStream)
                {
                    string line = file.ReadLine();
                    System.IO.File.AppendAllText(infile, "12ab. Read JNL File lines: " + line + Environment.NewLine);

                    // Parse values based on fixed width columns
                    string col1 = line.Substring(0, 8) + ""; System.IO.File.AppendAllText(infile, "Substring col1: " + col1 + Environment.NewLine);
                    // The first eight characters are also split into two four-character parts,
                    // which build the journal reference below.
                    string col1a = line.Substring(0, 4) + ""; System.IO.File.AppendAllText(infile, "Substring jnlrefyymm: " + col1a + Environment.NewLine);
                    string col1b = line.Substring(4, 4) + ""; System.IO.File.AppendAllText(infile, "Substring jnlrefcnt: " + col1b + Environment.NewLine);
                    // Fields are (start, length) pairs laid end to end: col2 at 8 for 8, col3 at
                    // 16 for 11, then 40-, 10-, 20- and 8-character fields up to col24 at 605 for
                    // 10. The col3 range is read again below as a nine-character whole part and
                    // two-character cents.
                    string col2 = line.Substring(8, 8) + ""; System.IO.File.AppendAllText(infile, "Substring col2: " + col2 + Environment.NewLine);
                    string col3 = line.Substring(16, 11) + ""; System.IO.File.AppendAllText(infile, "Substring col3: " + col3 + Environment.NewLine);
                    string col4 = line.Substring(27, 40) + ""; System.IO.File.AppendAllText(infile, "Substring col4: " + col4 + Environment.NewLine);
                    string col5 = line.Substring(67, 40) + ""; System.IO.File.AppendAllText(infile, "Substring col5: " + col5 + Environment.NewLine);
                    string col6 = line.Substring(107, 40) + ""; System.IO.File.AppendAllText(infile, "Substring col6: " + col6 + Environment.NewLine);
                    string col7 = line.Substring(147, 40) + ""; System.IO.File.AppendAllText(infile, "Substring col7: " + col7 + Environment.NewLine);
                    string col8 = line.Substring(187, 40) + ""; System.IO.File.AppendAllText(infile, "Substring col8: " + col8 + Environment.NewLine);
                    string col9 = line.Substring(227, 40) + ""; System.IO.File.AppendAllText(infile, "Substring col9: " + col9 + Environment.NewLine);
                    string col10 = line.Substring(267, 10) + ""; System.IO.File.AppendAllText(infile, "Substring col10: " + col10 + Environment.NewLine);
                    string col11 = line.Substring(277, 10) + ""; System.IO.File.AppendAllText(infile, "Substring col11: " + col11 + Environment.NewLine);
                    string col12 = line.Substring(287, 20) + ""; System.IO.File.AppendAllText(infile, "Substring col12: " + col12 + Environment.NewLine);
                    string col13 = line.Substring(307, 40) + ""; System.IO.File.AppendAllText(infile, "Substring col13: " + col13 + Environment.NewLine);
                    string col14 = line.Substring(347, 40) + ""; System.IO.File.AppendAllText(infile, "Substring col14: " + col14 + Environment.NewLine);
                    string col15 = line.Substring(387, 40) + ""; System.IO.File.AppendAllText(infile, "Substring col15: " + col15 + Environment.NewLine);
                    string col16 = line.Substring(427, 40) + ""; System.IO.File.AppendAllText(infile, "Substring col16: " + col16 + Environment.NewLine);
                    string col17 = line.Substring(467, 40) + ""; System.IO.File.AppendAllText(infile, "Substring col17: " + col17 + Environment.NewLine);
                    string col18 = line.Substring(507, 40) + ""; System.IO.File.AppendAllText(infile, "Substring col18: " + col18 + Environment.NewLine);
                    string col19 = line.Substring(547, 10) + ""; System.IO.File.AppendAllText(infile, "Substring col19: " + col19 + Environment.NewLine);
                    string col20 = line.Substring(557, 10) + ""; System.IO.File.AppendAllText(infile, "Substring col20: " + col20 + Environment.NewLine);
                    string col21 = line.Substring(567, 20) + ""; System.IO.File.AppendAllText(infile, "Substring col21: " + col21 + Environment.NewLine);
                    string col22 = line.Substring(587, 8) + ""; System.IO.File.AppendAllText(infile, "Substring col22: " + col22 + Environment.NewLine);
                    string col23 = line.Substring(595, 10) + ""; System.IO.File.AppendAllText(infile, "Substring col23: " + col23 + Environment.NewLine);
                    string col24 = line.Substring(605, 10) + ""; System.IO.File.AppendAllText(infile, "Substring col24: " + col24 + Environment.NewLine);
                    // jnlDate is the first six characters of the col2 field and fills
                    // FINANCIAL_PERIOD. The full eight characters of col2 fill TRANSACTION_DATE.
                    string jnlDate = line.Substring(8, 6) + ""; System.IO.File.AppendAllText(infile, "Substring jnlDate: " + jnlDate + Environment.NewLine);

                    // amount parsing and normalization
                    string jnlAmountRand = line.Substring(16, 9) + ""; System.IO.File.AppendAllText(infile, "Substring jnlAmountRand: " + jnlAmountRand + Environment.NewLine);
                    string jnlAmountCents = line.Substring(25, 2) + ""; System.IO.File.AppendAllText(infile, "Substring jnlAmountCents: " + jnlAmountCents + Environment.NewLine);
                    string jnlAmountFull = jnlAmountRand + "." + jnlAmountCents; System.IO.File.AppendAllText(infile, "Substring jnlAmountFull: " + jnlAmountFull + Environment.NewLine);

                    // Trimming lets a space-padded field such as '    12345' + '.' + '67' still
                    // parse.
                    string rawAmount = (jnlAmountFull ?? "").Trim();
                    System.IO.File.AppendAllText(infile, "DEBUG: raw amount before normalize: '" + rawAmount + "'" + Environment.NewLine);

                    // replace comma with dot if needed
                    rawAmount = rawAmount.Replace(',', '.');
                    System.IO.File.AppendAllText(infile, "DEBUG: raw amount after normalize: '" + rawAmount + "'" + Environment.NewLine);

                    double jnlAmount;
                    // Only a leading sign and one decimal point are accepted, under the invariant
                    // culture, so group separators or a trailing sign make parsing fail. On
                    // failure the amount becomes 0.0 and the line still produces its two rows.
                    if (!double.TryParse(rawAmount, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out jnlAmount))
                    {
                        System.IO.File.AppendAllText(infile, "ERROR: could not parse amount '" + rawAmount + "'" + Environment.NewLine);
                        jnlAmount = 0.0;
                    }
                    System.IO.File.AppendAllText(infile, "Substring jnlAmount: " + jnlAmount + Environment.NewLine);

                    System.IO.File.AppendAllText(infile, "bEFORE Substring inco: " + inco + Environment.NewLine);
                    // With company code '01', col1a '1234' and col1b '5678', the reference is
                    // '01'+'1234'+'01'+'5678' = '011234015678', exactly 12 characters. A longer
                    // code is cut at 12. A code shorter than two characters leaves fewer than 12,
                    // and Substring throws.
                    string jnlrefco = inco; System.IO.File.AppendAllText(infile, "Substring jnlrefco: " + jnlrefco + Environment.NewLine);
                    string jnlref = jnlrefco + col1a + jnlrefco + col1b; System.IO.File.AppendAllText(infile, "Substring jnlref: " + jnlref + Environment.NewLine);
                    var jnlrefs = jnlref.Substring(0, 12); System.IO.File.AppendAllText(infile, "Substring jnlrefs: " + jnlrefs + Environment.NewLine);

                    // Each journal line becomes a balanced pair of rows. The first row carries the
                    // amount as DEBIT_AMOUNT, with col4–col11 and col23 as its account fields. The
                    // second row carries the same amount as CREDIT_AMOUNT, with col13–col20 and
                    // col24. Null positions leave the fleet, job, quantity and
                    // REPLACE_WITH_DEFAULT columns empty.
                    System.IO.File.AppendAllText(infile, "Befor table row add: " + counter + Environment.NewLine);

                    // Added row.
                    tTable.Rows.Add(counter, jnlDate, "40", "01", jnlrefs, "Payday Software", "Payday Software", "Payday Software", col2, col4, col5, col6, col7, col8, col9, col10, col11, col23, null, null, null, null, null, null, null, jnlAmount, 0, null);
                    System.IO.File.AppendAllText(infile, "after table row add: " + counter + Environment.NewLine);
                    Console.WriteLine($"{counter}, {jnlDate}, 40, 01, {jnlrefs}, Payday Software, Payday Software, Payday Software, {col2}, {col4}, {col5}, {col6}, {col7}, {col8}, {col9}, {col10}, {col11}, {col23}, null, null, null, null, null, null, null, {jnlAmount}, 0, null");

                    // The console and log echo is formatted text of the raw values, not what the
                    // DataTable stored after converting them to column types.
                    var line1 = $"{counter}, {jnlDate}, 40, 01, {jnlrefs}, Payday Software, Payday Software, Payday Software, {col2}, {col4}, {col5}, {col6}, {col7}, {col8}, {col9}, {col10}, {col11}, {col23}, null, null, null, null, null, null, null, {jnlAmount}, 0, null" + Environment.NewLine;
                    System.IO.File.AppendAllText(infile, line1);
                    counter++;

                    tTable.Rows.Add(counter, jnlDate, "40", "01", jnlrefs, "Payday Software", "Payday Software", "Payday Software", col2, col13, col14, col15, col16, col17, col18, col19, col20, col24, null, null, null, null, null, null, null, 0, jnlAmount, null);
                    Console.WriteLine($"{counter}, {jnlDate}, 40, 01, {jnlrefs}, Payday Software, Payday Software, Payday Software, {col2}, {col13}, {col14}, {col15}, {col16}, {col17}, {col18}, {col19}, {col20}, {col24}, null, null, null, null, null, null, null, 0, {jnlAmount}, null");

                    line1 = $"{counter}, {jnlDate}, 40, 01, {jnlrefs}, Payday Software, Payday Software, Payday Software, {col2}, {col13}, {col14}, {col15}, {col16}, {col17}, {col18}, {col19}, {col20}, {col24}, null, null, null, null, null, null, null, 0, {jnlAmount}, null" + Environment.NewLine;
                    System.IO.File.AppendAllText(infile, line1);
                    counter++;
                }
            }

            // The table now holds two rows per journal line. An empty journal leaves it with no
            // rows, and the procedure is still called. AcceptChanges then marks every added row as
            // Unchanged before the table is sent.
            System.IO.File.AppendAllText(infile, "13. Temp table filled: " + Environment.NewLine);

            // Step 3. Commit All Changes to the Temporary Table
            // ****************************************************

            tTable.AcceptChanges();
            System.IO.File.AppendAllText(infile, "14. tTable commmitted: " + Environment.NewLine);
            Console.WriteLine("--- Execution of Stored Procedure...");

            // Step 4. Execute the Stored Procedure
            // ************************************

            Console.WriteLine("     --- Executing Stored Procedure");
            try
            {
                // Only this database step is inside a try, so failures in connecting, executing or
                // reading outputs are written to the status file instead of ending the process
                // with an exception.
                using (SqlConnection conn = new SqlConnection(chvConnectionString))
                {
                    SqlCommand cmd = conn.CreateCommand();
                    System.IO.File.AppendAllText(infile, "15. Create Command: " + cmd?.ToString() + Environment.NewLine);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "[dbo].[P_F_G_UPD_LEDGER_JOURNAL]";
                    // CommandTimeout is in seconds, so the client waits up to 5000 seconds for the
                    // procedure.
                    cmd.CommandTimeout = 5000;
                    //In order to retrieve statistics we need to set the Connection to StatisticsEnabled=true

                    //Assign the parameters, define the data type and size
                    Console.WriteLine("     --- Building Parameter List");

                    cmd.Parameters.Clear();

                    // AddWithValue with a DataTable yields a Structured parameter. No TypeName is
                    // set, which a stored-procedure call allows because the server takes the table
                    // type from the procedure's parameter declaration.
                    cmd.Parameters.AddWithValue("@ttLedgerJournal", tTable);
                    cmd.Parameters.AddWithValue("@chvVendorCode", "01");
                    cmd.Parameters.AddWithValue("@bitTestRun", 0);
                    // The five output parameters are filled by the procedure and can be read only
                    // after ExecuteNonQuery returns. The status text is limited to 50 characters.
                    cmd.Parameters.Add("@chvReturnStatus", SqlDbType.VarChar, 50).Direction = ParameterDirection.Output;
                    cmd.Parameters.Add("@intBatchNumber", SqlDbType.Int).Direction = ParameterDirection.Output;
                    cmd.Parameters.Add("@intRecordsReceived", SqlDbType.Int).Direction = ParameterDirection.Output;
                    cmd.Parameters.Add("@intRecordsValidated", SqlDbType.Int).Direction = ParameterDirection.Output;
                    cmd.Parameters.Add("@intRecordsFailed", SqlDbType.Int).Direction = ParameterDirection.Output;
                    // Statistics are switched on before the connection opens, so the execution
                    // below is counted.
                    conn.StatisticsEnabled = true;
                    //Open the Database Connection
                    System.IO.File.AppendAllText(infile, "16. Open Connection: " + Environment.NewLine);
                    conn.Open();
                    Console.WriteLine("     --- Connection Opened");
                    //Pass through the data.
                    System.IO.File.AppendAllText(infile, "17. Execute NonQuery: " + Environment.NewLine);
                    // RetrieveStatistics reports ExecutionTime in milliseconds, and the division
                    // below is integer division, so 4999 ms is shown as 4 seconds.
                    cmd.ExecuteNonQuery();
                    //Retrieve the Statistics
                    long executionTime = ((long)conn.RetrieveStatistics()["ExecutionTime"]) / 1000;
                    // execution are in milliseconds so we divide by 1000 to give us Seconds
                    System.IO.File.AppendAllText(infile, "18. Execution Time: " + executionTime + " seconds" + Environment.NewLine);
                    //Process the results
                    string batchID = cmd.Parameters["@intBatchNumber"].Value.ToString();
                    Console.WriteLine("     --- Completed Updating the database...");
                    // An output the procedure leaves unset reads as DBNull, whose ToString is
                    // empty, so that line shows only its label.
                    Console.WriteLine("             Return Status:  " + cmd.Parameters["@chvReturnStatus"].Value.ToString());
                    Console.WriteLine("             Batch Number:  " + cmd.Parameters["@intBatchNumber"].Value.ToString());
                    Console.WriteLine("             Records Received:  " + cmd.Parameters["@intRecordsReceived"].Value.ToString());
                    Console.WriteLine("             Records Validated:  " + cmd.Parameters["@intRecordsValidated"].Value.ToString());
                    Console.WriteLine("             Records FAILED:  " + cmd.Parameters["@intRecordsFailed"].Value.ToString());
                    Console.WriteLine();
                    Console.WriteLine("             EXECUTION TIME:  " + executionTime + " seconds");

                    // to write to a file for production - now in control file !!!
                    string filetext = "Batch Status: " + cmd.Parameters["@chvReturnStatus"].Value.ToString() + Environment.NewLine;
                    // Each result is appended as its own 'Label: value' line, in the same order as
                    // the console report.
                    System.IO.File.AppendAllText(chvOutfileFilePath, filetext);
                    filetext = "Batch Number: " + cmd.Parameters["@intBatchNumber"].Value.ToString() + Environment.NewLine;
                    System.IO.File.AppendAllText(chvOutfileFilePath, filetext);
                    filetext = "Records Received: " + cmd.Parameters["@intRecordsReceived"].Value.ToString() + Environment.NewLine;
                    System.IO.File.AppendAllText(chvOutfileFilePath, filetext);
                    filetext = "Records Validated: " + cmd.Parameters["@intRecordsValidated"].Value.ToString() + Environment.NewLine;
                    System.IO.File.AppendAllText(chvOutfileFilePath, filetext);
                    filetext = "Records FAILED: " + cmd.Parameters["@intRecordsFailed"].Value.ToString() + Environment.NewLine;
                    System.IO.File.AppendAllText(chvOutfileFilePath, filetext);

                    System.IO.File.AppendAllText(infile, "19. Dispose Connection: " + Environment.NewLine);
                    conn.Dispose();
                }
            }
            catch (Exception e)
            {
                // Errors are reported twice: to the console, and appended to the status file as a
                // type line and a message line. The method then returns normally, so Main still
                // prints DONE.
                Console.WriteLine("ERROR TYPE: " + e.GetType());
                string filetext = "ERROR TYPE: " + e.GetType() + Environment.NewLine;
                System.IO.File.AppendAllText(chvOutfileFilePath, filetext);
                Console.WriteLine("Message: " + e.Message);
                filetext = "Message: " + e.Message + Environment.NewLine;
                System.IO.File.AppendAllText(chvOutfileFilePath, filetext);
            }
        }

        /// <summary>
        /// Every argument is printed and overwrites the shared field, so with several arguments
        /// only the last one becomes the control-file path.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("Number of command line parameters = {0}", args.Length);
            foreach (string s in args)
            {
                Console.WriteLine(s);
                Globals.stringcommand = s;
            }
            // Exceptions not caught inside writeToSP, such as a missing journal file or a short
            // record, end the program here before DONE is printed.
            writeToSP();
            Console.WriteLine("DONE");
        }
    }
}
