/*
 * Renders one comment as a horizontal row: a profile bubble on the left and, beside it, a vertical
 * stack of user name, comment text and a friendly timestamp. Assigning Comment fills the text and
 * time at once. It then fetches the author in the background and fills the name and bubble on the
 * main thread when the result arrives. Selection is not stored separately; it is read from and
 * written to the row's background colour.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using FFImageLoading.Forms;

namespace Melderio
{
    public class CommentListElement : StackLayout
    {
        public MelderioComment comment;

        /// <summary>
        /// Setting this property, not the public field, is what refreshes the labels; writing
        /// comment directly does not call OnCommentChanged.
        /// </summary>
        public MelderioComment Comment
        {
            get => comment;
            set
            {
                comment = value;
                OnCommentChanged();
            }
        }

        public bool Selected
        {
            // Selected is true exactly when the background is LightGray, so anything else that
            // recolours the row changes what this getter reports.
            get => this.BackgroundColor.Equals(Color.LightGray);

            set => this.BackgroundColor = value ? Color.LightGray : Color.White;
        }

        private readonly Label commentLabel;
        private readonly Label userNameLabel;
        private readonly Label timeLabel;
        private readonly ProfileBubble profileImage;


        public CommentListElement()
        {
            commentLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Start,
                TextColor = Color.Black,
                FontSize = 12
            };

            userNameLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                TextColor = Color.Gray,
                FontSize = 10
            };

            timeLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                TextColor = Color.DarkGray,
                FontSize = 10
            };

            profileImage = new ProfileBubble
            {
                Margin = new Thickness(0, 0, 10, 10)
            };

            this.Orientation = StackOrientation.Horizontal;
            this.Spacing = 0;
            this.Padding = new Thickness(10, 5, 10, 5);
            this.BackgroundColor = Color.White;
            this.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.Margin = new Thickness(0, 5);

            Children.Add(profileImage);

            Children.Add(new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children =
                { 
                    userNameLabel,
                    commentLabel,
                    timeLabel
                }
            });
        }

        private void OnCommentChanged()
        {
            // A null comment leaves the labels showing whatever the previous comment put there.
            if(Comment != null)
            {
                App app = (App)Application.Current;
                commentLabel.Text = Comment.Comment;
                timeLabel.Text = DateUtil.FriendlyDate(Comment.Date).ToUpper();

                // The user lookup runs off the calling thread, so the name label and picture stay
                // blank until it completes.
                Task.Factory.StartNew(async () =>
                {
                    try
                    {
                        var user = await MelderioCloud.GetUser(Comment.UserID, true);
                        if (user != null)
                        {
                            // Label and bubble updates are marshalled back to the main thread
                            // because this code runs inside the background task.
                            Device.BeginInvokeOnMainThread(() => {
                                userNameLabel.Text = user.Name;
                                profileImage.User = user;
                            });
                           
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed lookup is only logged; the row keeps its comment text and time
                        // and shows no name.
                        Log.WriteLine($"failed to get user {e.Message}");
                    }
                });
            }
        }
    }
}
