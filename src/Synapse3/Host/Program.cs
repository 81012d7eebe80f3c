using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace Synapse3.Host
{
    static class Program
    {
        /// <summary>
        /// Keys are full file paths, so the same assembly name found in two folders is stored
        /// twice. ResolveAssembly reads and writes this under lock, while LoadDlls writes to it
        /// without taking the lock.
        /// </summary>
        public static Dictionary<string, Assembly> ASSEMBLIES = new Dictionary<string, Assembly>();

        //Linkage directory for all the module dependent dlls
        private static readonly string programDataDir;
        /// <summary>
        /// Built from CommonApplicationData and the "runtime_binary_path" app setting. It is the
        /// shared fallback folder for dependencies that are not beside the assembly requesting
        /// them.
        /// </summary>
        private static readonly string runtime_binPath;

        /// <summary>
        /// The resolve handlers are hooked here in the static constructor, so they are in place
        /// before LoadDlls or any module type is touched.
        /// </summary>
        static Program()
        {
            programDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // A missing "runtime_binary_path" setting makes Path.Combine throw, and that failure
            // surfaces as a TypeInitializationException on first use of Program.
            runtime_binPath = Path.Combine(programDataDir, ConfigurationManager.AppSettings["runtime_binary_path"]);
            // The same handler serves both normal and reflection-only resolution. In both cases it
            // returns an assembly loaded with LoadFile.
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += ResolveAssembly;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        /// <summary>
        /// Loads every dll under the shared folder, subfolders included. A file that fails to load
        /// is logged and skipped, so one bad file never stops the rest from loading.
        /// </summary>
        public static void LoadDlls()
        {
            //Load all dlls from the identified folder list
            string[] lpAllDLLFiles = Directory.GetFiles(runtime_binPath, "*.dll", SearchOption.AllDirectories);


            // A path that is already present is overwritten with a fresh LoadFile result rather
            // than skipped.
            foreach (string lpCurrFile in lpAllDLLFiles)
            {
                try
                {
                    // LoadFile loads by exact path into the LoadFrom-less context. The runtime
                    // does not probe for the file's dependencies, so they come back through
                    // ResolveAssembly.
                    ASSEMBLIES[lpCurrFile] = Assembly.LoadFile(lpCurrFile);
                }
                catch (BadImageFormatException e)
                {
                    // Native dlls sit in the same folder and throw BadImageFormatException. That
                    // case is expected and is only logged at information level.
                    Trace.TraceInformation($"{lpCurrFile}: {e}");
                    //Error, Possibly unmanaged dll... any error should be logged here
                }
                catch (Exception e)
                {
                    // Any other load failure is logged as an error, and the loop goes on with the
                    // next file.
                    Trace.TraceError($"{lpCurrFile}: {e}");
                }
            }
        }

        /// <summary>
        /// Assembly Resolver Event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            //Get the assembly information requesting ApplicationCore for this Dll, if not requested return null;
            var assemblyRequested = args.RequestingAssembly;
            // Null for a load made through Assembly.Load with no calling context. Returning null
            // then lets other handlers or the default probing try.
            //If request assembly is null, exit, and allow someone else to resolve this dll
            if (assemblyRequested == null)
            {
                // With no requesting assembly there is no folder to search locally, so this
                // handler declines.
                return null;
            }

            Trace.TraceInformation($"Requesting assembly: {assemblyRequested.FullName}");
            //If exception occurs or in case if error, return null back, this indicates failure
            Assembly loadedAssembly = null;

            // Only the simple name is used to find the file. Version and public key token in the
            // request are ignored, so the first file with that name wins.
            var asmName = new AssemblyName(args.Name).Name;
            var fullName = new AssemblyName(args.Name).FullName;
            // The requesting assembly's folder is searched first, so a module can ship its own
            // copy of a dependency that shadows the shared one.
            var requestedAssemblyPath = Path.GetDirectoryName(assemblyRequested.Location);

            var paths = new string[2];
            paths[0] = Path.Combine(requestedAssemblyPath, asmName.Contains(".dll") ? asmName : asmName + ".dll");
            paths[1] = Path.Combine(runtime_binPath, asmName.Contains(".dll") ? asmName : asmName + ".dll");

            // Resolve events can fire on several threads at once. The lock keeps the
            // check-then-load sequence atomic, so each path is loaded into the map only once.
            lock (ASSEMBLIES)
            {
                // The cache is checked before the disk, so a second request for the same path
                // returns the same Assembly instance. Loading the file again would yield a
                // distinct instance with types that do not match.
                if (ASSEMBLIES.ContainsKey(paths[0]))
                {
                    Trace.TraceInformation($"{asmName} already loaded locally. Reusing: {fullName}");
                    loadedAssembly = ASSEMBLIES[paths[0]];
                }
                else if (ASSEMBLIES.ContainsKey(paths[1]))
                {
                    Trace.TraceInformation($"{asmName} already loaded globally. Reusing: {fullName}");
                    loadedAssembly = ASSEMBLIES[paths[1]];
                }
                else if (File.Exists(paths[0]))
                {
                    Trace.TraceInformation($"{paths[0]}: Resolving dependency using local path");
                    try
                    {
                        loadedAssembly = Assembly.LoadFile(paths[0]);
                        ASSEMBLIES[paths[0]] = loadedAssembly;
                        Trace.TraceInformation($"{paths[0]}: Successfully resolved.");
                    }
                    catch (Exception exception)
                    {
                        // A failed local load is not retried from the global path. The handler
                        // returns null.
                        Trace.TraceError($"{paths[0]}: {exception}");
                    }
                }
                else
                {
                    Trace.TraceInformation($"{paths[1]}: Resolving dependency using global path");
                    if (File.Exists(paths[1]))
                    {
                        try
                        {
                            loadedAssembly = Assembly.LoadFile(paths[1]);
                            ASSEMBLIES[paths[1]] = loadedAssembly;
                            Trace.TraceInformation($"{paths[1]}: Successfully resolved.");
                        }
                        catch (Exception exception)
                        {
                            Trace.TraceError($"{paths[1]}: {exception}");
                        }
                    }
                }
            }

            // Null means resolution failed, and the runtime then raises FileNotFoundException to
            // the caller.
            return loadedAssembly;
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            // Runs only under the Service Control Manager. When started interactively, for example
            // from a console, Main exits without doing anything.
            if (!Environment.UserInteractive)
            {
                ServiceBase[] servicesToRun = new ServiceBase[]
                {
                    new Service()
                };
                ServiceBase.Run(servicesToRun);
            }
        }
    }
}
