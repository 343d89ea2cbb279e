/*
 * Local notification contract: show one line or several under an id, and clear by that id.
 */
namespace Melderio
{
    public interface ILocalNotifier
    {
        void Show(string title, string msg, int id = 0, bool noisy = false);
        void ShowMultiline(string title, string[] lines, int id = 0, bool noisy = false);
        void Clear(int id);
    }
}
