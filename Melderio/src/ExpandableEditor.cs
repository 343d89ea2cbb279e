using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// Editor that grows and shrinks with its text.
    /// </summary>
    public class ExpandableEditor : Editor
    {
        public ExpandableEditor()
        {
            // Subscribe to the TextChanged event and when the text is changed call the InvalidateMeasure function to resize the view
            TextChanged += (sender, e) => InvalidateMeasure();
        }
    }
}
