/*
 * Declares IVtsClient, an interface with no members to implement.
 */
namespace HardwareLibrary.Interfaces
{
    public interface IVtsClient
    {
    }
}
