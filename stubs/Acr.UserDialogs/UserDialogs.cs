// Stands in for Acr.UserDialogs: the phone's prompt dialog. The phone stand-in (stubs/Phone) sets
// UserDialogs.Instance; the default prompt is cancelled at once, with empty text.
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public enum InputType { Default, Number }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }
        public string Text { get; }
    }

    public interface IUserDialogs
    {
        Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", InputType inputType = InputType.Default);
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; set; } = new NoDialogs();

        class NoDialogs : IUserDialogs
        {
            public Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", InputType inputType = InputType.Default)
            {
                return Task.FromResult(new PromptResult(false, ""));
            }
        }
    }
}
