/*
 * Builds version and mode strings from attributes of the executing assembly, for display and
 * logging. The static ProxyVersion and IsStandardButSecure are set from outside and change what
 * GetVersion, getVersions and runningMode return. Mode detection reads the assembly description,
 * and the version comes from the file-version attribute, or from the assembly version when that
 * attribute is absent. Most methods catch exceptions and return an empty string.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using CipDevice.Interface;
using Messaging;
using Messaging.Messages;

namespace HardwareLibrary
{
    public static class EIVersion
    {
        public static bool InSecureMode = true;
        public static bool IsStandardButSecure = false;

        public static string ProxyVersion 
        { 
            get { return _proxyVersion; }
            set { _proxyVersion = value; }
        }
        private static string _proxyVersion = "";
        /// <summary>
        /// Returns true only when the first AssemblyDescriptionAttribute is exactly "Standard
        /// Mode". If there is no description attribute, indexing the empty array throws, and the
        /// method logs the exception through MessageBus and returns false.
        /// </summary>
        public static bool inStandardMode()                    // skin deep, could change the dll to fake this
        {
            Assembly a = Assembly.GetExecutingAssembly();
            try
            {
                AssemblyFileVersionAttribute[] fileVersions = (AssemblyFileVersionAttribute[])a.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
                AssemblyTitleAttribute[] titles  = (AssemblyTitleAttribute[])a.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);

                AssemblyDescriptionAttribute[] descriptions = (AssemblyDescriptionAttribute[])a.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                AssemblyProductAttribute[]     products = (AssemblyProductAttribute[])a.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (descriptions[0].Description.Equals("Standard Mode"))
                    return true;
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage { Text = String.Format("Exception in EIVersion.inStandardMode : {0}", e.Message)});
            }
            return false;
        }

        /// <summary>
        /// "STANDARD MODE" is returned only when the assembly is in standard mode and
        /// IsStandardButSecure is false. Every other case gives "Secure Mode".
        /// </summary>
        public static string runningMode()
        {
            if (inStandardMode())
            {
                return IsStandardButSecure ? "Secure Mode" : "STANDARD MODE";
            }
            return "Secure Mode";
        }

        /// <summary>
        /// Starts from AssemblyName.Version. If an AssemblyFileVersionAttribute is present, the
        /// first one found replaces it.
        /// </summary>
        public static string VersionNumber()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            AssemblyName an = executingAssembly.GetName();
            string versionString = an.Version.ToString();

            AssemblyName[] referencedAssemblies = executingAssembly.GetReferencedAssemblies();

            // Gets all attributes on this assembly
            object[] customAttributes = executingAssembly.GetCustomAttributes(false);

            // Finds the File Version custom attribute
            foreach (
                AssemblyFileVersionAttribute version in
                    customAttributes.Where(attr => attr.GetType() == typeof(AssemblyFileVersionAttribute)))
            {
                versionString = version.Version;
                break;
            }
            return versionString;
        }

        /// <summary>
        /// If ProxyVersion is null, shortVersion throws, and the whole result becomes an empty
        /// string after the exception is logged.
        /// </summary>
        public static string GetVersion(bool addRunningMode)
        {
            try
            {
                string version = VersionNumber().SplitVersion();
                if (addRunningMode) version += " " + runningMode();
                var proxy = shortVersion(ProxyVersion);
                if(!string.IsNullOrEmpty(proxy))
                    version += "-" + shortVersion(ProxyVersion);
                return version;
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage { Text = String.Format("Exception in EIVersion.GetVersion : {0}", e.Message)});
                return string.Empty;
            }
        }

        public static int GetBuildNumber()
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            return v.Build;
        }
        /// <summary>
        /// The "-" separator is added even when ProxyVersion is empty, unlike in the GetVersion
        /// overloads.
        /// </summary>
        public static string getVersions()
        {
            return VersionNumber() + "-" + shortVersion(ProxyVersion).TrimAllBlanks();
        }

        public static string shortVersion(string s)
        {
            bool isDLL = s.ToLower().Contains("dll");
            bool isOCX = s.ToLower().Contains("ocx");
            string v = s.ToLower().Replace("build", ".");
            v = Regex.Replace(v, "[^0-9.]", "");
            if (isDLL)
                return "DLL" + v;
            else if (isOCX)
                return "OCX" + v;
            else
                return v;
        }
        /// <summary>
        /// Unlike the single-argument overload, this one skips the proxy part for a null or
        /// whitespace ProxyVersion and does not log exceptions.
        /// </summary>
        public static string GetVersion(bool addRunningMode, bool includeProxy)
        {
            try
            {
                string version = VersionNumber().SplitVersion();
                if (addRunningMode) version += " " + runningMode();
                if (includeProxy && !string.IsNullOrWhiteSpace(ProxyVersion))
                {
                    version += "-" + shortVersion(ProxyVersion);
                }
                return version;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// The status bar shows the version with the proxy part but without the running mode.
        /// </summary>
        public static void setBarVersion(ToolStripStatusLabel sbar)
        {
            sbar.Text = "Version " + GetVersion(false, true);
        }
    }
}
