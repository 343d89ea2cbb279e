/*
 * Holds the Ssid string of a device that is not yet paired.
 */
using Xamarin.Forms;
namespace Melderio
{
    public class UnpairedDevice
    {
        public string Ssid { get; set; }
        public UnpairedDevice()
        {
        }
    }
}
