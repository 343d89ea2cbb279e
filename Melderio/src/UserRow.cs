using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// One user as a row of picture and name; a tap on either opens the user's profile.
    /// </summary>
    public class UserRow : StackLayout
    {
        public UserRow(MelderioUser user)
        {
            var picture = new ProfileBubble { User = user, VerticalOptions = LayoutOptions.Center };
            var name = new Label { Text = user.Name, Margin = new Thickness(10, 0), VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.StartAndExpand, FontSize = 14 };

            name.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await Navigation.PushAsync(new ProfilePage(user))) });

            HorizontalOptions = LayoutOptions.FillAndExpand;
            Orientation = StackOrientation.Horizontal;

            Children.Add(picture);
            Children.Add(name);
        }
    }
}
