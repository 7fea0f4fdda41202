/*
 * Returns true without prompting when the configured security value is blank. Otherwise it
 * resolves an IEnterPassword inside a thread scope and returns its ShowDialog result.
 */
using IOC;
using CipDevice.Interface;
using SimpleInjector.Lifestyles;

namespace HardwareLibrary
{
    public static class SecurityHelper
    {
        public static bool CheckSecurity(IEasyIntegrator easyIntegrator)
        {
            if (string.IsNullOrWhiteSpace(easyIntegrator.ConfigFields.security)) return true;

            using (ThreadScopedLifestyle.BeginScope(Kernel.Container))
            {
                var ce = Kernel.Container.GetInstance<IEnterPassword>();
                return ce.ShowDialog().Value;
            }
        }
    }
}
