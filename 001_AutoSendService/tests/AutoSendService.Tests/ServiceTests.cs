using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AutoSendService.Tests
{
    /// <summary>
    /// Runs the service as a user does, through stubs/start.sh: under mono-service, against the
    /// SQL Server stand-in, sending into the gateway stand-in's outbox.
    /// </summary>
    public class ServiceTests
    {
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../.."));
        private const string Setup = @"
insert into hotels (hname, hoteldm) values ('Test Hotel', 'T01');
insert into SMS_RegisterInformation (smsr_serial) values ('TEST-SERIAL');
insert into sms_templet (SMST_ID, SMST_CODE, SMST_ISSEND, SMST_TIMES) values (1, 1, 0, 3);
";
        private const string Queue = "insert into sms_queue (SMST_ID, SMSQ_TEL, SMSQ_CONTENT, SMSQ_SEGMENTATION_THRESHOLD, SMSQ_TIME, SMSQ_TIMES) values ";
        private readonly string run = Path.Combine(Path.GetTempPath(), "sms-test-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void QueueIsSentAndMarked()
        {
            var rows = Run(Setup + Queue + @"
(1, '13800000001', 'sent', 69, '2000/01/01 00:00:00', 0),
(1, '', 'last attempt', 69, '2000/01/01 00:00:00', 2),
(1, '13800000003', 'at limit', 69, '2000/01/01 00:00:00', 3),
(1, '13800000004', 'not due', 69, '2999/01/01 00:00:00', 0),
(1, '1380000000x', 'retried', 69, '2000/01/01 00:00:00', 1);", null,
                table => table.Rows[4]["SMSQ_TIMES"].ToString() != "1");

            Assert.Equal(new[] { "1 1", "3 2", "3 0", "0 0", "2 0" },
                rows.Rows.Cast<DataRow>().Select(row => row["SMSQ_TIMES"] + " " + row["SMSQ_STATUS"]));
            Assert.Equal(new[] { "TEST-SERIAL\t13800000001\t5\tsent" }, File.ReadAllLines(Path.Combine(run, "outbox.txt")));
        }

        /// <summary>
        /// Starts the stand-in and the service on DATA, polls sms_queue until done holds (two
        /// minutes at most), and stops both.
        /// </summary>
        private DataTable Run(string data, string fakeStart, Func<DataTable, bool> done)
        {
            Directory.CreateDirectory(run);
            File.WriteAllText(Path.Combine(run, "data.sql"), data);
            try
            {
                var start = new ProcessStartInfo("bash", "stubs/start.sh") { WorkingDirectory = Root, UseShellExecute = false };
                start.EnvironmentVariables["RUN_DIR"] = run;
                start.EnvironmentVariables["DATA"] = Path.Combine(run, "data.sql");
                start.EnvironmentVariables["FAKE_START"] = fakeStart ?? "";
                using (var process = Process.Start(start))
                {
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                }
                var server = File.ReadAllLines(Path.Combine(run, "hosts.ini")).First(line => line.StartsWith("servername=")).Substring(11);
                for (var i = 0; i < 120; i++)
                {
                    Thread.Sleep(1000);
                    var table = new DataTable();
                    new SqlDataAdapter("select * from sms_queue order by SMSQ_ID", $"server={server};database=sms;uid=sa;pwd=;").Fill(table);
                    if (done(table))
                        return table;
                }
                throw new TimeoutException("the service did not finish its pass");
            }
            finally
            {
                var stop = new ProcessStartInfo("bash", "stubs/start.sh stop") { WorkingDirectory = Root, UseShellExecute = false };
                stop.EnvironmentVariables["RUN_DIR"] = run;
                Process.Start(stop).WaitForExit();
            }
        }
    }
}
