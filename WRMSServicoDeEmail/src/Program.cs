/*
 * Hands a Service1 instance to ServiceBase.Run, the process's entry point.
 */
using System.ServiceProcess;

namespace WRMSServicoDeEmail
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new Service1() });
        }
    }
}
