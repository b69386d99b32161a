using System;
using System.ServiceProcess;

namespace IxleZa
{
    internal static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }

    // Action du pilote
    enum ActionPipe
    {
        /// <summary>
        /// Pipe clients send these as integers, so member order is the protocol: Define is 0,
        /// WakeUp is 5.
        /// </summary>
        Define,
        FreeKey,
        Check,
        DLL,
        Log,
        WakeUp
    }

    // Variables à retourner
    enum GetterPipe
    {
        GetNothing,
        GetAuth,
        GetDone
    }
}
