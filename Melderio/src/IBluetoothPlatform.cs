/*
 * Platform contract with one awaitable Enable call for Bluetooth.
 */
using System.Threading.Tasks;

namespace Melderio
{
    public interface IBluetoothPlatform
    {
        Task Enable();
    }
}
