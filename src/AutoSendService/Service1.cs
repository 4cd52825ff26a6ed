/*
 * Windows service that starts one background thread on start. The thread connects through
 * ConnectDatabaseService, then on each pass queues the daily birthday and income messages when
 * enabled, sends pending queued messages and pauses five seconds. Stopping closes the shared
 * connection and aborts the thread.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using SmsMain;

namespace AutoSendService
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// Keeps the outer send loop running; OnStop clears it only after aborting the thread.
        /// </summary>
        public bool Flag = true;
        public string RegisterMark;
        private Thread _sendThread;
        /// <summary>
        /// True once the connection is open and the register mark and hotel name are loaded; false
        /// makes Send reconnect.
        /// </summary>
        private bool isSelect;

        public Service1()
        {
            InitializeComponent();
        }

        //开始启动服务
        protected override void OnStart(string[] args)
        {
            StartSend();
        }
          
        //关闭服务
        protected override void OnStop()
        {
            try
            {
                ConnectDatabaseService.mySqlConnection.Close();    
                _sendThread.Abort();
                Flag = false;
                isSelect = false;
            }
            catch(Exception)
            {
                throw;
            }
        }

        //开始线程启动服务
        private void StartSend()
        {
            try
            {
                _sendThread = new Thread(Send);
                _sendThread.Start();
            }
            catch (Exception)
            {
                throw;
            }
        }


        //发送短信服务，去短信对列中取出要发送的短信，进行发送
        private void Send()
        {
            while (Flag)
            {
                // Retries the connection every 10 seconds until it opens. The register mark and
                // hotel name are read on each success, and are then reused until a pass fails.
                while (!isSelect)
                {
                    if (ConnectDatabaseService.ConnectMySql())
                    {
                       // GetRegisterMark also stores this value in
                       // ConnectDatabaseService.RegisterMark, which GetQueueMessage passes to
                       // SendSMS.
                       RegisterMark = ConnectDatabaseService.GetRegisterMark();
                        ConnectDatabaseService.hotelname = ConnectDatabaseService.GetHotelName();
                        isSelect = true;
                    }
                    // Sleeps even after a successful connect, so the first pass starts ten seconds
                    // after connecting.
                    Thread.Sleep(10000);
                }
                try
                {
                    // Both flags are re-read on every pass, so changing them in the table takes
                    // effect on the next pass.
                    if (ConnectDatabaseService.VipBirthdayIsSend() == "1")//查询vip生日祝福是真否要发送
                    {
                        ConnectDatabaseService.GetBirthdayVip();
                    }
                    if (ConnectDatabaseService.DayIncomeIsSend() == "1")//查询日经营情况是否要发送
                    {
                        ConnectDatabaseService.GetDayIncome();
                    }
                    ConnectDatabaseService.GetQueueMessage();
                    Thread.Sleep(5000);
                }
                catch (Exception)
                {
                    // A failed pass, such as a dropped connection or a failed query, connects again.
                    ConnectDatabaseService.mySqlConnection.Close();
                    isSelect = false;
                }
            }

        }
    }
}
