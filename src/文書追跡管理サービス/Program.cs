/*
 * Entry point that passes one 文書追跡管理サービス instance to ServiceBase.Run, which runs it as a Windows
 * service.
 */
using System.ServiceProcess;

namespace 文書追跡管理サービス
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun; 
 	        ServicesToRun = new ServiceBase[]  
 	        { 
                new 文書追跡管理サービス()
 	        };   
            ServiceBase.Run(ServicesToRun);
        }
    }
}
