/*
 * Runs the engine as a Windows service, or registers or removes it when started with "--install"
 * or "--uninstall". In both cases the installer in this assembly does the work.
 */
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace ObmeRel.Engine.Service
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args != null && args.Length > 0)
            {
                // The arguments are joined with no separator, so "--install" given as two pieces
                // still matches, while any extra argument makes the key unknown. An unknown key
                // hits the default case and the process exits without running the service.
                switch (string.Concat(args))
                {
                    case "--install":
                        ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                        break;

                    case "--uninstall":
                        // "/u" tells the installer helper to uninstall rather than install the
                        // same assembly.
                        ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                        break;

                    default:
                        break;

                }
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                new VisionExecutionService()
                };
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
