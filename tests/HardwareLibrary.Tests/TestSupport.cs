/*
 * Shared support for the tests: Setup builds EasyIntegrators from setup XML, StandIns runs the
 * stubs/standins/serve.py script as a child process, and Views lets each test decide which view
 * object the container hands out. Tests run one at a time, as they change static state such as the
 * Views delegates and MessageBus handlers. ModuleInitializerAttribute is declared in
 * System.Runtime.CompilerServices because the C# compiler finds it by that full name, which makes
 * Views.Register run when the module loads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using CipDevice.Interface;
using CipEiServerWpf.Interfaces;
using IOC;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace HardwareLibrary.Tests
{
    /// <summary>
    /// Makes EasyIntegrators the way a point-of-sale program does: create, load the setup into DocParams,
    /// ConfigFields and CommunicationFields.
    /// </summary>
    public static class Setup
    {
        /// <summary>
        /// Found once, by walking up from the test output folder to the one holding
        /// HardwareLibrary.sln; the tests must run inside that tree.
        /// </summary>
        public static readonly string RepoRoot = findRoot();

        public static EasyIntegrator NewEasyIntegrator(string processor = "Local Server", string configAttributes = "", string communicationAttributes = "", string reportingEndpoint = "LocalHost", int localPort = 9010)
        {
            var ei = new EasyIntegrator();
            // The attribute texts are inserted raw, so they must be well-formed; repeating an
            // attribute such as Processor makes LoadXml throw.
            ei.DocParams.LoadXml(string.Format(
                "<Setup><ConfigFields Processor=\"{0}\" LocationId=\"LOC-1001\" {1}/>" +
                "<CommunicationFields MachineNameIP=\"localhost\" Port=\"{2}\" TimeToWait=\"30000\" ReportingEndpoint=\"{3}\" {4}/>" +
                "<Devices><Pinpads SelectedDevice=\"None\"/></Devices></Setup>",
                processor, configAttributes, localPort, reportingEndpoint, communicationAttributes));
            ei.LoadSetup();
            return ei;
        }

        /// <summary>
        /// A track 2 swipe of the card, expiring in two years.
        /// </summary>
        public static string Track2(string account)
        {
            // For example Track2("4111111111111111") gives ;4111111111111111=YYMM1010000000000?
            // with YYMM two years ahead.
            return ";" + account + "=" + DateTime.Now.AddYears(2).ToString("yyMM") + "1010000000000?";
        }

        private static string findRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "HardwareLibrary.sln"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    /// <summary>
    /// Runs stubs/standins/serve.py with the named stand-ins until disposed.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        private readonly string _arguments;
        private Process _process;

        public StandIns(params string[] services)
        {
            _arguments = string.Join(" ", services);
            Start();
        }

        public void Start()
        {
            // python3 must be on PATH; the script path is quoted in case it holds spaces, and the
            // service names follow it, separated by spaces.
            var info = new ProcessStartInfo("python3", "\"" + Path.Combine(Setup.RepoRoot, "stubs", "standins", "serve.py") + "\" " + _arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = false
            };
            _process = Process.Start(info);
            // Blocks until the script prints its first line; anything but ready, including end of
            // output, throws.
            string line = _process.StandardOutput.ReadLine();
            if (line != "ready") throw new InvalidOperationException("stand-ins did not start: " + _arguments);
        }

        public void Stop()
        {
            // Returns at once if the process never started or has already exited, so Stop and
            // Dispose may both run.
            if (_process == null || _process.HasExited) return;
            _process.Kill();
            _process.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>
    /// The WPF views that the library asks IOC.Kernel.Container for are not part of it: tests answer for them
    /// by setting these, as a user would. They are registered once, before the container is first used.
    /// </summary>
    public static class Views
    {
        public static Func<ICipScreen> Screen;
        public static Func<ICipQuestion> Question;
        public static Func<ICipDialog> Dialog;
        public static Func<IRecurringPayments> RecurringPayments;
        public static Func<ICustomerTransaction> CustomerTransaction;
        public static Func<IEnterPassword> EnterPassword;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            // Each lambda reads its field when the container calls it, not at registration, so a
            // test can set the field any time before the view is requested; an unset field throws
            // NullReferenceException on use.
            Kernel.Container.Register(() => Screen());
            Kernel.Container.Register(() => Question());
            Kernel.Container.Register(() => Dialog());
            Kernel.Container.Register(() => RecurringPayments());
            Kernel.Container.Register(() => CustomerTransaction());
            Kernel.Container.Register(() => EnterPassword());
        }
    }
}
