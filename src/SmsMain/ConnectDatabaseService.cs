/*
 * Static data layer for the SMS sender. It reads connection settings from hosts.ini beside the
 * application, decodes the stored password and opens one shared SqlConnection with a reusable
 * SqlCommand. Each query helper replaces the shared Adapter and _dataSet, so calls must not
 * overlap, and ConnectMySql must succeed before any of them runs. Two scheduled builders fill
 * message templates with database values and insert rows into SMS_QUEUE; GetQueueMessage later
 * sends pending rows through the native SendSMS function and records each outcome by updating the
 * row's status and attempt count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace SmsMain
{
    internal class ConnectDatabaseService
    {
        /// <summary>
        /// GetPrivateProfileString needs a full path, otherwise it looks for the file in the
        /// Windows directory, so the name is joined to the application base folder.
        /// </summary>
        private static readonly string Path = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "hosts.ini");
        private static string psd = "";
        /// <summary>
        /// Width of each encoded chunk in the stored password; DecryptEd turns each eight-digit
        /// chunk into one character.
        /// </summary>
        private static int ll_len = 8;
        public static string Myconnectionstring;
        /// <summary>
        /// Replaced on each ConnectMySql call; OnStop and the send loop's error handler close it.
        /// </summary>
        public static SqlConnection mySqlConnection;
        public static SqlDataAdapter Adapter = new SqlDataAdapter(command);
        /// <summary>
        /// Created from the current connection in ConnectMySql and reused for every insert and
        /// update, with its parameters cleared around each use.
        /// </summary>
        public static SqlCommand command;
        private static string server;
        private static string db;
        private static string uid;
        private static string port;
        private static string as_StrToDecrypt;
        private static string ls_Decrypted;
        private static long ll_Temp;
        public static string RegisterMark;
        private static DataSet _dataSet;
        private static int _day;
        private static bool _bBirthday = true;
        public static string Datasource;
        public static string Templet;
        public static string contentbir;
        public static string hotelname;
        public static string hoteldm;        
        /// <summary>
        /// Day of month of the last income run, paired with _bIncome the same way _day pairs with
        /// _bBirthday.
        /// </summary>
        private static int _dayIncome;
        private static bool _bIncome = true;
        private static string Datasource_manager;
        private static string Templet_manager;
        private static string boss_Tel;        
        /// <summary>
        /// GetQueueMessage treats a return value of 1 as sent and any other value as a failed
        /// attempt.
        /// </summary>
        [DllImport("EUCPComm.dll")]
        public static extern int SendSMS(string sn, string mn, string ct, string priority);

        /// <summary>
        /// Win32 INI reader used by IniReadValue; it writes at most size minus one characters plus
        /// a terminator into retVal.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);


        /// <summary>
        /// 数据库连接
        /// </summary>
        /// <returns></returns>
        public static bool ConnectMySql()
        {
            // Settings are re-read on every call, so edits to hosts.ini apply at the next
            // reconnect; a missing key comes back as an empty string.
            server = IniReadValue("CONFIG", "servername");
            db = IniReadValue("CONFIG", "DATABASE");
            uid = IniReadValue("CONFIG", "LogId ");
            port = IniReadValue("CONFIG", "port");
            psd = IniReadValue("CONFIG", "Logpass");

            _dataSet = new DataSet();
            try
            {
                // Decoding happens inside the try, so a malformed stored password makes the method
                // return false just like a failed Open.
                psd = DecryptEd(psd);
                Myconnectionstring = string.Format("server={0};database={1};uid={2};pwd={3};", server, db, uid, psd);
                mySqlConnection = new SqlConnection(Myconnectionstring);
                // The shared command is bound to the new connection before Open, and a connection
                // that fails to open still replaces the previous one.
                command = mySqlConnection.CreateCommand();
                mySqlConnection.Open();
                return true;
            }
            catch (Exception)
            {
                // Any failure is reported only as false; the send loop waits ten seconds and calls
                // again.
                return false;
            }

        }
        /// <summary>
        /// 解密数据库密码
        /// </summary>
        /// <param name="psd"></param>
        /// <returns></returns>
        public static string DecryptEd(string psd)
        {
            // Consumes the input eight characters at a time; each chunk is a decimal number that
            // Of_ModPow maps to one character code. A 16-digit input yields two characters, and an
            // empty input yields an empty string.
            as_StrToDecrypt = psd;
            ls_Decrypted = "";
            while (!string.IsNullOrEmpty(as_StrToDecrypt))
            {
                // Substring throws when fewer than eight characters remain, so the input length
                // must be a multiple of eight; a chunk that is not a number makes Convert throw.
                ll_Temp = Convert.ToInt64(as_StrToDecrypt.Substring(0, ll_len));

                try
                {
                    // Drops the chunk just read; when exactly eight characters were left this
                    // gives an empty string and ends the loop.
                    as_StrToDecrypt = as_StrToDecrypt.Substring(ll_len, as_StrToDecrypt.Length - ll_len);
                }
                catch (Exception)
                {
                    as_StrToDecrypt = "";
                }
                // Raises the chunk to a fixed power modulo a fixed modulus; the cast to char keeps
                // only the low 16 bits of the result.
                ll_Temp = Convert.ToInt64(Of_ModPow(ll_Temp, 8.6796650e6, 29982401));
                ls_Decrypted += (char)ll_Temp;
            }
            return ls_Decrypted;
        }


        /// <summary>
        /// Square-and-multiply power modulo adbl_m: while the exponent is even, square the base and
        /// halve the exponent; otherwise multiply the result by the base and subtract one from the
        /// exponent. For x=3, p=4, m=7: x becomes 2 with p=2, then 4 with p=1, then r=4 and p=0, so
        /// it returns 4, which is 81 mod 7.
        /// </summary>
        private static double Of_ModPow(long adbl_x, double adbl_p, double adbl_m)
        {
            double adbl_r = 1;
            while (adbl_p > 0)
            {
                // Compares p/2 with its rounded value to test evenness; for an odd whole p, p/2
                // ends in .5 and never equals its rounded value.
                while (adbl_p / 2 == Convert.ToInt64(adbl_p / 2))
                {
                    // The square is taken in long arithmetic; an eight-digit base squared stays
                    // well inside the long range before the remainder is taken.
                    adbl_x = Convert.ToInt64(adbl_x * adbl_x % adbl_m);
                    adbl_p = adbl_p / 2;
                }
                adbl_r = adbl_x * adbl_r % adbl_m;
                adbl_p--;
            }
            return adbl_r;
        }
        /// <summary>
        /// 从配置文件中读取数据
        /// </summary>
        /// <param name="Section"></param>
        /// <param name="Key"></param>
        /// <returns></returns>
        public static string IniReadValue(string Section, string Key)
        {
            // Values longer than 254 characters are cut off by the 255-character buffer; a missing
            // key or file returns the empty default.
            var temp = new System.Text.StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, Path);
            return temp.ToString();
        }

        /// <summary>
        /// 获取序列号
        /// </summary>
        /// <returns></returns> 
        public static string GetRegisterMark()
        {
            // Takes the newest registration row by smsr_id and returns its second column; an empty
            // table returns null.
            Adapter = new SqlDataAdapter("select top 1 * from SMS_RegisterInformation order by smsr_id desc", mySqlConnection);

            _dataSet = new DataSet();
            if (_dataSet.Tables["SMS_RegisterInformation"] != null)
            {
                _dataSet.Tables["SMS_RegisterInformation"].Clear();
            }
            Adapter.Fill(_dataSet, "SMS_RegisterInformation");
            var dt = _dataSet.Tables["SMS_RegisterInformation"];
            if (dt != null && dt.Rows.Count != 0)
            {
                // The value is also kept in the static RegisterMark that GetQueueMessage sends
                // with each message.
                RegisterMark = dt.Rows[0].ItemArray.GetValue(1).ToString();
                return RegisterMark;
            }
            return null;
        }

        /// <summary>
        /// 获取排队的短信
        /// </summary>
        public static void GetQueueMessage()
        {          
            // One batch returns two result sets: pending rows with status 0, fewer than 10
            // attempts and a scheduled time already passed, then each template's allowed attempt
            // count.
            Adapter=new SqlDataAdapter("select SMSQ_ID,SMSQ_TEL,SMSQ_CONTENT,SMST_ID,SMSQ_TIMES from sms_queue where SMSQ_STATUS = 0 and SMSQ_TIMES < 10 and smsq_time < GETDATE();select SMST_TIMES,SMST_ID from sms_templet", mySqlConnection);
            _dataSet = new DataSet();
            Adapter.Fill(_dataSet);
            // Fill names the result sets Table and Table1 by default, so they are renamed in query
            // order.
            _dataSet.Tables[0].TableName = "sms_queue";
            _dataSet.Tables[1].TableName = "sms_templet";
            var dt = _dataSet.Tables["sms_queue"];

            if (dt != null)
                if (dt.Rows.Count > 0)
                {
                    for (var i = 0; i < dt.Rows.Count; i++)
                    {
                        var smsq_id = dt.Rows[i].ItemArray.GetValue(0).ToString();//队列id
                        var smsq_tel = dt.Rows[i].ItemArray.GetValue(1).ToString();//手机号码
                        var smsq_content = dt.Rows[i].ItemArray.GetValue(2).ToString();//短信内容
                        var smst_id = dt.Rows[i].ItemArray.GetValue(3).ToString();//短信类型
                        var smsq_times = dt.Rows[i].ItemArray.GetValue(4).ToString();//次数
                     
                        // Finds the template row for this message's type; if no template matches,
                        // row1 is empty, the indexer throws and the rest of the pass ends.
                        var row1 =_dataSet.Tables["sms_templet"].Select(string.Format("SMST_ID = {0} ", smst_id));
                        var smt_times = row1[0].ItemArray.GetValue(0).ToString();               
                        #region 发送短信息
                        // Rows that have reached their template's attempt limit are skipped but
                        // still incur the two-second pause below.
                        if (int.Parse(smsq_times) < int.Parse(smt_times))
                        {                                          
                            var result = SendSMS(RegisterMark, smsq_tel, smsq_content, "5");

                            command.Parameters.Clear();
                            // Success sets status 1; a failure on the last allowed attempt sets
                            // status 2; any other failure only counts the attempt, so the row is
                            // retried on a later pass. With a template limit of 3, SMSQ_TIMES 2
                            // and a failed send, 2 equals min(3,10)-1, so the row gets status 2
                            // with 3 attempts.
                            if (result == 1)
                            {
                                command.CommandText = "update sms_queue set SMSQ_STATUS = 1,SMSQ_TIMES=  SMSQ_TIMES + 1  where  smsq_id = @id";
                                command.Parameters.AddWithValue("@id", smsq_id);
                                command.ExecuteNonQuery();
                            }
                            else if (int.Parse(smsq_times) == Math.Min(int.Parse(smt_times), 10) - 1)
                            {
                                command.CommandText = "update sms_queue set SMSQ_TIMES=SMSQ_TIMES + 1,SMSQ_STATUS = 2  where  smsq_id = @id";
                                command.Parameters.AddWithValue("@id", smsq_id);
                                command.ExecuteNonQuery();
                            }
                            else
                            {
                                command.CommandText = "update sms_queue set SMSQ_TIMES=  SMSQ_TIMES + 1  where  smsq_id = @id";
                                command.Parameters.AddWithValue("@id", smsq_id);
                                command.ExecuteNonQuery();
                            }
                            command.Parameters.Clear();
                        }
                        #endregion
                           // Pauses after every row, sent or not, so a batch of 30 rows holds the
                           // loop for about a minute.
                           System.Threading.Thread.Sleep(2000);
                    }
                }
        }

        /// <summary>
        /// 查询祝福短信是否发送
        /// </summary>
        /// <returns></returns>
        public static string VipBirthdayIsSend()
        {
            // Reads the send flag of template 9, which Send compares to "1"; a result with no rows
            // makes Rows[0] throw, which the send loop handles as a failed pass.
            Adapter = new SqlDataAdapter("select smst_issend from sms_templet where smst_id = 9 ", mySqlConnection);
            _dataSet = new DataSet();
            if (_dataSet.Tables["sms_templet"] != null)
            {
                _dataSet.Tables["sms_templet"].Clear();
            }
            Adapter.Fill(_dataSet, "sms_templet");

            var dt = _dataSet.Tables["sms_templet"];
            if (dt != null)
            {
                return dt.Rows[0].ItemArray.GetValue(0).ToString();
            }
            return "0";
        }

        /// <summary>
        /// Queues one birthday message per member row during the daily 10:00 slot. Field names from
        /// sms_datasource_field, in sdf_order, choose the values that fill the template, and the
        /// member query itself is SQL text stored in the template row's SMST_DATARESOURCE.
        /// </summary>
        public static void GetBirthdayVip()
        {
            var time = DateTime.Now;
            // A change in the day of month re-arms the run for the new day.
            if (_day != time.Day)
            {
                _bBirthday = true;
            }
            // Fires only during the minute 10:00. _bBirthday stops a second run from the 5-second
            // loop within that same minute. The day is marked done before any query runs, so a
            // failure partway still counts as today's run.
            if (time.Hour == 10 && time.Minute == 0 && _bBirthday == true)//避免重复,在指定的时间发送
            {
                _bBirthday = false;
                _day = time.Day;
                // Field names in display order; their positions line up with the & separators in
                // the template text.
                Adapter = new SqlDataAdapter("SELECT sdf_name FROM sms_datasource_field where smst_id = 9 and sdf_valid = 1 order by sdf_order", mySqlConnection);
                _dataSet = new DataSet();
                if (_dataSet.Tables["sms_datasource_field"] != null)
                {
                    _dataSet.Tables["sms_datasource_field"].Clear();
                }
                Adapter.Fill(_dataSet, "sms_datasource_field");
                var dt = _dataSet.Tables["sms_datasource_field"];
                // Loads the data-source query and template text into the same DataSet under a
                // second table name.
                Adapter = new SqlDataAdapter("select SMST_DATARESOURCE,SMST_BLESS_CONTENT from sms_templet where smst_code = 9", mySqlConnection);
                if (_dataSet.Tables["sms_templet"] != null)
                {
                    _dataSet.Tables["sms_templet"].Clear();
                }
                Adapter.Fill(_dataSet, "sms_templet");
                var dt1 = _dataSet.Tables["sms_templet"];              
                if (dt1 != null)
                {
                    Datasource = dt1.Rows[0]["SMST_DATARESOURCE"].ToString();
                    Templet = dt1.Rows[0]["SMST_BLESS_CONTENT"].ToString();
                    // Runs the stored SQL text as it is; its result needs a phone column plus one
                    // column for each field name other than hotelName and hoteldm.
                    Adapter = new SqlDataAdapter(Datasource, mySqlConnection);
                    if (_dataSet.Tables["member"] != null)
                    {
                        _dataSet.Tables["member"].Clear();
                    }
                    Adapter.Fill(_dataSet, "member");
                    var dt2 = _dataSet.Tables["member"];
                    if (dt2 != null)
                        for (int i = 0; i < dt2.Rows.Count; i++)
                        {
                            var strings = new List<string>();
                            var telphone = dt2.Rows[i]["phone"].ToString();
                            for (int j = 0; j < dt.Rows.Count; j++)
                            {
                                // hotelName and hoteldm are filled from the values GetHotelName
                                // cached at connect time rather than from the member row.
                                if (dt.Rows[j].ItemArray.GetValue(0).ToString() == "hotelName")
                                {
                                    strings.Add(hotelname);
                                }
                                else if (dt.Rows[j].ItemArray.GetValue(0).ToString() == "hoteldm")
                                {
                                    strings.Add(hoteldm);
                                }
                                else
                                {
                                    var dtname = dt.Rows[j].ItemArray.GetValue(0).ToString();
                                    strings.Add(dt2.Rows[i][dtname].ToString());
                                }
                            }
                            // Piece k is followed by value k while values remain; extra values are
                            // dropped. Template "A&B&" with values x and y splits into "A", "B"
                            // and "", giving "AxBy".
                            var pieces = Templet.Split('&');
                            var content = "";
                            for (var k = 0; k < pieces.Count(); k++)
                            {
                                if (strings.Count > k)
                                {
                                    contentbir = pieces[k] + strings[k];
                                    content += contentbir;
                                }
                                else
                                {
                                    content += pieces[k];
                                }
                            }
                            command.Parameters.Clear();
                            // Queued as type 9 with 0 attempts and status 0 at the current time,
                            // so a later GetQueueMessage pass picks it up once that time has
                            // passed.
                            command.CommandText = "insert into SMS_QUEUE(SMST_ID,SMSQ_TEL,SMSQ_CONTENT,SMSQ_SEGMENTATION_THRESHOLD,SMSQ_UNIT,SMSQ_TIME,SMSQ_TIMES,SMSQ_STATUS) values(9,@tel,@content,69,@unit,@time,0,0)";
                            command.Parameters.AddWithValue("@tel", telphone);
                            command.Parameters.AddWithValue("@content", content);
                            command.Parameters.AddWithValue("@unit", hotelname ?? "");
                            command.Parameters.AddWithValue("@time", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                            command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }
                }

            }

        }
        /// <summary>
        /// 查询今日经营情况短信是否发送
        /// </summary>
        /// <returns></returns>
        public static string DayIncomeIsSend()
        {
            // Same as VipBirthdayIsSend for template 8, except that the flag is read by column
            // name.
            Adapter = new SqlDataAdapter("select smst_issend from sms_templet where smst_id = 8 ", mySqlConnection);
            _dataSet = new DataSet();
            if (_dataSet.Tables["sms_templet"] != null)
            {
                _dataSet.Tables["sms_templet"].Clear();
            }
            Adapter.Fill(_dataSet, "sms_templet");

            var dt = _dataSet.Tables["sms_templet"];
            if (dt != null)
            {
                return dt.Rows[0]["smst_issend"].ToString();
            }
            return null;
        }

        /// <summary>
        /// Queues one daily income summary during the 10:00 slot, addressed to the single number in
        /// SMST_TEL of template 8. Each field name selects rows of the data-source result by their
        /// sign column, and the sixth column of the selected row supplies the value.
        /// </summary>
        public static void GetDayIncome()
        {
            var time = DateTime.Now;
            if (_dayIncome != time.Day)
            {
                _bIncome = true;
            }
            // Re-armed and guarded the same way as GetBirthdayVip, using _dayIncome and _bIncome.
            if (time.Hour == 10 && time.Minute == 0 && _bIncome)//避免重复,在指定的时间发送
            {
                _bIncome = false;
                _dayIncome = time.Day;
                Adapter = new SqlDataAdapter("SELECT sdf_name FROM sms_datasource_field where smst_id = 8 and sdf_valid = 1 order by sdf_order", mySqlConnection);
                _dataSet = new DataSet();
                if (_dataSet.Tables["sms_datasource_field"] != null)
                {
                    _dataSet.Tables["sms_datasource_field"].Clear();
                }
                Adapter.Fill(_dataSet, "sms_datasource_field");
                var dt = _dataSet.Tables["sms_datasource_field"];
                Adapter = new SqlDataAdapter("select SMST_DATARESOURCE,SMST_BLESS_CONTENT,SMST_TEL from sms_templet where smst_code = 8", mySqlConnection);

                if (_dataSet.Tables["sms_templet"] != null)
                {
                    _dataSet.Tables["sms_templet"].Clear();
                }
                Adapter.Fill(_dataSet, "sms_templet");
                var dt1 = _dataSet.Tables["sms_templet"];

                if (dt1 != null)
                {
                    Datasource_manager = dt1.Rows[0]["SMST_DATARESOURCE"].ToString();
                    Templet_manager = dt1.Rows[0]["SMST_BLESS_CONTENT"].ToString();
                    boss_Tel = dt1.Rows[0]["SMST_TEL"].ToString();

                    Adapter = new SqlDataAdapter(Datasource_manager, mySqlConnection);
                    if (_dataSet.Tables["manager_hz"] != null)
                    {
                        _dataSet.Tables["manager_hz"].Clear();
                    }
                    Adapter.Fill(_dataSet, "manager_hz");
                    var dt2 = _dataSet.Tables["manager_hz"];
                    // An empty data-source result queues nothing, and because the day is already
                    // marked done, nothing is sent until the next day's slot.
                    if (dt2.Rows.Count <= 0)
                    {
                        return;
                    }
                    if (dt2 != null)
                    {
                        var strings = new List<string>();
                        for (var i = 0; i < dt.Rows.Count; i++)
                        {
                            var str = dt.Rows[i].ItemArray.GetValue(0).ToString();
                            // "other" sums the sixth column over rows signed L, M, N and O; values
                            // 100, 50.5 and 0 give 150.5.
                            if (str == "other")
                            {
                                var row = dt2.Select("sign in('L','M','N','O')");
                                var price = 0m;
                                for (var j = 0; j < row.Count(); j++)
                                {                                    
                                    price += Convert.ToDecimal(row[j].ItemArray[5]);
                                }
                                strings.Add(price.ToString());
                            }
                            else if (str == "AA" || str == "AB")
                            {
                                var price1 = 0m;
                                var row1 = dt2.Select(string.Format("sign='{0}'", str));
                                price1 -= Convert.ToDecimal(row1[0].ItemArray[5].ToString());

                                strings.Add(price1.ToString());
                            }
                            else
                            {
                                // Any other name takes the sixth column of the first row with that
                                // sign as text; a name with no matching row throws and ends the
                                // pass.
                                var row2 = dt2.Select(string.Format("sign='{0}'", str));

                                strings.Add(row2[0].ItemArray[5].ToString());
                            }
                        }
                        // Merged with the template in the same way as the birthday text: piece i,
                        // then value i while values remain.
                        var pieces = Templet_manager.Split('&');
                        var content = "";
                        for (var i = 0; i < pieces.Count(); i++)
                        {
                            if (strings.Count > i)
                            {
                                contentbir = pieces[i] + strings[i];
                                content += contentbir;
                            }
                            else
                            {
                                content += pieces[i];
                            }
                        }
                        command.Parameters.Clear();
                        // Queued as type 8 with 0 attempts and status 0, ready for the next send
                        // pass once its time has passed.
                        command.CommandText = "insert into SMS_QUEUE(SMST_ID,SMSQ_TEL,SMSQ_CONTENT,SMSQ_SEGMENTATION_THRESHOLD,SMSQ_UNIT,SMSQ_TIME,SMSQ_TIMES,SMSQ_STATUS) values(8,@tel,@content,69,@unit,@time,0,0)";
                        command.Parameters.AddWithValue("@tel", boss_Tel ?? "");
                        command.Parameters.AddWithValue("@content", content);
                        command.Parameters.AddWithValue("@unit", hotelname ?? "");
                        command.Parameters.AddWithValue("@time", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                        command.ExecuteNonQuery();
                        command.Parameters.Clear();
                    }
                }
            }
        }
        /// <summary>
        /// 获取酒店名称
        /// </summary>
        /// <returns></returns>
        public static string GetHotelName()
        {
            // Reads the first hotels row; hoteldm is cached in the static field, and the name is
            // returned for the caller to store in hotelname.
            Adapter = new SqlDataAdapter("select top 1 hname,hoteldm from hotels ", mySqlConnection);
            _dataSet = new DataSet();
            if (_dataSet.Tables["hotels"] != null)
            {
                _dataSet.Tables["hotels"].Clear();
            }
            Adapter.Fill(_dataSet, "hotels");

            var dt = _dataSet.Tables["hotels"];
            if (dt != null)
            {
                hoteldm = dt.Rows[0]["hoteldm"].ToString();
                return dt.Rows[0]["Hname"].ToString();
            }
            return null;
        }
    }
}
