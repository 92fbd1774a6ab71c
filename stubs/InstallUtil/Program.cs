/*
 * Stand-in for the Windows installer host (InstallUtil): Mono's installutil passes no parameters
 * to the installer and Mono's Installer runs no nested installer. Usage:
 *   mono InstallUtil.exe /name=value ... path/to/Assembly.dll
 * Each [RunInstaller(true)] installer of the assembly gets a Context with the /name=value
 * parameters, then Install, then Commit, or Rollback when Install throws.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var context = new InstallContext();
            string assemblyPath = null;
            foreach (var arg in args)
            {
                var separator = arg.IndexOf('=');
                if (arg.StartsWith("/") && separator > 0)
                {
                    context.Parameters[arg.Substring(1, separator - 1)] = arg.Substring(separator + 1);
                }
                else
                {
                    assemblyPath = arg;
                }
            }

            if (assemblyPath == null)
            {
                Console.WriteLine("Usage: InstallUtil.exe [/name=value ...] assembly.dll");
                return 2;
            }

            var installerTypes = Assembly.LoadFrom(assemblyPath).GetTypes()
                .Where(t => typeof(Installer).IsAssignableFrom(t)
                            && t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true);
            foreach (var type in installerTypes)
            {
                var installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                var state = new Hashtable();
                try
                {
                    installer.Install(state);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"An exception occurred during the Install phase of {type.FullName}: {e.Message}");
                    installer.Rollback(state);
                    Console.WriteLine("The install has been rolled back.");
                    return 1;
                }

                installer.Commit(state);
            }

            Console.WriteLine("The install has completed.");
            return 0;
        }
    }
}
