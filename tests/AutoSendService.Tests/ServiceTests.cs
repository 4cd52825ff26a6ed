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
        /// <summary>
        /// Five levels above the test output directory; start.sh is invoked from here by the
        /// relative path stubs/start.sh.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        /// <summary>
        /// 'Test Hotel' fills the greetings and TEST-SERIAL begins every outbox line. Template 1's
        /// SMST_TIMES of 3 is the count at which the 'at limit' row stays unsent.
        /// </summary>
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
            // The cases in order are sendable, empty phone on its last try, at the limit, not yet
            // due, and bad number; done waits until the fifth row's SMSQ_TIMES leaves 1.
            var rows = Run(Setup + Queue + @"
(1, '13800000001', 'sent', 69, '2000/01/01 00:00:00', 0),
(1, '', 'last attempt', 69, '2000/01/01 00:00:00', 2),
(1, '13800000003', 'at limit', 69, '2000/01/01 00:00:00', 3),
(1, '13800000004', 'not due', 69, '2999/01/01 00:00:00', 0),
(1, '1380000000x', 'retried', 69, '2000/01/01 00:00:00', 1);", null,
                table => table.Rows[4]["SMSQ_TIMES"].ToString() != "1");

            // Each pair is SMSQ_TIMES then SMSQ_STATUS. The sent row goes from 0 to 1 with status
            // 1, the empty phone from 2 to 3 with status 2, and the bad number from 1 to 2 with
            // status 0, while the other two rows are untouched.
            Assert.Equal(new[] { "1 1", "3 2", "3 0", "0 0", "2 0" },
                rows.Rows.Cast<DataRow>().Select(row => row["SMSQ_TIMES"] + " " + row["SMSQ_STATUS"]));
            // Only the first row reaches the outbox, written as serial, phone, 5 and content,
            // separated by tabs.
            Assert.Equal(new[] { "TEST-SERIAL\t13800000001\t5\tsent" }, File.ReadAllLines(Path.Combine(run, "outbox.txt")));
        }

        /// <summary>
        /// Five seconds before 10:00, given as FAKE_START so that the ten o'clock jobs come due
        /// within the wait.
        /// </summary>
        private const string TenOClock = "2026-12-14 09:59:55";
        /// <summary>
        /// sdf_order puts name (1) in the first &amp; and hotelName (2) in the second, as 'Dear Li,
        /// happy birthday from Test Hotel!' shows. Zhao's phone text is 23 characters.
        /// </summary>
        private const string Birthday = @"
