/*
 * Service entry point: passes one Service1 instance to ServiceBase.Run, which blocks and
 * dispatches start and stop requests to it.
 */
using System.ServiceProcess;

namespace AutoSendService
{
    internal static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        private static void Main()
        {
            ServiceBase[] servicesToRun;
            servicesToRun = new ServiceBase[] 
            { 
                new Service1() 
            };
            ServiceBase.Run(servicesToRun);
        }
    }
}
