/*
 * Entry point that hands one ServiceLVision instance to the Windows service control manager via
 * ServiceBase.Run.
 */
using System.ServiceProcess;

namespace ServiceLVision
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new ServiceLVision() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
