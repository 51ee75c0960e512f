/*
 * Loads assemblies the runtime cannot find from resources embedded in the running assembly.
 * Initialize hooks the domain's AssemblyResolve event, and each failed load is looked up, read
 * whole into memory and loaded from bytes.
 */
using System;
using System.Reflection;

namespace URadioServer
{
    public static class DependencyLoader
    {
        static DependencyLoader()
        {
            Initialize();
        }

        public static void Initialize()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Removing before adding keeps the handler registered once, even though both the
            // static constructor and callers invoke Initialize.
            currentDomain.AssemblyResolve -= ResolveAssembly;
            currentDomain.AssemblyResolve += ResolveAssembly;
        }

        static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            var assemblyname = "URadioServer." + new AssemblyName(e.Name).Name + ".dll";
            Console.WriteLine("Resolving dependency {0} in {1}", e.Name, assemblyname);
            using (var manifestStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(assemblyname))
            {
                // Returning null means this handler could not resolve the request.
                if (manifestStream == null)
                    return null;
                byte[] buffer = new byte[manifestStream.Length];
                manifestStream.Read(buffer, 0, buffer.Length);
                return Assembly.Load(buffer);
            }
        }
    }
}
