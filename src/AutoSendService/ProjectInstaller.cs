/*
 * Install-time setup for the service, found by installation tools through RunInstaller(true); the
 * constructor builds the installers that set its account, name and start mode.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace AutoSendService
{
    /// <summary>
    /// 作用就是对服务进行初始化设置的.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        public ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 资源清理.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Runs as LocalSystem, so no user name or password is given; both installers go into
        /// Installers so one install registers the process and the service together.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();  // 进程
            this.serviceInstaller1 = new ServiceInstaller();                // 服务

            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "金天鹅短信发送服务";
            this.serviceInstaller1.ServiceName = "autoSendService";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }
    }
}