update sms_templet set SMST_BLESS_CONTENT = 'Dear &, happy birthday from &!',
    SMST_DATARESOURCE = 'select ''Li'' as name, ''13900000001'' as phone union all select ''Wang'', ''13900000002''
        union all select ''Zhao'', ''13900000003 13900000004''' where SMST_ID = 9;
insert into sms_datasource_field (smst_id, sdf_name, sdf_order) values (9, 'hotelName', 2), (9, 'name', 1);
";

        /// <summary>
        /// done needs at least three rows, all with status 1, meaning both greetings and the report
        /// were queued and sent.
        /// </summary>
        [Fact]
        public void TenOClockJobsQueueGreetingsAndReportAndSendThem()
        {
            // As SQL Server refuses more than SMSQ_TEL's 20 characters, the stand-in refuses Zhao's
            // greeting. That pass fails after two greetings are queued; the service must go on,
            // queue neither of them again, and send them and the report.
            var rows = Run(Setup + Birthday + @"
create trigger tel_length before insert on sms_queue when length(new.SMSQ_TEL) > 20
begin select raise(abort, 'String or binary data would be truncated.'); end;
update sms_templet set SMST_ISSEND = 1;
update sms_templet set SMST_TEL = '13700000000', SMST_BLESS_CONTENT = 'Other &, AA &, AB &, R &.',
    SMST_DATARESOURCE = 'select column1 as sign, 0 as a, 0 as b, 0 as c, 0 as d, column2 as amount
        from (values (''L'', 10), (''M'', 20), (''N'', 30), (''O'', 40), (''AA'', 120), (''AB'', 5.5), (''R'', 300))' where SMST_ID = 8;
insert into sms_datasource_field (smst_id, sdf_name, sdf_order) values (8, 'other', 1), (8, 'AA', 2), (8, 'AB', 3), (8, 'R', 4);
", TenOClock, table => table.Rows.Count >= 3 && table.Rows.Cast<DataRow>().All(row => row["SMSQ_STATUS"].ToString() == "1"));

            // Zhao has no row. In the report, Other is 10+20+30+40 = 100, AA and AB appear
            // negated, and R stays 300.
            Assert.Equal(new[]
            {
                "9 13900000001 Dear Li, happy birthday from Test Hotel!",
                "9 13900000002 Dear Wang, happy birthday from Test Hotel!",
                "8 13700000000 Other 100, AA -120, AB -5.5, R 300.",
            }, rows.Rows.Cast<DataRow>().Select(row => row["SMST_ID"] + " " + row["SMSQ_TEL"] + " " + row["SMSQ_CONTENT"]));
            Assert.Equal(new[]
            {
                "TEST-SERIAL\t13900000001\t5\tDear Li, happy birthday from Test Hotel!",
                "TEST-SERIAL\t13900000002\t5\tDear Wang, happy birthday from Test Hotel!",
                "TEST-SERIAL\t13700000000\t5\tOther 100, AA -120, AB -5.5, R 300.",
            }, File.ReadAllLines(Path.Combine(run, "outbox.txt")));
        }

        /// <summary>
        /// Here only template 8 gets SMST_ISSEND 1, and its source yields no rows because of 'where
        /// 0'. done waits for the pre-queued row to be sent, and a single row in all shows nothing
        /// was added.
        /// </summary>
        [Fact]
        public void TenOClockJobsQueueNothingWithTheirFlagOffOrAnEmptySummary()
        {
            var rows = Run(Setup + Birthday + @"
update sms_templet set SMST_ISSEND = 1, SMST_TEL = '13700000000', SMST_BLESS_CONTENT = 'Income &',
    SMST_DATARESOURCE = 'select ''L'' as sign, 0, 0, 0, 0, 10 as amount where 0' where SMST_ID = 8;
insert into sms_datasource_field (smst_id, sdf_name, sdf_order) values (8, 'other', 1);
" + Queue + "(1, '13800000001', 'after the 10:00 jobs', 69, '2000/01/01 00:00:00', 0);",
                TenOClock, table => table.Rows[0]["SMSQ_STATUS"].ToString() == "1");

            Assert.Equal(1, rows.Rows.Count);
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
                // start.sh must exit 0, and what it launches keeps running afterwards, so the
                // finally calls it again with stop.
                var start = new ProcessStartInfo("bash", "stubs/start.sh") { WorkingDirectory = Root, UseShellExecute = false };
                start.EnvironmentVariables["RUN_DIR"] = run;
                start.EnvironmentVariables["DATA"] = Path.Combine(run, "data.sql");
                start.EnvironmentVariables["FAKE_START"] = fakeStart ?? "";
                using (var process = Process.Start(start))
                {
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                }
                // The server to poll is read from hosts.ini in the run directory; Substring(11)
                // drops the 'servername=' prefix.
                var server = File.ReadAllLines(Path.Combine(run, "hosts.ini")).First(line => line.StartsWith("servername=")).Substring(11);
                for (var i = 0; i < 120; i++)
                {
                    Thread.Sleep(1000);
                    var table = new DataTable();
                    new SqlDataAdapter("select * from sms_queue order by SMSQ_ID", $"server={server};database=sms;uid=sa;pwd=;pooling=false").Fill(table);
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
