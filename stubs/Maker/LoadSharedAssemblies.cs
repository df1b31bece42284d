// Stand-in for the maker's LoadSharedAssemblies library, written from its callers in
// src/StartUp_Class.cs. Only the members those callers use exist here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LoadSharedAssemblies
{
    public static class LoadSharedDlls
    {
        private static readonly object gate = new object();

        /// <summary>
        /// The (domain, folder) pairs already hooked, so a second Patch adds no second handler.
        /// </summary>
        private static readonly List<KeyValuePair<AppDomain, string>> hooked =
            new List<KeyValuePair<AppDomain, string>>();

        /// <summary>
        /// Lets domain resolve an assembly it can't find by loading "name.dll" from the folder
        /// that holds assembly's file. Other requests are left to other handlers (null).
        /// </summary>
        public static void Patch(AppDomain domain, Assembly assembly)
        {
            if (domain == null)
            {
                throw new ArgumentNullException(nameof(domain));
            }
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }
            string location = assembly.IsDynamic ? null : assembly.Location;
            if (string.IsNullOrEmpty(location))
            {
                return;
            }
            string folder = Path.GetFullPath(Path.GetDirectoryName(location));
            lock (gate)
            {
                foreach (KeyValuePair<AppDomain, string> pair in hooked)
                {
                    if (pair.Key == domain && string.Equals(pair.Value, folder, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
                hooked.Add(new KeyValuePair<AppDomain, string>(domain, folder));
            }
            domain.AssemblyResolve += (sender, args) => Resolve(folder, args.Name);
        }

        private static Assembly Resolve(string folder, string requested)
        {
            string name;
            try
            {
                name = new AssemblyName(requested).Name;
            }
            catch (Exception)
            {
                return null;
            }
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string path = Path.Combine(folder, name + ".dll");
            if (!File.Exists(path))
            {
                return null;
            }
            return Assembly.LoadFrom(path);
        }
    }
}
