using System;
using System.IO.Abstractions;
using System.Linq;
using System.Reflection;

namespace cipupdater
{
    /// <summary>
    /// The updater's data for one location: the computer id that VtsUpdate.RegisterComputer keeps for it,
    /// and the assemblies of the product that are registered there.
    /// </summary>
    public class AppData
    {
        private readonly IFileSystem _fileSystem;

        public string currentLid { get; set; }

        public AppData(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        private string LocationPath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                       + @"\PaymentProcessingPartners\Updater\" + currentLid;
            }
        }

        public string getLocalComputerID()
        {
            string computerFile = LocationPath + @"\Computer.txt";
            return _fileSystem.File.Exists(computerFile) ? _fileSystem.File.ReadAllText(computerFile).Trim() : "";
        }

        /// <summary>
        /// Records the assembly's name and version for the location, in place of an earlier version.
        /// </summary>
        public bool registerNetAssembly(Assembly assembly)
        {
            if (string.IsNullOrWhiteSpace(currentLid)) return false;
            AssemblyName name = assembly.GetName();
            string assembliesFile = LocationPath + @"\Assemblies.txt";
            _fileSystem.Directory.CreateDirectory(LocationPath);
            var lines = _fileSystem.File.Exists(assembliesFile) ? _fileSystem.File.ReadAllLines(assembliesFile).ToList() : new System.Collections.Generic.List<string>();
            lines.RemoveAll(l => l.StartsWith(name.Name + "\t"));
            lines.Add(name.Name + "\t" + name.Version);
            _fileSystem.File.WriteAllLines(assembliesFile, lines);
            return true;
        }
    }

    /// <summary>
    /// An update of the product's software (UpdaterUpdater.Updates).
    /// </summary>
    public class SoftwareUpdate
    {
    }
}
