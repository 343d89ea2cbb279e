/*
 * Shows one session in a single scroll view: a header with up to two user bubbles and names, the
 * like and comment controls with their counts, notes, date, the session's pictures, an optional
 * recipe block, and one graph view per probe. The constructor builds every control once and fixes
 * their order. OnAppearing refreshes the parts other pages can change, such as users, pictures,
 * comments, likes and notes. sessionUpdated keeps the pictures in step while the page is open. For
 * sessions the user owns, a toolbar menu leads to adding pictures, editing, toggling public,
 * sharing and deleting.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SkiaSharp;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;

namespace Melderio
{
    /// <summary>
    /// Its controls are kept in readonly fields so the refresh methods can rewrite text, image
    /// sources and visibility without rebuilding the layout.
    /// </summary>
    public class SessionDetailPage : ContentPage
    {
        /// <summary>
        /// OnAppearing, OnDisappearing and every tap handler read this property at the moment they
        /// run. The event subscription and every action therefore follow whichever session it holds
        /// then.
        /// </summary>
        public MelderioSession Session { get; set; }

        readonly Label titleLabel;
        readonly Label userNameLabel;
        readonly Label dateLabel;
        /// <summary>
        /// First user bubble; updateUsers narrows its right margin from 10 to 5 when a second
        /// bubble is shown beside it.
        /// </summary>
        readonly ProfileBubble profileImage;
        /// <summary>
        /// Second user bubble; updateUsers makes it visible only when there are at least two
        /// registered users and hides it otherwise.
        /// </summary>
        readonly ProfileBubble profileImage2;
        readonly StackLayout detailLayout;
        readonly ScrollView scrollView;
        /// <summary>
        /// Holds one image view per picture URL, plus the loading indicator while a picked file is
        /// being added; addPicture and ImageUtil.RemoveMissing keep it matched to Session.Pictures.
        /// </summary>
        readonly StackLayout imageLayout;
        /// <summary>
        /// Put into imageLayout by pickPicture once a file is chosen, and taken out by addPicture
        /// as soon as any new image view is added.
        /// </summary>
        readonly ActivityIndicator imageLoadingIndicator;
        readonly CachedImage favoriteButton;
        readonly CachedImage commentButton;
        /// <summary>
        /// Shows the like count and opens the likes page when tapped; its text is set by
        /// updateFavorites and, for immediate feedback, by handleFavorite.
        /// </summary>
        readonly Label favoriteLink;
        /// <summary>
        /// Reads either as a view link with the comment count or as an add-comment prompt,
        /// depending on updateComments.
        /// </summary>
        readonly Label commentLink;
        readonly Label notesLabel;

        /// <summary>
        /// The recipe labels below are created for every page but only placed in recipeLayout when
        /// the session has a recipe and the matching field has text.
        /// </summary>
        readonly Label recipeSectionTitleLabel;
        readonly Label recipeTitleLabel;
        readonly Label instructionsTitleLabel;
        readonly Label instructionsLabel;
        readonly Label sourceTitleLabel;
        readonly Label sourceLabel;
        readonly Label ingredientsTitleLabel;
        readonly Label ingredientsLabel;

        /// <summary>
        /// Builds the whole view tree once. The order in which children go into detailLayout is the
        /// order on screen: header block, pictures, the recipe block if it has content, then one
        /// view per probe.
        /// </summary>
        public SessionDetailPage(MelderioSession session)
        {
            Title = AppResources.Details;
            // Captured for the like and comment commands, which push onto the application's
            // navigation; the recipe and edit actions use the page's own Navigation instead.
            var app = (App)Application.Current;

            titleLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                TextColor = Color.Black,
                FontSize = 14,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            userNameLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.End,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Black,
                FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            dateLabel = new Label()
            {
                Margin = new Thickness(15, 2.5, 15, 10),
                HorizontalOptions = LayoutOptions.Start,
                TextColor = Color.DarkGray,
                FontSize = 12
            };


            // Assigned before the subscription below, which dereferences Session.
            Session = session;
            Padding = new Thickness(0);
            BackgroundImage = "wood_bkd.png";

            // The page subscribes to its session's change events so pictures that finish
            // uploading, or are removed, show up without reopening the page. Only the "Pictures"
            // property is acted on, in sessionUpdated. OnDisappearing unsubscribes, so a closed
            // page is not kept alive by its session, and OnAppearing subscribes again.
            Session.SessionChanged += sessionUpdated;

            profileImage = new ProfileBubble()
            {
                Margin = new Thickness(0, 0, 10, 10)
            };


            profileImage2 = new ProfileBubble()
            {
                Margin = new Thickness(0, 0, 10, 10)
            };

            detailLayout = new StackLayout()
            {
                Margin = new Thickness(0, 0, 0, 5),
                Spacing = 0
            };

            scrollView = new ScrollView();

            imageLayout = new StackLayout()
            {
                Margin = new Thickness(0, 0, 0, 0)
            };

            imageLoadingIndicator = new ActivityIndicator()
            {
                Color = Color.White,
                IsRunning = true,
                HeightRequest = 32,
                WidthRequest = 32
            };

            favoriteButton = new CachedImage()
            {
                Source = "icon_favorite.png",
                HeightRequest = 26,
                WidthRequest = 26,
                Margin = new Thickness(0, 10, 7.5, 10)
            };
            // A tap runs handleFavorite, which toggles the current user's like.
            favoriteButton.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () => await handleFavorite())
            });

            commentButton = new CachedImage()
            {
                Source = "icon_comment.png",
                HeightRequest = 26,
                WidthRequest = 26,
                Margin = new Thickness(7.5, 10, 7.5, 10)
            };

            favoriteLink = new Label()
            {
                Margin = new Thickness(15, 0, 15, 2.5),
                HorizontalOptions = LayoutOptions.Start,
                TextColor = Color.Black,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14
            };
            // A tap opens the list of users who liked this session.
            favoriteLink.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () => await app.Navigation.PushAsync(new LikesPage(Session)))
            });

            commentLink = new Label()
            {
                Margin = new Thickness(15, 2.5, 15, 2.5),
                HorizontalOptions = LayoutOptions.Start,
                TextColor = Color.DarkGray,
                FontSize = 14
            };

            // The comment icon and the comment link both open the same comment page for this
            // session.
            commentButton.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () => await app.Navigation.PushAsync(new CommentPage<MelderioSession>(Session)))
            });

            commentLink.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () => await app.Navigation.PushAsync(new CommentPage<MelderioSession>(Session)))
            });

            notesLabel = new Label()
            {
                HorizontalTextAlignment = TextAlignment.Start,
                FontSize = 12,
                TextColor = Color.Black,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(15, 0, 15, 5)
            };

            recipeSectionTitleLabel = new Label()
            {
                Margin = new Thickness(15, 10, 15, 0),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.End,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Black,
                FontSize = 14,
                Text = AppResources.Recipe,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            recipeTitleLabel = new Label()
            {
                Margin = new Thickness(15, 0, 15, 10),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                TextColor = Color.Black,
                FontSize = 14,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            instructionsTitleLabel = new Label()
            {
                Margin = new Thickness(15, 10, 15, 0),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.End,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Black,
                FontSize = 14,
                Text = AppResources.Instructions,
            };

            instructionsLabel = new Label()
            {
                Margin = new Thickness(15, 0, 15, 10),
                TextColor = Color.Black,
                FontSize = 14
            };

            sourceTitleLabel = new Label()
            {
                Margin = new Thickness(15, 10, 15, 0),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.End,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Black,
                FontSize = 14,
                Text = AppResources.Source,
            };

            sourceLabel = new Label()
            {
                Margin = new Thickness(15, 0, 15, 10),
                TextColor = Color.Black,
                FontSize = 14
            };

            ingredientsTitleLabel = new Label()
            {
                Margin = new Thickness(15, 10, 15, 0),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.End,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Black,
                FontSize = 14,
                Text = AppResources.Ingredients,
            };

            ingredientsLabel = new Label()
            {
                Margin = new Thickness(15, 0, 15, 10),
                TextColor = Color.Black,
                FontSize = 14
            };

            // Only sessions marked Own get the More item, so handleMore and pickPicture can only
            // be reached for them.
            if (session.Own)
            {
                ToolbarItems.Add(new ToolbarItem()
                {
                    Order = ToolbarItemOrder.Primary,
                    Text = AppResources.More,
                    Icon = "icon_more.png",
                    Command = new Command(async () => await handleMore())
                });
            }

            var favoriteButtonLayout = new StackLayout()
            {
                Children =
                {
                    favoriteButton,
                    commentButton
                },
                Margin = new Thickness(15, 0),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            // Built even when there is no recipe; it then has no children, and the count check
            // further down leaves it out of the page.
            var recipeLayout = new StackLayout()
            {
                BackgroundColor = Color.White,
                Padding = new Thickness(0, 0, 0, 10),
                Spacing = 0
            };

            // With a recipe, the section heading and title are always shown, and ingredients,
            // instructions and source each appear with their heading only when not null, empty or
            // whitespace. For example, a recipe with only a source gives four children: section
            // heading, title, source heading and source text.
            if (Session.Recipe != null)
            {
                recipeLayout.Children.Add(recipeSectionTitleLabel);
                recipeLayout.Children.Add(recipeTitleLabel);
                recipeTitleLabel.Text = Session.Recipe.Title;

                if (!string.IsNullOrWhiteSpace(Session.Recipe.Ingredients))
                {
                    recipeLayout.Children.Add(ingredientsTitleLabel);
                    recipeLayout.Children.Add(ingredientsLabel);
                    ingredientsLabel.Text = Session.Recipe.Ingredients;
                }

                if (!string.IsNullOrWhiteSpace(Session.Recipe.Instructions))
                {
                    recipeLayout.Children.Add(instructionsTitleLabel);
                    recipeLayout.Children.Add(instructionsLabel);
                    instructionsLabel.Text = Session.Recipe.Instructions;
                }

                if (!string.IsNullOrWhiteSpace(Session.Recipe.Source))
                {
                    recipeLayout.Children.Add(sourceTitleLabel);
                    recipeLayout.Children.Add(sourceLabel);
                    sourceLabel.Text = Session.Recipe.Source;
                }

                // Tapping anywhere on the recipe block opens RecipePage with a PickerRequest that
                // carries this recipe.
                recipeLayout.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(() => Navigation.PushAsync(new RecipePage(new PickerRequest() { Recipe = Session.Recipe })))
                });
            }

            // Header block: a row with the two bubbles and a name/title column, then the like and
            // comment icons, like count, notes, comment link and date, all on a white background.
            detailLayout.Children.Add(new StackLayout
            {
                BackgroundColor = Color.White,
                Children =
                {
                    new StackLayout {
                        Orientation = StackOrientation.Horizontal,
                        Padding = new Thickness(10, 10, 10, 0),
                        Spacing = 0,
                        Children =
                        {
                            profileImage,
                            profileImage2,
                            new StackLayout{
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Spacing = 0,
                                Children = {
                                    userNameLabel,
                                    titleLabel
                                }
                            }
                        }
                    },
                    favoriteButtonLayout,
                    favoriteLink,
                    notesLabel,
                    commentLink,
                    dateLabel
                },
                Spacing = 0
            });

            titleLabel.Text = session.Title;
            // Null notes become an empty string. OnAppearing repeats this so edits made on the
            // edit page show on return.
            notesLabel.Text = (session.Notes != null) ? session.Notes : "";
            // The date is made friendly by DateUtil and then uppercased with the invariant
            // culture, so the result does not depend on the device locale.
            dateLabel.Text = DateUtil.FriendlyDate(session.Date).ToUpperInvariant();

            // Added empty here; pictures are filled in by OnAppearing and sessionUpdated.
            detailLayout.Children.Add(imageLayout);

            if (recipeLayout.Children.Count > 0)
            {
                detailLayout.Children.Add(recipeLayout);
            }

            // Each probe gets its own 400-high view with session details and editing turned off
            // and the maximum shown. Its graph touch events are wired to the two handlers that
            // lock page scrolling on Android.
            foreach (var probe in session.Probes)
            {
                var probeDetailView = new ProbeDetailView(showSessionDetails: false, showMax: true, showEdit: false)
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HeightRequest = 400,
                    Probe = probe,
                    Session = session
                };

                probeDetailView.GraphTouchesBegan += ProbeDetail_GraphTouchesBegan;
                probeDetailView.GraphTouchesEnded += ProbeDetail_GraphTouchesEnded;
                detailLayout.Children.Add(probeDetailView);
            }

            // The scroll view wraps everything so the page can grow past the screen height with
            // many probes or pictures.
            scrollView.Content = detailLayout;

            Content = scrollView;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Removing before adding keeps exactly one subscription. The constructor already
            // subscribed, and removing a handler that is not attached does nothing.
            Session.SessionChanged -= sessionUpdated;
            Session.SessionChanged += sessionUpdated;

            // Registered users are loaded in the background only when Users is present and they
            // have not been loaded yet. updateUsers is then posted to the main thread because it
            // changes labels and bubbles.
            if (Session?.Users != null && Session?.RegisteredUsers == null)
            {
                // StartNew with an async lambda returns a task of a task that is not awaited.
                // OnAppearing carries on at once, and the header names appear when loading
                // finishes.
                Task.Factory.StartNew(async () =>
                {
                    await Session?.PopulateRegisteredUsers();

                    Device.BeginInvokeOnMainThread(() =>
                    { 
                        updateUsers();
                    });
                });
            }
            else
            {
                // Users are already loaded, so the header is refreshed at once.
                updateUsers();
            }


            // Each picture not already on screen is added; addPicture skips URLs that imageLayout
            // already holds, so repeated appearances do not duplicate images.
            if (Session.Pictures != null)
            {
                foreach (var picture in Session.Pictures)
                {
                    addPicture(picture);
                }
            }

            // Then image views whose URL is no longer in Session.Pictures are dropped, such as a
            // picture removed from the image viewer.
            ImageUtil.RemoveMissing(imageLayout, Session.Pictures);

            // Counts are refreshed here because the comment and likes pages pushed from this page
            // can change them.
            updateComments();
            updateFavorites();

            notesLabel.Text = (Session.Notes != null) ? Session.Notes : "";
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Detaching here keeps the session from holding a closed page through its event list.
            Session.SessionChanged -= sessionUpdated;
        }

        /// <summary>
        /// Hands scrolling back to the scroll view when a graph touch ends on Android; other
        /// platforms are left unchanged.
        /// </summary>
        void ProbeDetail_GraphTouchesEnded()
        {
            if (Device.RuntimePlatform.Equals(Device.Android))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    scrollView.InputTransparent = false;
                });
            }
        }

        /// <summary>
        /// On Android, while a finger is on a probe graph the scroll view is made input-transparent
        /// so the drag moves the graph, not the page. Both changes are posted to the main thread.
        /// </summary>
        void ProbeDetail_GraphTouchesBegan(SKPoint point)
        {
            if (Device.RuntimePlatform.Equals(Device.Android))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    scrollView.InputTransparent = true;
                });
            }
        }

        /// <summary>
        /// The menu label reflects the current flag, so a public session offers Make Private and a
        /// private one Make Public. Choices are matched by their localized text, so each branch
        /// compares against the same AppResources string the sheet showed.
        /// </summary>
        async Task handleMore()
        {
            var makePublicOrPrivateLabel = Session.Public ? AppResources.MakePrivate : AppResources.MakePublic;
            var action = await DisplayActionSheet(AppResources.Actions, AppResources.Cancel, null, AppResources.AddPicture, AppResources.Edit, makePublicOrPrivateLabel, AppResources.Share, AppResources.Delete);

            if (action == null)
            {
                // Cancel or dismissing the sheet yields null, and nothing happens.
                return;
            }

            if (action.Equals(AppResources.AddPicture))
            {
                await pickPicture();
            }
            else if (action.Equals(AppResources.Edit))
            {
                // Opens the edit page for this session with finishedSession set to false.
                await Navigation.PushAsync(new SessionEditPage(Session, finishedSession: false));
            }
            else if (action.Equals(AppResources.MakePublic) || action.Equals(AppResources.MakePrivate))
            {
                if (Session != null)
                {
                    // The flag is flipped locally first and then the whole session is sent to the
                    // cloud; a failed call flips it back and tells the user.
                    Session.Public = !Session.Public;

                    try
                    {
                        await MelderioCloud.EditSession(Session);
                    }
                    catch (Exception)
                    {
                        // Restores the flag flipped above, so the local session matches the cloud
                        // again.
                        Session.Public = !Session.Public;
                        await DisplayAlert(AppResources.Error, AppResources.NetworkError, AppResources.OK);
                    }
                }
            }
            else if (action.Equals(AppResources.Share))
            {
                // Native module must be on main thread, has to be on main thread or will crash app
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The share link is built from the session ID, and the session title is used
                    // as the subject.
                    var url = $"https://api.grillmaker.example/v1.0/share/{Session.SessionID}";
                    var subject = Session.Title;
                    var message = "Check out what I made with Melderio";

                    await Plugin.Share.CrossShare.Current.Share(new Plugin.Share.Abstractions.ShareMessage
                    {
                        Title = subject,
                        Text = message,
                        Url = url
                    });
                });
            }
            else if (action.Equals(AppResources.Delete))
            {
                try
                {
                    // A second sheet asks for confirmation; only choosing Delete again goes on.
                    action = await DisplayActionSheet(AppResources.ConfirmDelete, AppResources.Cancel, null, AppResources.Delete);

                    if (action != null && action.Equals(AppResources.Delete))
                    {
                        // The deletion message is sent after the cloud call, so listeners keep
                        // the session in their lists if the delete throws. In that case the user
                        // is told and the page stays open.
                        await MelderioCloud.DeleteSession(Session.SessionID);
                        MessagingCenter.Send((App)Application.Current, "SessionDeleted", Session);
                        // After the cloud delete and the message, the page closes itself.
                        await Navigation.PopAsync();
                    }
                }
                catch (Exception e)
                {
                    Log.WriteLine($"failed to delete session {e.Message}");
                    await DisplayAlert(AppResources.Error, AppResources.NetworkError, AppResources.OK);
                }
            }
        }

        /// <summary>
        /// Asks whether to use the camera or the gallery. Cancelling leaves file null, so nothing
        /// is added. Either way the picker saves under the name from Session.NextPictureFilename.
        /// </summary>
        async Task pickPicture()
        {
            var action = await DisplayActionSheet(AppResources.AddPicture, AppResources.Cancel, null, AppResources.TakePicture, AppResources.SelectFromGallery);

            // The camera or gallery picker runs on the main thread.
            Device.BeginInvokeOnMainThread(async () => {
                try
                {
                    string file = null;

                    if (action != null && action.Equals(AppResources.TakePicture))
                    {
                        file = await ImageUtil.TakeOrPick(Session.NextPictureFilename(), take: true);
                    }
                    else if (action != null && action.Equals(AppResources.SelectFromGallery))
                    {
                        file = await ImageUtil.TakeOrPick(Session.NextPictureFilename(), take: false);
                    }

                    if (file != null)
                    {
                        // The indicator is added only once, even if another pick starts before the
                        // previous image arrives.
                        if (!imageLayout.Children.Contains(imageLoadingIndicator))
                        {
                            imageLayout.Children.Add(imageLoadingIndicator);
                        }

                        // The local file is deleted once AddPicture returns. The image view itself
                        // comes from addPicture when Session.Pictures changes or on the next
                        // appearance.
                        await Session.AddPicture(file);
                        File.Delete(file);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteLine($"failed to add picture {e.Message}");
                }
            });
        }

        /// <summary>
        /// A null comment list counts as zero. For example, three comments give the view label
        /// followed by 3 and the comments label, and zero gives the add-comment prompt.
        /// </summary>
        void updateComments()
        {
            int count = 0;

            if (Session?.Comments != null)
            {
                count = Session.Comments.Length;
            }

            if (count > 0)
            {
                commentLink.Text = $"{AppResources.View} {count} {AppResources.Comments}";
            }
            else
            {
                commentLink.Text = $"{AppResources.AddComment}";
            }
        }

        /// <summary>
        /// The count and icon are set only when both the like list and the signed-in user exist;
        /// otherwise the count shows 0 and the icon is left as it was.
        /// </summary>
        void updateFavorites()
        {
            int count = 0;

            var app = (App)Application.Current;

            if (Session?.Likes != null && app.User != null)
            {
                count = Session.Likes.Length;

                if (Session.Likes.Contains(app.User.UID))
                {
                    favoriteButton.Source = "icon_favorited.png";
                }
                else
                {
                    favoriteButton.Source = "icon_favorite.png";
                }
            }

            // Singular only for exactly one: 1 gives one Like, while 0 or 2 give Likes.
            favoriteLink.Text = $"{count} {(count == 1 ? AppResources.Like : AppResources.Likes)}";
        }

        /// <summary>
        /// Pictures are de-duplicated by URL through ImageUtil.ContainsImage. Each new view caches
        /// its image for 30 days and fades in.
        /// </summary>
        void addPicture(string url)
        {
            if (ImageUtil.ContainsImage(imageLayout, url))
            {
                return;
            }

            var imageView = new CachedImage()
            {
                Source = url,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FadeAnimationEnabled = true,
                CacheDuration = TimeSpan.FromDays(30)
            };

            imageLayout.Children.Add(imageView);

            // Any newly added image is taken to mean a pending upload is done, so the indicator is
            // removed here.
            imageLayout.Children.Remove(imageLoadingIndicator);

            imageView.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => {
                    // Opens the viewer modally without animation, passing the URL, the Own flag
                    // and Session.RemovePicture as its callback.
                    Navigation.PushModalAsync(new ImageViewerPage(url, Session.Own, Session.RemovePicture), false);
                })
            });

        }

        /// <summary>
        /// Updates the display first and then calls the session: the count label and icon change
        /// with a quick fade before AddLike or RemoveLike runs. For example, with 4 likes including
        /// the current user, the label becomes 3 Likes and the icon unfavorited, then RemoveLike is
        /// awaited. Failures are only logged.
        /// </summary>
        public async Task handleFavorite()
        {
            var app = (App)Application.Current;

            if (Session == null)
            {
                return;
            }

            // A null like list is replaced with an empty array so Contains and Length below work;
            // the first like then shows a count of 1.
            if (Session.Likes == null)
            {
                Session.Likes = new string[] { };
            }

            try
            {
                if (Session.Likes.Contains(app.User.UID))
                {
                    var newCount = Session.Likes.Length - 1;
                    favoriteLink.Text = $"{newCount} {(newCount == 1 ? AppResources.Like : AppResources.Likes)}";
                    await favoriteButton.FadeTo(0.5, 100);
                    favoriteButton.Source = "icon_favorite.png";
                    await favoriteButton.FadeTo(1, 100);

                    await Session.RemoveLike();
                }
                else
                {
                    var newCount = Session.Likes.Length + 1;
                    favoriteLink.Text = $"{newCount} {(newCount == 1 ? AppResources.Like : AppResources.Likes)}";
                    await favoriteButton.FadeTo(0.5, 100);
                    favoriteButton.Source = "icon_favorited.png";
                    await favoriteButton.FadeTo(1, 100);

                    await Session.AddLike();
                }
            }
            catch (Exception e)
            {
                Log.WriteLine($"failed to favorite {e}");
            }
        }

        /// <summary>
        /// Builds the header text from the registered users. One user gives the name; two give both
        /// names joined with an ampersand and show the second bubble; three give both names and 1
        /// other; five give both names and 3 others. The plural s is added only when there are more
        /// than three.
        /// </summary>
        void updateUsers()
        {
            var users = Session.RegisteredUsers;

            if (users.Count() > 0)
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
                    userNameLabel.Text = $"{users[0].Name}, {users[1].Name} & {users.Count() - 2} other{((users.Count() > 3) ? "s" : "")}";
                }
            }
            else
            {
                profileImage2.IsVisible = false;
            }
        }

        /// <summary>
        /// Ignores its session argument and reads the page's own Session. For a Pictures change it
        /// does the same add-then-prune as OnAppearing, so new uploads appear and removed pictures
        /// disappear while the page is open.
        /// </summary>
        void sessionUpdated(MelderioSession session, string property)
        {
            // only handle new pictures
            if (Session.Pictures != null && property.Equals("Pictures"))
            {
                foreach (var picture in Session.Pictures)
                {
                    addPicture(picture);
                }

                ImageUtil.RemoveMissing(imageLayout, Session.Pictures);
            }
        }
    }
}
