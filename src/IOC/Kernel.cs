using SimpleInjector;
using SimpleInjector.Lifestyles;

namespace IOC
{
    /// <summary>
    /// The product's one container: the EasyIntegrator and the views of the user interface are taken from it.
    /// </summary>
    public static class Kernel
    {
        public static Container Container { get; } = new Container
        {
            Options = { DefaultScopedLifestyle = new ThreadScopedLifestyle(), EnableAutoVerification = false }
        };
    }
}
