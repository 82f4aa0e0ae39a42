/*
 * Serves as the entry point of a Windows service executable. When launched interactively, the
 * joined command-line arguments choose between installing, installing and starting, or
 * uninstalling the service named VelveNia, using the framework's managed installer on this
 * assembly's own file. Otherwise the service control manager has started the process, and control
 * passes to ServiceBase.Run with a new VelveNia instance. The exit code is 1 only when an install
 * or uninstall step throws, and 0 otherwise.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Configuration.Install;

namespace VelveNia
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static int Main(String[] args)
        {
            // Running in interactive mode so presumably we want to install or uninstall the service
            if (Environment.UserInteractive)
            {
                // Arguments are joined with no separator, so "--install --uninstall" becomes
                // "--install--uninstall", matches no case, and the method returns 0 without doing
                // anything.
                var option = String.Concat(args);
                switch (option)
                {
                    case "--install":
                    case "--installandstart":
                        try
                        {
                            // Looks up installed services by name so that an existing installation
                            // is reported and not installed again.
                            if (ServiceController.GetServices().FirstOrDefault(s => s.ServiceName== "VelveNia") != null)
                            {
                                Console.WriteLine("Already Installed");

                                if (option == "--installandstart")
                                {
                                    var controller = new ServiceController("VelveNia");
                                    controller.Start();
                                    Console.WriteLine("Started");
                                }
                            }
                            else
                            {
                                // Giving the installer this executable's path makes it run the
                                // installer classes found in this assembly.
                                ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });

                                Console.WriteLine("Installed");

                                if (option == "--installandstart") 
                                {
                                    var controller = new ServiceController("VelveNia");
                                    controller.Start();
                                    Console.WriteLine("Started");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the lookup, the installer or starting the service
                            // lands here.
                            Console.WriteLine("Failed to install: " + ex.InnerException);
                            return 1;
                        }
                        break;
                    case "--uninstall":
                        try
                        {
                            if (ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "VelveNia") != null)
                            {
                                // The "/u" switch makes the same helper uninstall using this
                                // assembly's installers.
                                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                                Console.WriteLine("Uninstalled");
                            }
                            else
                            {
                                Console.WriteLine("Not found");
                                return 0;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Failed to uninstall: " + ex.InnerException);
                            return 1;
                        }
                        break;
                }
            }
            else
            {
                // Running as a service
                ServiceBase.Run(new VelveNia());
            }
            return 0;
        }
    }
}
