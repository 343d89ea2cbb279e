using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FFImageLoading.Forms;
using Refractored.XamForms.PullToRefresh;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace Melderio.Phone
{
	/// <summary>
	/// What a renderer would do with the app's pages, in text: keeps the shown pages appeared,
	/// prints the page on top with its elements numbered, and works those elements.
	/// All of it runs on the main thread.
	/// </summary>
	public class Screen
	{
		/// <summary>One numbered thing on the screen: a view, a list row, a toolbar item, a tab or the menu button.</summary>
		public class Item
		{
			public string Text;
			public object Target;
			public Cell Cell;
			public int Row;
		}

		readonly Application app;
		List<Page> appeared = new List<Page>();
		public List<Item> Items = new List<Item>();
		VisualElement focused;

		public Screen(Application app)
		{
			this.app = app;
		}

		/// <summary>The pages a phone shows now, outermost first (a flyout's menu page is attached too).</summary>
		List<Page> Shown()
		{
			var pages = new List<Page>();
			var page = app.MainPage?.Navigation.ModalStack.LastOrDefault() ?? app.MainPage;
			while (page != null) {
				pages.Add(page);
				if (page is FlyoutPage flyout) {
					pages.Add(flyout.Flyout);
					page = flyout.Detail;
				} else if (page is NavigationPage nav) {
					page = nav.CurrentPage;
				} else if (page is TabbedPage tabs) {
					page = tabs.CurrentPage;
				} else {
					page = null;
				}
			}
			return pages;
		}

		/// <summary>Pages leaving the screen disappear, pages coming on it appear and may show alerts.</summary>
		public void Sync()
		{
			var shown = Shown();
			foreach (var page in appeared.Except(shown).Reverse()) {
				page.SendDisappearing();
			}
			foreach (var page in shown) {
				page.IsPlatformEnabled = true;
				if (!appeared.Contains(page)) {
					page.SendAppearing();
				}
			}
			appeared = shown;
		}

		public string Print()
		{
			var shown = Shown();
			Items = new List<Item>();
			var text = new StringBuilder();
			var flyout = shown.OfType<FlyoutPage>().FirstOrDefault();
			var visible = flyout != null && flyout.IsPresented
				? shown.TakeWhile(p => p != flyout).Append(flyout).Append(flyout.Flyout).ToList()
				: shown.Where(p => p != flyout?.Flyout).ToList();
			text.AppendLine("== " + string.Join(" > ", visible.Where(p => !(p is NavigationPage)).Select(p => p.GetType().Name.Split('`')[0] + (string.IsNullOrEmpty(p.Title) ? "" : $" \"{p.Title}\""))) + " ==");
			var toolbar = new List<string>();
			if (flyout != null && !flyout.IsPresented && !(flyout.Detail is NavigationPage detail && detail.Navigation.NavigationStack.Count > 1)) {
				toolbar.Add(Add("menu", flyout));
			}
			foreach (var item in visible.SelectMany(p => p.ToolbarItems)) {
				toolbar.Add(Add(string.IsNullOrEmpty(item.Text) ? SourceOf(item.IconImageSource) : item.Text, item));
			}
			if (toolbar.Count > 0) {
				text.AppendLine("toolbar: " + string.Join("  ", toolbar));
			}
			foreach (var tabs in visible.OfType<TabbedPage>()) {
				text.AppendLine("tabs: " + string.Join("  ", tabs.Children.Select(p => Add(p.Title, p) + (p == tabs.CurrentPage ? "*" : ""))));
			}
			if (visible.Last() is ContentPage content) {
				Walk(content.Content, text);
			}
			return text.ToString();
		}

		string Add(string name, object target)
		{
			Items.Add(new Item { Text = name, Target = target });
			return $"[{Items.Count}] {name}";
		}

		void Line(StringBuilder text, string kind, string name, object target, string value = null)
		{
			Add(name, target);
			text.AppendLine($"{Items.Count,3}. {kind}: {name}{value}");
		}

		void Walk(Element element, StringBuilder text)
		{
			if (element is VisualElement visual && !visual.IsVisible) {
				return;
			}
			switch (element) {
				case Label label when !string.IsNullOrEmpty(TextOf(label)):
					Line(text, "label", TextOf(label), label);
					break;
				case Button button:
					// The sign-in buttons' renderers draw their own: FacebookLoginButton shows as Facebook, GoogleLoginButton as Google.
					Line(text, "button", string.IsNullOrEmpty(button.Text) ? button.GetType().Name.Replace("LoginButton", "") : button.Text, button, button.IsEnabled ? null : " (disabled)");
					break;
				case SearchBar search:
					Line(text, "search", search.Placeholder, search, $" = {search.Text}");
					break;
				case Entry entry:
					Line(text, "entry", entry.Placeholder, entry, $" = {(entry.IsPassword && entry.Text != null ? new string('*', entry.Text.Length) : entry.Text)}");
					break;
				case Editor editor:
					Line(text, "editor", editor.Placeholder, editor, $" = {editor.Text}");
					break;
				case Switch sw:
					Line(text, "switch", sw.IsToggled ? "on" : "off", sw);
					break;
				case Slider slider:
					Line(text, "slider", $"{slider.Value:0.##}", slider, $" ({slider.Minimum:0.##}..{slider.Maximum:0.##})");
					break;
				case Stepper stepper:
					Line(text, "stepper", $"{stepper.Value:0.##}", stepper);
					break;
				case Picker picker:
					Line(text, "picker", $"{picker.Title}", picker, $" = {picker.SelectedItem} ({string.Join(", ", picker.Items)})");
					break;
				case Image image:
					Line(text, "image", SourceOf(image.Source), image);
					break;
				case CachedImage image:
					Line(text, "image", SourceOf(image.Source), image);
					break;
				case SKCanvasView canvas:
					Line(text, "canvas", canvas.GetType().Name, canvas);
					break;
				case ListView list:
					if (list.IsRefreshing) {
						text.AppendLine("     (refreshing)");
					}
					var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
					for (int i = 0; i < cells.Count; i++) {
						var texts = new List<string>();
						Texts(cells[i], texts);
						Line(text, "row", string.Join(" | ", texts), list);
						Items.Last().Cell = cells[i];
						Items.Last().Row = i;
					}
					return;
			}
			if (element != null) {
				foreach (var child in ((IElementController)element).LogicalChildren) {
					Walk(child, text);
				}
			}
		}

		static string TextOf(Label label) => label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

		static string SourceOf(ImageSource source)
		{
			switch (source) {
				case FileImageSource file: return file.File;
				case UriImageSource uri: return uri.Uri?.ToString();
				case null: return "(none)";
				default: return source.GetType().Name;
			}
		}

		/// <summary>The texts a cell shows.</summary>
		static void Texts(Element element, List<string> texts)
		{
			if (element is VisualElement visual && !visual.IsVisible) {
				return;
			}
			switch (element) {
				case TextCell cell:
					texts.Add(cell.Text);
					texts.Add(cell.Detail);
					break;
				case Label label:
					texts.Add(TextOf(label));
					break;
				case Button button:
					texts.Add(button.Text);
					break;
			}
			if (element is ViewCell viewCell) {
				Texts(viewCell.View, texts);
			} else if (element != null) {
				foreach (var child in ((IElementController)element).LogicalChildren) {
					Texts(child, texts);
				}
			}
			texts.RemoveAll(string.IsNullOrEmpty);
		}

		/// <summary>Element N of the last print: its number, else the first whose text is it, starts with it or holds it.</summary>
		public Item Find(string n)
		{
			if (int.TryParse(n, out int number)) {
				return number > 0 && number <= Items.Count ? Items[number - 1] : null;
			}
			return Items.FirstOrDefault(i => string.Equals(i.Text, n, StringComparison.OrdinalIgnoreCase))
				?? Items.FirstOrDefault(i => i.Text != null && i.Text.StartsWith(n, StringComparison.OrdinalIgnoreCase))
				?? Items.FirstOrDefault(i => i.Text != null && i.Text.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
		}

		public string Tap(Item item)
		{
			switch (item.Target) {
				case ToolbarItem tool:
					((IMenuItemController)tool).Activate();
					return null;
				case FlyoutPage flyout:
					flyout.IsPresented = true;
					return null;
				case Page tab:
					((TabbedPage)tab.Parent).CurrentPage = tab;
					return null;
				case ListView list:
					list.NotifyRowTapped(item.Row, item.Cell);
					return null;
				case Button button:
					if (!button.IsEnabled) {
						return "(the button is disabled)";
					}
					button.SendClicked();
					return null;
			}
			return SendTapped(item, taps => taps.OrderBy(g => g.NumberOfTapsRequired).FirstOrDefault()) ? null : "(nothing there reacts to a tap)";
		}

		/// <summary>The item's element and the elements around it, innermost first.</summary>
		static IEnumerable<Element> Around(Item item)
		{
			for (var element = item?.Target as Element; element != null; element = element.Parent) {
				yield return element;
			}
		}

		/// <summary>Raises the recognizer that pick chooses on the innermost view around the item that has one.</summary>
		static bool SendTapped(Item item, Func<IEnumerable<TapGestureRecognizer>, TapGestureRecognizer> pick)
		{
			foreach (var view in Around(item).OfType<View>()) {
				var tap = pick(view.GestureRecognizers.OfType<TapGestureRecognizer>());
				if (tap != null) {
					tap.SendTapped(view);
					return true;
				}
			}
			return false;
		}

		/// <summary>Two quick taps: Android's gesture handler raises the recognizer that asks for two.</summary>
		public string DoubleTap(Item item)
		{
			return SendTapped(item, taps => taps.FirstOrDefault(g => g.NumberOfTapsRequired == 2)) ? null : "(nothing there reacts to a double tap)";
		}

		/// <summary>A fling to the end of the scroll view around the item (or the page's first): its renderer reports the position.</summary>
		public string Scroll(Item item)
		{
			var scroll = Around(item).OfType<ScrollView>().FirstOrDefault() ?? FirstScrollView(Shown().Last());
			if (scroll == null) {
				return "(nothing there scrolls)";
			}
			((IScrollViewController)scroll).SetScrolledPosition(scroll.ScrollX, Math.Max(0, scroll.ContentSize.Height - scroll.Height));
			return null;
		}

		static ScrollView FirstScrollView(Element element) => element as ScrollView
			?? ((IElementController)element).LogicalChildren.Select(FirstScrollView).FirstOrDefault(s => s != null);

		/// <summary>Taps into the field (it takes the focus), types the text and presses the keyboard's action key.</summary>
		public string Type(Item item, string value)
		{
			if (item.Target is InputView input && input != focused) {
				((IVisualElementController)focused)?.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
				((IVisualElementController)input).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
				focused = input;
			}
			switch (item.Target) {
				case SearchBar search:
					search.Text = value;
					search.OnSearchButtonPressed();
					return null;
				case Entry entry:
					entry.Text = value;
					entry.SendCompleted();
					return null;
				case Editor editor:
					editor.Text = value;
					editor.SendCompleted();
					return null;
			}
			return "(that is not a text field)";
		}

		public string Set(Item item, string value)
		{
			switch (item.Target) {
				case Switch sw:
					sw.IsToggled = value == "on" || value == "true" || value == "1";
					return null;
				case Slider slider:
					slider.Value = double.Parse(value);
					return null;
				case Stepper stepper:
					stepper.Value = double.Parse(value);
					return null;
				case Picker picker:
					picker.SelectedIndex = int.TryParse(value, out int index) ? index - 1 : picker.Items.IndexOf(value);
					return null;
			}
			return "(that has no value to set)";
		}

		public string Pull(Item item)
		{
			foreach (var element in Around(item)) {
				if (element is PullToRefreshLayout layout) {
					layout.IsRefreshing = true;
					layout.RefreshCommand?.Execute(null);
					return null;
				}
				if (element is ListView list && list.IsPullToRefreshEnabled) {
					list.BeginRefresh();
					return null;
				}
			}
			return "(nothing there can be pulled to refresh)";
		}

		/// <summary>Paints the canvas through its own paint code into a PNG, at the phone's scale (360 dp wide and square unless it asks for a size).</summary>
		public string Draw(Item item, string file)
		{
			if (!(item.Target is SKCanvasView canvas)) {
				return "(that is not a canvas)";
			}
			var width = (canvas.WidthRequest > 0 ? canvas.WidthRequest : 360) * Device.Info.ScalingFactor;
			var info = new SKImageInfo((int)width, (int)(canvas.HeightRequest > 0 ? canvas.HeightRequest * Device.Info.ScalingFactor : width));
			using (var surface = SKSurface.Create(info)) {
				((ISKCanvasViewController)canvas).OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
				using (var image = surface.Snapshot())
				using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
				using (var stream = File.Create(file)) {
					data.SaveTo(stream);
				}
			}
			return $"(drew {info.Width}x{info.Height} into {file})";
		}

		/// <summary>Android's back key: closes the menu, else the top modal or the page goes back; returns false when the app would close.</summary>
		public bool Back()
		{
			var flyout = Shown().OfType<FlyoutPage>().FirstOrDefault();
			if (flyout != null && flyout.IsPresented) {
				flyout.IsPresented = false;
				return true;
			}
			var modal = app.MainPage.Navigation.ModalStack.LastOrDefault();
			if (modal != null) {
				if (!modal.SendBackButtonPressed()) {
					app.MainPage.Navigation.PopModalAsync();
				}
				return true;
			}
			return app.MainPage.SendBackButtonPressed();
		}
	}
}
