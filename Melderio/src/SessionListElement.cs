/*
 * Builds a card for one session: who took part, the title, either the first picture or a graph of
 * the first probe's values, like and comment texts, and a date. Assigning Session fills every part
 * and subscribes to the session's change notifications, so a later change to pictures, likes or
 * comments refreshes only that part. Registered users and probe values are fetched on background
 * tasks, which return to the main thread before touching any view. FinishedLoading is raised on
 * the main thread when the picture finishes loading, when the graph's values have been fetched, or
 * straight away when Session is set to null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using Xamarin.Forms;
using FFImageLoading.Transformations;


namespace Melderio
{
    public class SessionListElement : StackLayout
    {
        /// <summary>
        /// Takes no arguments; finishLoading raises it on the main thread, and having no
        /// subscribers is harmless.
        /// </summary>
        public event FinishedLoadingDelegate FinishedLoading;

        private MelderioSession session;
        /// <summary>
        /// Each assignment, including the same session again, re-runs populateSession and redraws
        /// the whole card.
        /// </summary>
        public MelderioSession Session
        {
            get
            {
                return session;
            }
            set
            {
                session = value;
                populateSession();
            }
        }

        private readonly Label titleLabel = new Label
        {
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            TextColor = Color.Black,
            FontSize = 14,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        private readonly Label userNameLabel = new Label
        {
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.End,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.Black,
            FontSize = 12,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        private readonly Label dateLabel = new Label
        {
            Margin = new Thickness(15, 2.5, 15, 10),
            HorizontalOptions = LayoutOptions.Start,
            TextColor = Color.DarkGray,
            FontSize = 12
        };

        private readonly Label favoriteLink = new Label
        {
            Margin = new Thickness(15, 0, 15, 2.5),
            HorizontalOptions = LayoutOptions.Start,
            TextColor = Color.Black,
            FontAttributes = FontAttributes.Bold,
            FontSize = 14
        };

        private readonly Label commentLink = new Label
        {
            Margin = new Thickness(15, 2.5, 15, 2.5),
            HorizontalOptions = LayoutOptions.Start,
            TextColor = Color.DarkGray,
            FontSize = 14
        };

        /// <summary>
        /// Always shows the first registered user; profileImage2 shows the second and is hidden
        /// when there are fewer than two.
        /// </summary>
        private readonly ProfileBubble profileImage = new ProfileBubble
        {
            Margin = new Thickness(0, 0, 10, 10)
        };

        private readonly ProfileBubble profileImage2 = new ProfileBubble
        {
            Margin = new Thickness(0, 0, 10, 10),
        };

        /// <summary>
        /// Shown only when the session has no pictures; taps pass through it to the views beneath.
        /// </summary>
        private readonly ProbeGraphView graph = new ProbeGraphView
        {
            Padding = new Thickness(0, 0, 0, 10),
            IsVisible = false,
            InputTransparent = true,
            HeightRequest = 260
        };

        /// <summary>
        /// Shown only when the session has pictures; it is decoded at most 400 dip high, and the
        /// same placeholder stands in while loading and on error.
        /// </summary>
        private readonly CachedImage firstPicture = new CachedImage
        {
            IsVisible = false,
            Aspect = Aspect.AspectFill,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            CacheDuration = TimeSpan.FromDays(30),
            LoadingPlaceholder = "image_placeholder.jpg",
            ErrorPlaceholder = "image_placeholder.jpg",
            BitmapOptimizations = true,
            DownsampleHeight = 400,
            DownsampleUseDipUnits = true
        };

        /// <summary>
        /// Holds graph and firstPicture, and updatePictures keeps exactly one of them visible.
        /// </summary>
        private readonly StackLayout sessionGraphicsLayout = new StackLayout
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
        };

        /// <summary>
        /// The favorite icon is added inside the constructor's block and the comment icon after it,
        /// so the heart sits on the left.
        /// </summary>
        private readonly StackLayout sessionActionLayout = new StackLayout
        {
            Margin = new Thickness(15, 0),
            BackgroundColor = Color.White,
            HorizontalOptions = LayoutOptions.Start,
            Orientation = StackOrientation.Horizontal,
            Spacing = 0
        };

        private readonly CachedImage favoriteButton = new CachedImage
        {
            Source = "icon_favorite.png",
            HeightRequest = 26,
            WidthRequest = 26,
            Margin = new Thickness(0, 10, 7.5, 10),
        };

        private readonly CachedImage commentButton = new CachedImage
        {
            Source = "icon_comment.png",
            HeightRequest = 26,
            WidthRequest = 26,
            Margin = new Thickness(7.5, 10, 7.5, 10)
        };

        /// <summary>
        /// Stacks a header row (two bubbles beside the name and title), the graphics, the icon row,
        /// the like text, the comment text and the date.
        /// </summary>
        public SessionListElement()
        {

            Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Padding = new Thickness(10, 10, 10, 0),
                Children =
                {
                    profileImage,
                    profileImage2,
                    new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Spacing = 0,
                        Children =
                        {
                            userNameLabel,
                            titleLabel
                        }
                    }
                }
            });

            Children.Add(sessionGraphicsLayout);
            Children.Add(sessionActionLayout);
            Children.Add(favoriteLink);
            Children.Add(commentLink);
            Children.Add(dateLabel);

            {
                // The tap handlers capture app and read Session only when tapped, so they act on
                // whichever session the card holds at that moment.
                var app = (App) Application.Current;

                Margin = new Thickness(0, 0, 0, 10);
                BackgroundColor = Color.White;
                HorizontalOptions = LayoutOptions.FillAndExpand;
                Spacing = 0;

                sessionGraphicsLayout.Children.Add(graph);
                sessionGraphicsLayout.Children.Add(firstPicture);

                favoriteButton.GestureRecognizers.Add(
                    new TapGestureRecognizer
                    {
                        Command = new Command(async delegate () { await HandleFavorite(); })
                    });

                sessionActionLayout.Children.Add(favoriteButton);

                favoriteLink.GestureRecognizers.Add(
                    new TapGestureRecognizer
                    {
                        Command = new Command(async delegate () { await app.Navigation.PushAsync(new LikesPage(Session)); })

                    });

                commentButton.GestureRecognizers.Add(
                    new TapGestureRecognizer
                    {
                        Command = new Command(async delegate () { await app.Navigation.PushAsync(new CommentPage<MelderioSession>(Session)); })
                    });

                commentLink.GestureRecognizers.Add(
                    new TapGestureRecognizer
                    {
                        Command = new Command(async delegate () { await app.Navigation.PushAsync(new CommentPage<MelderioSession>(Session)); })
                    });
            }

            sessionActionLayout.Children.Add(commentButton);

            // The image's finish callback is the picture path's only route to FinishedLoading.
            firstPicture.FinishCommand = new Command(delegate () {pictureLoaded(); });
        }

        private void pictureLoaded()
        {
            finishLoading();
        }

        private void finishLoading()
        {
            // Posting to the main thread lets background tasks call this and keeps handlers on the
            // UI thread.
            Device.BeginInvokeOnMainThread(() => FinishedLoading?.Invoke());
        }

        /// <summary>
        /// Updates the count text and icon first, fading the icon to half opacity and back over 100
        /// ms each way, and only then calls RemoveLike or AddLike. Example: Likes has 3 entries
        /// including the user, so the text becomes "2" plus the plural word and the plain icon
        /// returns. Any exception, from the animation or the server call, is only logged.
        /// </summary>
        public async Task HandleFavorite()
        {
            App app = (App)Application.Current;
            if (Session == null) return;
            // An empty array is written into the session so that Contains and Length below can
            // run.
            if(Session.Likes == null) Session.Likes = new string[] {};

            try
            {
                if (session.Likes.Contains(app.User.UID))
                {
                    var likeCount = session.Likes.Length-1;

                    // A count of exactly 1 takes the singular resource; 0 or more than 1 take the
                    // plural.
                    favoriteLink.Text = $"{likeCount} {(likeCount == 1 ? AppResources.Like : AppResources.Likes)}";

                    await favoriteButton.FadeTo(0.5, 100);
                    favoriteButton.Source = "icon_favorite.png";
                    await favoriteButton.FadeTo(1, 100);

                    await session.RemoveLike();
                }
                else
                {
                    var likeCount = session.Likes.Length + 1;

                    favoriteLink.Text = $"{likeCount} {(likeCount == 1 ? AppResources.Like : AppResources.Likes)}";

                    await favoriteButton.FadeTo(0.5, 100);
                    favoriteButton.Source = "icon_favorited.png";
                    await favoriteButton.FadeTo(1, 100);

                    await session.AddLike();
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine($"failed to favorite {ex}");
            }
        }

        /// <summary>
        /// Runs on session change notifications and refreshes only the part named by property;
        /// other names are ignored.
        /// </summary>
        void sessionChanged(MelderioSession s, string property)
        {
            if (property.Equals("Pictures"))
            {
                updatePictures();
            }
            else if (property.Equals("Likes"))
            {
                updateFavorites();
            }            
            else if (property.Equals("Comments"))
            {
                updateComments();
            }
        }

        /// <summary>
        /// With at least one picture, the first is shown and FinishedLoading comes later from the
        /// image's finish callback. Otherwise the graph is shown and values are fetched in the
        /// background.
        /// </summary>
        void updatePictures()
        {
            if ((Session?.Pictures != null) && (Session?.Pictures.Length > 0))
            {
                firstPicture.Source = Session.Pictures[0];
                firstPicture.IsVisible = true;
                graph.IsVisible = false;
            }
            else
            {
                firstPicture.IsVisible = false;
                graph.IsVisible = true;

                // Loading values runs off the UI thread; the probe is set and the event raised on
                // the main thread because graph is a view. The session is held, so a card given
                // another session meanwhile does not draw this one's values.
                var s = Session;
                Task.Factory.StartNew(async () =>
                {
                    try
                    {
                        // Any failure is caught and logged, so FinishedLoading below is still
                        // raised.
                        await s.GetValues(true);
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine($"failed to get values {e.Message}");
                    }

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // If the card now holds another session or no probes exist, graph keeps
                        // whatever probe it had before.
                        if (s == Session && (Session?.Probes != null) && (Session.Probes.Count > 0))
                        {
                            graph.Probe = Session.Probes[0];
                        }
                        finishLoading();
                    });
                });
            }
        }

        /// <summary>
        /// Expects RegisteredUsers to be set. One user: their name and the first bubble. Two: "A
        /// &amp; B", with the second bubble shown and the first bubble's right margin cut from 10
        /// to 5. Three: "A, B &amp; 1 other"; five: "A, B &amp; 3 others". With no users the texts
        /// stay as they were and the second bubble is hidden.
        /// </summary>
        void updateUsers()
        {
            var users = Session.RegisteredUsers;

            if (users.Any())
            {
                userNameLabel.Text = users[0].Name;
                profileImage.User = users[0];
            }

            if (users.Count() > 1)
            {
                userNameLabel.Text = $"{users[0].Name} & {users[1].Name}";
                profileImage2.User = users[1];
                profileImage2.IsVisible = true;
                profileImage.Margin = new Thickness(0, 0, 5, 10);

                if (users.Count() > 2)
                {
                    userNameLabel.Text = $"{users[0].Name}, {users[1].Name} & {users.Count() - 2} other{(users.Count() > 3 ? "s" : "")}";
                }
            }
            else
            {
                profileImage2.IsVisible = false;
            }

        }

        /// <summary>
        /// A null or empty comment list shows the add-comment prompt; four comments read as the
        /// view word, then "4", then the comments word.
        /// </summary>
        void updateComments()
        {
            var count = 0;

            if (Session?.Comments != null)
            {
                count = Session.Comments.Length;
            }

			if (count > 0) {
				commentLink.Text = $"{AppResources.View} {count} {AppResources.Comments}";
			} else {
				commentLink.Text = $"{AppResources.AddComment}";
			}


		}

        /// <summary>
        /// When Likes or the current user is missing, the count shows 0 and the icon is left as it
        /// was.
        /// </summary>
        void updateFavorites()
        {
            int count = 0;

            var app = (App)Application.Current;

            if (Session?.Likes != null && app.User != null)
            {
                count = Session.Likes.Length;

                // Whether the icon is filled depends only on the current user's UID being in
                // Likes.
                if (session.Likes.Contains(app.User.UID))
                {
                    favoriteButton.Source = "icon_favorited.png";
                }
                else
                {
                    favoriteButton.Source = "icon_favorite.png";
                }
            }

            favoriteLink.Text = $"{count} {(count == 1 ? AppResources.Like : AppResources.Likes)}";
        }

        /// <summary>
        /// Redraws every part from Session and is called by the Session setter.
        /// </summary>
        void populateSession()
        {
            if (Session == null)
            {
                // A null session has nothing to load, so listeners are released at once.
                finishLoading();
                return;
            }

            // Removing first keeps a session reassigned to this card from calling sessionChanged
            // twice per change.
            session.SessionChanged -= sessionChanged;
            session.SessionChanged += sessionChanged;

            titleLabel.Text = Session.Title;
            dateLabel.Text = DateUtil.FriendlyDate(Session.Date).ToUpperInvariant();

            // Registered users are looked up only when raw Users exist and have not been resolved
            // yet; otherwise the stored list is used directly.
            if (Session?.Users != null && Session?.RegisteredUsers == null)
            {
                // A card given another session meanwhile is left to that session's own lookup.
                var s = Session;
                Task.Factory.StartNew(async () =>
                {
                    await s.PopulateRegisteredUsers();
                    // Drawing is skipped if the card was given another session while the lookup
                    // ran.
                    Device.BeginInvokeOnMainThread(() => { if (s == Session) updateUsers(); });
                });
            }
            else
            {
                updateUsers();
            }
            // Pictures are handled last among the async starters, so the graph's fetch begins
            // after the labels are filled.
            updatePictures();
            updateComments();
            updateFavorites();
        }
    }
}
