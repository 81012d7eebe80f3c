/*
 * Checks Program's module loading against assemblies compiled at run time under the
 * runtime_binary_path folder in CommonApplicationData. LoadDlls must load managed DLLs it finds in
 * subfolders and skip a file that is not a managed assembly. The private ResolveAssembly handler
 * must look beside the requesting module before the runtime folder, give the same instance on
 * repeated calls, and return null when nothing matches.
 */
using Microsoft.CSharp;

using System;
using System.CodeDom.Compiler;
using System.Configuration;
using System.IO;
using System.Reflection;

using Xunit;

namespace Synapse3.Host.Tests
{
    public class ProgramTests
    {
        internal static readonly string RuntimeFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ConfigurationManager.AppSettings["runtime_binary_path"]);

        // Names unique to the run, so that no assembly of that name is loaded already
        private readonly string run = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Compiles an empty public class of that name into folder/name.dll; any compiler error
        /// fails the test.
        /// </summary>
        private static string Compile(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name + ".dll");
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = path }, $"public class {name} {{ }}");
            Assert.Empty(result.Errors);
            return path;
        }

        /// <summary>
        /// Calls the private static handler by reflection, with a null sender, as the AppDomain
        /// would.
        /// </summary>
        private static Assembly Resolve(string name, Assembly requestingAssembly)
        {
            return (Assembly)typeof(Program).GetMethod("ResolveAssembly", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { null, new ResolveEventArgs(name, requestingAssembly) });
        }

        [Fact]
        public void LoadDllsLoadsManagedDllsInSubfoldersAndSkipsOthers()
        {
            var folder = Path.Combine(RuntimeFolder, "Load" + run);
            var managed = Compile(folder, "Module" + run);
            var native = Path.Combine(folder, "Native" + run + ".dll");
            // Named like a DLL, but its bytes are not a loadable managed assembly.
            File.WriteAllBytes(native, new byte[] { 0x4d, 0x5a, 0x90, 0x00 });

            Program.LoadDlls();

            Assert.Equal("Module" + run, Program.ASSEMBLIES[managed].GetName().Name);
            Assert.False(Program.ASSEMBLIES.ContainsKey(native));
        }

        [Fact]
        public void DependencyResolvesBesideTheModuleFirstThenInTheRuntimeFolder()
        {
            var moduleFolder = Path.Combine(RuntimeFolder, "Resolve" + run);
            var module = Assembly.LoadFile(Compile(moduleFolder, "Module" + run));
            var beside = Compile(moduleFolder, "Beside" + run);
            // A same-named copy in the runtime folder, which the copy beside the module must win
            // over.
            Compile(RuntimeFolder, "Beside" + run);
            var shared = Compile(RuntimeFolder, "Shared" + run);

            // A full name with a version still finds the assembly by its simple name.
            var besideAssembly = Resolve("Beside" + run + ", Version=0.0.0.0", module);
            var sharedAssembly = Resolve("Shared" + run, module);

            Assert.Equal(beside, besideAssembly.Location);
            Assert.Equal(shared, sharedAssembly.Location);
            // Resolving again returns the same Assembly object.
            Assert.Same(besideAssembly, Resolve("Beside" + run, module));
            Assert.Same(sharedAssembly, Resolve("Shared" + run, module));
            Assert.Null(Resolve("Missing" + run, module));
        }
    }
}
