/*
 * Picks the first window from an INI config value before startup, then, once started, claims a
 * named system mutex so that a second copy of the program shows a warning and quits.
 */
using System;
using System.Windows;
using System.Threading;

namespace SmsMain {
    public partial class App : Application {
        Mutex mutex;
        string isAgreed;

        public App()
        {
            this.Startup += App_Startup;
            this.isAgreed = ConnectDatabaseService.IniReadValue("CONFIG", "是否同意金天鹅短信协议");

            // Only an exact match opens MainWindow.xaml; an empty, missing or different value
            // opens SmsDeal.xaml instead.
            if (this.isAgreed == "是")
            {
                Application.Current.StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
            }
            else 
            {
                Application.Current.StartupUri = new Uri("SmsDeal.xaml", UriKind.Relative);
            }
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            bool ret = false;
            mutex = new Mutex(true, "name", out ret);
            // ret is false when another process already owns the mutex with this name.
            if (!ret)
            {
                MessageBox.Show("勿重复打开软件", "", MessageBoxButton.OK, MessageBoxImage.Hand);
                Environment.Exit(0);
            }
        }
    }
}
