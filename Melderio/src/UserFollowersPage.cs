namespace Melderio
{
    /// <summary>
    /// Lists the users who follow the given user.
    /// </summary>
    public class UserFollowersPage : UserFollowingPage
    {
        public UserFollowersPage(MelderioUser user) : base(AppResources.Followers, user.Followers)
        {
        }
    }
}
