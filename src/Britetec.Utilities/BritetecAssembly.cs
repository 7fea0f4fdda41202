namespace Britetec.Utilities
{
    /// <summary>
    /// An assembly of the product as the updater lists it (UpdaterUpdater.CurrentAssemblies).
    /// </summary>
    public class BritetecAssembly
    {
    }
}
