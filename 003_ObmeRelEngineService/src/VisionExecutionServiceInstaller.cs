using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ObmeRel.Engine.Service
{
    // Provide the installer class which allows 
    // the service to be installed by the Installutil.exe tool
    [RunInstaller(true)]
    public class VisionExecutionServiceInstaller : Installer
    {
        public VisionExecutionServiceInstaller()
        {
            var processInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            //set the privileges
            processInstaller.Account = ServiceAccount.LocalSystem;
            processInstaller.Username = null;
            processInstaller.Password = null;

            serviceInstaller.DisplayName = "ObmeRel Execution Engine";
            // Automatic start makes the service run at every boot.
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            //must be the same as what was set in the service's constructor
            serviceInstaller.ServiceName = VisionExecutionService.Default_ServiceName;
            serviceInstaller.Description = "The obmerel execution engine";

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);

            // Starts the service straight after installation so no reboot or manual start is
            // needed; the controller is looked up by display name.
            serviceInstaller.AfterInstall += (sender, args) =>
            {
                var controller = new ServiceController(serviceInstaller.DisplayName);
                controller.Start();
            };
        }
    }
}
