using System;
using System.IO;
using System.Reflection;

namespace CipHAL
{
    /// <summary>
    /// Loads the services that the product ships as separate assemblies beside the library.
    /// </summary>
    public static class CipHal
    {
        public static dynamic LoadService(string assemblyFile, string typeName)
        {
            string folder = Path.GetDirectoryName(new Uri(typeof(CipHal).Assembly.CodeBase).LocalPath);
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, assemblyFile));
            return Activator.CreateInstance(assembly.GetType(typeName, true));
        }
    }
}
