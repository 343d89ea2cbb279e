/*
 * A Xamarin.Forms Frame subclass that adds no members or behavior.
 */
using Xamarin.Forms;

namespace Melderio
{
    public class MaterialFrame : Frame
    {
        public MaterialFrame()
        {
        }
    }
}
