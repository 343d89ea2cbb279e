// Stands in for Xam.Plugin.Share (Plugin.Share): the phone's share sheet. The phone stand-in
// (stubs/Phone) sets CrossShare.Current; the default shares nothing and returns false.
using System.Threading.Tasks;
using Plugin.Share.Abstractions;

namespace Plugin.Share.Abstractions
{
    public class ShareMessage
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string Url { get; set; }
    }

    public interface IShare
    {
        Task<bool> Share(ShareMessage message);
    }
}

namespace Plugin.Share
{
    public static class CrossShare
    {
        public static IShare Current { get; set; } = new NoShare();

        class NoShare : IShare
        {
            public Task<bool> Share(ShareMessage message) => Task.FromResult(false);
        }
    }
}
