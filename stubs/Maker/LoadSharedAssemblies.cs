// Stand-in for the maker's LoadSharedAssemblies library, written from its callers in
// src/StartUp_Class.cs. Only the members those callers use exist here.
using System;
using System.IO;
using System.Reflection;

namespace LoadSharedAssemblies
{
    public static class LoadSharedDlls
    {
        /// <summary>
        /// Lets domain resolve an assembly it can't find by loading "name.dll" from the folder
        /// that holds assembly's file. Other requests are left to other handlers (null).
        /// </summary>
        public static void Patch(AppDomain domain, Assembly assembly)
        {
            string folder = Path.GetDirectoryName(assembly.Location);
            domain.AssemblyResolve += (sender, args) =>
            {
                string path = Path.Combine(folder, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
        }
    }
}
