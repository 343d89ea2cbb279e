/*
 * Shows the comments of a session object of type T as a scrollable list of CommentListElement
 * rows, with an entry and a check icon at the bottom for adding new ones. The constructor
 * initialises the session's comments once and wires up delete, while OnAppearing rebuilds the rows
 * from Session.GetComments each time the page appears. Tapping a row makes it the single selected
 * row, or deselects it, and shows or hides a delete toolbar item. That item's command confirms,
 * deletes through the session and then removes the row. The private list comments mirrors the rows
 * in commentsList, and both are changed together.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Threading.Tasks;


namespace Melderio
{
    public class CommentPage<T> : KeyboardResizingAwareContentPage where T: IComments
    {
        #region Private Fields
        /// <summary>
        /// Kept in step with commentsList.Children: every add and remove touches both, and the
        /// delete command searches this list by CommentID.
        /// </summary>
        private List<CommentListElement> comments;
        private T Session { get; set; }
        private string SessionID { get; set; }
        private readonly StackLayout commentsList;
        private readonly Entry commentEntry;
        private readonly Image commentConfirm;
        private readonly ToolbarItem deleteAction;
        private CommentListElement selectedComment;
        /// <summary>
        /// Guards BuildCommentList so the tap and Completed handlers are attached once, even though
        /// the list is rebuilt on each appearance.
        /// </summary>
        private bool inputHandlersAttached;
        #endregion

        public CommentPage(T session)
        {
            comments = new List<CommentListElement>();

            commentsList = new StackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            commentEntry = new Entry
            {
                Keyboard = Keyboard.Create(KeyboardFlags.All),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                PlaceholderColor = Color.Gray,
                Placeholder = AppResources.CommentPlaceholder,
                TextColor = Color.Black,
                BackgroundColor = Color.White,
            };

            commentConfirm = new Image { Source = "icon_check_white.png", HeightRequest = 24, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.Center };

            deleteAction = new ToolbarItem() { Icon = "icon_delete.png" };

            base.Title = AppResources.Comments;
            Session = session;
            // Runs before the first OnAppearing, so GetComments in BuildCommentList reads a
            // session that has already been initialised.
            Session.InitComments();

            deleteAction.Command = new Command(async () =>
            {
                string action = await DisplayActionSheet(AppResources.ConfirmDelete, AppResources.Cancel, null, AppResources.Delete);
                // Any choice other than the Delete button, including Cancel or dismissing the
                // sheet (null), does nothing.
                if (action != null && action.Equals(AppResources.Delete) && selectedComment != null)
                {
                    // The id is read before the await, as the tap handler can clear selectedComment
                    // while the request runs; a failed request leaves the row and tells the user.
                    var cid = selectedComment.Comment.CommentID;
                    try
                    {
                        await Session.DeleteComment(cid);
                    }
                    catch (Exception)
                    {
                        await DisplayAlert(AppResources.Error, AppResources.NetworkError, AppResources.OK);
                        return;
                    }

                    // Rows are matched by CommentID rather than by reference, since
                    // selectedComment may have changed during the await.
                    var row = comments.Find(c => c.Comment.CommentID.Equals(cid));
                    comments.Remove(row);
                    commentsList.Children.Remove(row);
                    selectedComment = null;
                    // With no selection left, the delete item is hidden until another row is
                    // tapped.
                    ToolbarItems.Remove(deleteAction);
                }
            });
        }

        #region Private Methods
        /// <summary>
        /// Creates a row for one comment, gives it a tap handler and appends it to both the
        /// tracking list and the visible stack.
        /// </summary>
        private void newComment(MelderioComment c)
        {
            CommentListElement el = new CommentListElement()
            {
                Comment = c
            };

            el.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // The new state is computed before the loop, because the loop deselects el too
                    // and toggling afterwards would always select. Example: tapping an already
                    // selected row gives isSelected false, so the row ends deselected and the
                    // delete item is removed.
                    bool isSelected = !el.Selected;

                    foreach (View view in commentsList.Children)
                    {
                        if (view.GetType() == typeof(CommentListElement))
                        {
                            ((CommentListElement)view).Selected = false;
                        }
                    }

                    el.Selected = isSelected;

                    if (el.Selected)
                    {
                        selectedComment = el;
                        // deleteAction is the only toolbar item this page adds, so an empty
                        // toolbar means it is not yet shown; the check stops it being added twice
                        // when selection moves between rows.
                        if (ToolbarItems.Count == 0)
                        {
                            ToolbarItems.Add(deleteAction);
                        }
                    }
                    else
                    {
                        selectedComment = null;
                        ToolbarItems.Remove(deleteAction);
                    }
                })
            });

            comments.Add(el);
            commentsList.Children.Add(el);
        }

        private async Task enterComment()
        {
            App app = (App)Application.Current;

            try
            {
                // Empty or whitespace-only input sends nothing but still clears the entry.
                if (!String.IsNullOrWhiteSpace(commentEntry.Text))
                {
                    MelderioComment comment = await Session.AddComment(commentEntry.Text);

                    // A null result from AddComment is shown as a network error, and the text is
                    // still cleared afterwards.
                    if (comment == null)
                    {
                        await DisplayAlert(AppResources.Error, AppResources.NetworkError, AppResources.OK);
                    }
                    else
                    {
                        newComment(comment);
                    }
                }

                commentEntry.Text = "";
            }
            catch (Exception e)
            {
                // An exception skips the clearing, so the typed text stays in the entry.
                Log.WriteLine($"Failed to add comment {e.Message}");
            }
        }

        protected void BuildCommentList()
        {
            App app = (App)Application.Current;

            // Both collections are emptied first so that repeated appearances do not duplicate
            // rows.
            comments.Clear();
            commentsList.Children.Clear();

            foreach (MelderioComment c in Session.GetComments())
            {
                newComment(c);
            }

            if (!inputHandlersAttached)
            {
                inputHandlersAttached = true;

                commentConfirm.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(async () =>
                    {
                        await enterComment();
                    })
                });

                commentEntry.Completed += async (object sender, EventArgs e) =>
                {
                    await enterComment();
                };
            }

            // Content is rebuilt on each call, reusing the same commentsList, commentEntry and
            // commentConfirm instances, while the profile bubble is recreated from app.User.
            Content = new StackLayout
            {
                Children =
                {
                    new ScrollView
                    {
                        Content = commentsList,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    },
                    new StackLayout
                    {
                        Spacing = 0,
                        Orientation = StackOrientation.Horizontal,
                        VerticalOptions = LayoutOptions.End,
                        Children =
                        {
                            new ProfileBubble
                            {
                                Margin = new Thickness(10, 5),
                                User = app.User
                            },
                            commentEntry,
                            new StackLayout
                            {
                                BackgroundColor = MelderioColor.AccentGreen,
                                WidthRequest = 42,
                                Children =
                                {
                                    commentConfirm
                                }
                            }
                        }
                    }
                }
            };
        }

        #endregion

        #region Overrides
        protected override void OnAppearing()
        {
            BuildCommentList();
        }
        #endregion
    }
}
