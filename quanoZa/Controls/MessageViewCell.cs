/*
 * Renders one chat message as a list cell, picking its layout from the bound ChatMessage each time
 * the binding context changes. Time-marker messages become a small centered gray timestamp. Every
 * other message becomes a bordered bubble, aligned right and tinted for the user's own messages
 * and aligned left for others. What goes in the bubble depends on the message text: plain text, a
 * stored or not-yet-downloaded image, a binary attachment, a list of market items, or text with
 * URLs split into styled spans. Taps on market-item authors and on URL text are published through
 * MessagingCenter, so subscribers decide what happens next.
 */
using System;

using Xamarin.Forms;
using quanoZa.Helpers;
using FormsPlugin.Iconize;
using Plugin.Iconize;
using Plugin.DeviceInfo;
using FFImageLoading.Forms;
using FFImageLoading;
using quanoZa.Models;
using System.Collections.Generic;
using quanoZa.Services;
using System.Text.RegularExpressions;

namespace quanoZa.Controls
{
	public class MessageViewCell : ViewCell
	{
		/// <summary>
		/// Holds the current bound message. It is set on each binding change and read by both
		/// builder methods, which assume it is non-null.
		/// </summary>
		ChatMessage _viewModel;

		/// <summary>
		/// The cell's View is rebuilt from scratch on every binding change, so a recycled cell
		/// never keeps controls from its previous message. A context that is not a ChatMessage,
		/// including null, leaves the existing View as it was.
		/// </summary>
		protected override void OnBindingContextChanged ()
		{
			base.OnBindingContextChanged ();

			_viewModel = BindingContext as ChatMessage;

			if (_viewModel != null) {
				if (!_viewModel.IsServiceMsg_Time) {
					BuildCell ();
				} else {
					BuildServiceCell ();
				}
			}
		}

		/// <summary>
		/// Builds the timestamp-only cell: the time of day alone for messages dated today, with day
		/// and month added otherwise, inside a dark gray pill centered in the row.
		/// </summary>
		private void BuildServiceCell ()
		{
			var label = new Label { 
				TextColor = Color.WhiteSmoke,
				FontSize = Device.GetNamedSize (NamedSize.Micro, typeof(Label)),
				Margin = new Thickness (0, 0,0, 0),
				HorizontalOptions = LayoutOptions.Center
			};

			// Only the date parts are compared with the device's local today, so the format
			// switches at midnight, not 24 hours after the message.
			if (_viewModel.Time.Date.Equals (DateTime.Today.Date))
				label.Text = _viewModel.Time.ToString ("HH:mm");
			else
				label.Text = _viewModel.Time.ToString ("dd.MM HH:mm");

			// Picks a font per platform; a platform not listed keeps the Label's default font. The
			// same switch recurs below for every text label.
			switch (Device.RuntimePlatform) {

			case Device.iOS:
				label.FontFamily = "HelveticaNeue-Medium";
				break;

			case Device.Android:
				label.FontFamily = "Droid Sans Mono";
				break;

			case Device.WinPhone:
				label.FontFamily = "Comic Sans MS";
				break;
			}

			var _messageFrame = new Frame { 
				BackgroundColor = Color.DarkGray,
				Padding = new Thickness (4, 2, 4, 2),
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Center,
				CornerRadius = 3,
				HasShadow = false,
				Content = label
			};

			View = _messageFrame;
		}

		/// <summary>
		/// Builds a message bubble as a vertical stack whose children depend on the message kind.
		/// It then wraps the stack in a Frame whose alignment, color and margins reflect who sent
		/// the message.
		/// </summary>
		private void BuildCell ()
		{
			var stack = new StackLayout { 
				Orientation = StackOrientation.Vertical,
				Padding = new Thickness (3, 3, 3, 3),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			// The author's name is shown only for other people's messages in group threads. It
			// binds to Name on the binding context instead of copying the value.
			if (!_viewModel.SelfMsg && _viewModel.IsGroupThreadMsg) {
				var authorName = new Label {
					VerticalOptions = LayoutOptions.Center,
					HorizontalOptions = LayoutOptions.Start,
					FontSize = Device.GetNamedSize (NamedSize.Small, typeof(Label)),
					FontAttributes = FontAttributes.Bold
				};

				authorName.SetBinding (Label.TextProperty, "Name");

				switch (Device.RuntimePlatform) {

				case Device.iOS:
					authorName.FontFamily = "HelveticaNeue-Medium";
					break;

				case Device.Android:
					authorName.FontFamily = "Droid Sans Mono";
					break;

				case Device.WinPhone:
					authorName.FontFamily = "Comic Sans MS";
					break;
				}

				stack.Children.Add (authorName);
			}

			// Any URL anywhere in the text sends the whole message down the formatted-span branch
			// below, which skips the image, attachment and market-item handling.
			if (!StringContainsUrl (_viewModel.Message)) {
				var label = new Label { 
					Text = _viewModel.Message,
					VerticalOptions = LayoutOptions.FillAndExpand,
					FontSize = Device.GetNamedSize (NamedSize.Small, typeof(Label)),
					Margin = new Thickness (5, 5, 5, 0)
				};

				// On iOS, every message except image messages gets one extra trailing line break
				// appended to its label text.
				if (Device.RuntimePlatform == Device.iOS && !_viewModel.Message.Contains (ChatMessageData.ImgKey)) {
					label.Text = _viewModel.Message + Environment.NewLine;
				} 

				switch (Device.RuntimePlatform) {

				case Device.iOS:
					label.FontFamily = "HelveticaNeue-Light";
					break;

				case Device.Android:
					label.FontFamily = "Droid Sans Mono";
					break;

				case Device.WinPhone:
					label.FontFamily = "Comic Sans MS";
					break;
				}
				label.LineBreakMode = LineBreakMode.WordWrap;
				if (_viewModel.SelfMsg) {
					label.HorizontalOptions = LayoutOptions.End;
				}
				// The plain label is shown only for messages that carry none of the three payload
				// keys. Image and market-item messages show their parsed payload instead, and
				// binary messages reuse this same label inside their attachment row.
				if (!_viewModel.Message.Contains (ChatMessageData.ImgKey) && 
				    !_viewModel.Message.Contains (ChatMessageData.BinaryKey) &&
				    !_viewModel.Message.Contains (ChatMessageData.MarketItemKey))
					stack.Children.Add (label);

				// Image messages are looked up in local storage by file name; an empty name adds
				// nothing to the bubble.
				if (_viewModel.Message.Contains (ChatMessageData.ImgKey)) {
					var imgData = _viewModel.ParseMessageData as ChatMessageDataImage;
					var fileName = imgData.name; 

					if (!string.IsNullOrEmpty (fileName)) {
						// When the file is not yet stored, a download icon with the image title
						// and its size in Kb takes the picture's place.
						if (!DependencyService.Get<IStorage> ().Exists (fileName)) {
							var downloadStack = new StackLayout { 
								Orientation = StackOrientation.Horizontal,
								Padding = new Thickness (0, 0, 0, 0)
							};

							var img = new IconImage { 
								Icon = Iconize.FindIconForKey ("fa-download").Key,
								IconColor = Color.Gray,
								IconSize = 20,
								VerticalOptions = LayoutOptions.Center,
								HorizontalOptions = LayoutOptions.Start,
								Margin = new Thickness (0, 0, 0, 0)
							};
							downloadStack.Children.Add (img);

							var text = string.Format ("{0}, {1} Kb", imgData.title, imgData.size);
							var nameLabel = new Label { 
								Text = text,
								FontSize = Device.GetNamedSize (NamedSize.Small, typeof(Label)),
								Margin = new Thickness (0, 0, 0, 0),
								LineBreakMode = LineBreakMode.CharacterWrap
							};

							downloadStack.Children.Add (nameLabel);
							stack.Children.Add (downloadStack);

						} else {
					
							// A stored file is loaded as bytes and shown downsampled to the view
							// size, with no retries.
							var img = new CachedImage {
								VerticalOptions = LayoutOptions.FillAndExpand,
								HorizontalOptions = LayoutOptions.FillAndExpand,
								DownsampleToViewSize = true,
								RetryCount = 0,
								RetryDelay = 250,
								Aspect = Aspect.AspectFit
							};

							// On iOS the height is fixed at 152. The width follows the stored w/h
							// ratio, or is 200 when either dimension is 0, and that zero check
							// also keeps the division from running on a zero divisor.
							if (Device.RuntimePlatform.Equals (Device.iOS)) {
								double widthRequest = 152;
								double hightRequest = (imgData.w == 0 || imgData.h == 0) ? 200 : widthRequest * (imgData.w / imgData.h);
								img.WidthRequest = hightRequest;
								img.HeightRequest = widthRequest;
							}

							// Android requests a width of 200, with a minimum of 100 in both
							// directions.
							if (Device.RuntimePlatform.Equals (Device.Android)) {
								img.MinimumWidthRequest = img.MinimumHeightRequest = 100;
								img.WidthRequest = 200;
							}

							var imgBytes = DependencyService.Get<IStorage> ().GetImage (fileName);
							// The factory builds a fresh MemoryStream over the same byte array
							// each time it is called, so the image source can be read more than
							// once.
							img.Source = ImageSource.FromStream (() => new System.IO.MemoryStream (imgBytes));
							stack.Children.Add (img);
						}
					}
				}

				// Binary attachments show a download icon next to the earlier label, whose text is
				// replaced by the attachment title and size in Kb. That label was not added to the
				// stack above, so it appears only here.
				if (_viewModel.Message.Contains (ChatMessageData.BinaryKey)) {
					var docStack = new StackLayout { 
						Orientation = StackOrientation.Horizontal
					};

					IconImage img = new IconImage { 
						Icon = Iconize.FindIconForKey ("fa-download").Key,
						IconColor = Color.DimGray,
						IconSize = 15,
						VerticalOptions = LayoutOptions.Center,
						HorizontalOptions = LayoutOptions.Start
					};

					docStack.Children.Add (img);

					var docData = _viewModel.ParseMessageData as ChatMessageDataBinary;
					label.Text = string.Format ("{0}, {1}Kb", docData.title, docData.size);
					docStack.Children.Add (label);

					stack.Children.Add (docStack);
				}

				// Each market item adds a title line with a tappable author row underneath. All
				// items share one vertical stack with no spacing.
				if (_viewModel.Message.Contains (ChatMessageData.MarketItemKey)) {
					var marketItemStack = new StackLayout { 
						Orientation = StackOrientation.Vertical,
						Padding = new Thickness (0, 0, 0, 0),
						Margin = new Thickness (0, 0, 0, 0),
						Spacing = 0
					};

					var marketItemData = _viewModel.ParseMessageData as ChatMessageDataMarketItems;

					foreach (var item in marketItemData.Items) {
						var marketItemTitleLabel = new Label ()
						{
							Text = item.Title,
							Margin = new Thickness (0, 0, 0, 0)
						};
						marketItemStack.Children.Add (marketItemTitleLabel);

						var authorStack = new StackLayout { 
							Orientation = StackOrientation.Horizontal,
							Padding = new Thickness (0, 0, 0, 0),
							Margin = new Thickness (0, 0, 0, 5)
						};

						var authorUrlIconImage = new IconImage()
						{
							Icon = Iconize.FindIconForKey ("fa-user").Key,
							Margin = new Thickness (0, 0, 0, 0),
							IconColor = Color.DimGray,
							IconSize = 15,
							VerticalOptions = LayoutOptions.Center,
							HorizontalOptions = LayoutOptions.Start
						};
						authorStack.Children.Add (authorUrlIconImage);

						var authorUrlLabel = new Label ()
						{
							Text = item.ChatUserName,
							Margin = new Thickness (0, 0, 0, 0)
						};
						authorStack.Children.Add (authorUrlLabel);

						var authorGestureRecognizer = new TapGestureRecognizer();
						// The lambda captures the loop variable, which C# scopes to each iteration
						// of a foreach, so each row opens the thread of its own item's author.
						authorGestureRecognizer.Tapped += (s, e) => {
							UserLabel_OnTapped(item.ChatUserID.ToString(), item.ChatUserName);
						};
						authorStack.GestureRecognizers.Add (authorGestureRecognizer);

						marketItemStack.Children.Add (authorStack);
					}

					stack.Children.Add (marketItemStack);
				}
			} else {
				var urlPartsList = ExtractUrlsFromText (_viewModel.Message);

				var fs = new FormattedString ();

				foreach (var urlParts in urlPartsList) {
					if (urlParts.Item2) {
						fs.Spans.Add (new Span 
							{ Text = urlParts.Item1, ForegroundColor = Color.SteelBlue, FontAttributes = FontAttributes.Italic });
					} else {
						fs.Spans.Add (new Span { Text = urlParts.Item1 });
					}
				}

				var urlLabel = new Label () {
					Margin = new Thickness (5, 5, 5, 0),
					LineBreakMode = LineBreakMode.WordWrap
				};

				if (_viewModel.SelfMsg) {
					urlLabel.HorizontalOptions = LayoutOptions.End;
				}

				urlLabel.VerticalOptions = LayoutOptions.FillAndExpand;
				urlLabel.FontSize = Device.GetNamedSize (NamedSize.Small, typeof(Label));

				switch (Device.RuntimePlatform) {

				case Device.iOS:
					urlLabel.FontFamily = "HelveticaNeue-Light";
					break;

				case Device.Android:
					urlLabel.FontFamily = "Droid Sans Mono";
					break;

				case Device.WinPhone:
					urlLabel.FontFamily = "Comic Sans MS";
					break;
				}

				urlLabel.FormattedText = fs;

				// One recognizer covers the whole label because the spans have no taps of their
				// own, so a tap anywhere on the text offers every URL in it.
				var tapGestureRecognizer = new TapGestureRecognizer();
				tapGestureRecognizer.Tapped += (s, e) => {
					UrlLabel_OnTapped(s, e);
				};
				urlLabel.GestureRecognizers.Add (tapGestureRecognizer);

				stack.Children.Add (urlLabel);
			}

			// The frame has an accent outline and a 6-point corner radius. The 50-unit margin on
			// the side away from the sender keeps bubbles from spanning the full row.
			var _messageFrame = new Frame { 
				BackgroundColor = Color.Transparent,
				Padding = new Thickness (3, 3, 3, 3),
				VerticalOptions = LayoutOptions.FillAndExpand,
				OutlineColor = Color.Accent,
				CornerRadius = 6,
				Content = stack
			};

			if (_viewModel.SelfMsg) {
				_messageFrame.HorizontalOptions = LayoutOptions.End;
				_messageFrame.BackgroundColor = Color.LightBlue;
				_messageFrame.Margin = new Thickness (50, 3, 10, 3);
			} else {
				_messageFrame.HorizontalOptions = LayoutOptions.Start;
				_messageFrame.BackgroundColor = Color.White;
				_messageFrame.Margin = new Thickness (10, 3, 50, 3);
			}

			View = _messageFrame;
		}
		/// <summary>
		/// Publishes the user ID and name as a two-element array under "ShowThread", with this cell
		/// as sender, for any subscriber to open that user's thread.
		/// </summary>
		private void UserLabel_OnTapped(string id, string name)
		{
			MessagingCenter.Send<ViewCell, string[]>(this, "ShowThread", new string[] { id, name });
		}

		/// <summary>
		/// Collects the text of each span that itself contains a URL, in span order, and publishes
		/// the list under "ShowChooseUrlList". Plain-text spans are left out.
		/// </summary>
		private void UrlLabel_OnTapped(object sender, EventArgs args)
		{
			var urlList = new List<string> ();

			foreach (var span in (sender as Label).FormattedText.Spans) {
				if (StringContainsUrl (span.Text)) {
					urlList.Add (span.Text);
				}
			}

			MessagingCenter.Send<ViewCell, List<string>>(this, "ShowChooseUrlList", urlList);
		}

		private string ConvertUrlsToLinks(string msg) {
			string regex = @"((www\.|(http|https|ftp|news|file)+\:\/\/)[&#95;.a-z0-9-]+\.[a-z0-9\/&#95;:@=.+?,##%&~-]*[^.|\'|\# |!|\(|?|,| |>|<|;|\)])";
			Regex r = new Regex(regex, RegexOptions.IgnoreCase);
			return r.Replace(msg, "<a href=\"$1\" target=\"&#95;blank\">$1</a>").Replace("href=\"www", "href=\"http://www");
		}

		private bool StringContainsUrl(string s) {
			string regex = @"((www\.|(http|https|ftp|news|file)+\:\/\/)[&#95;.a-z0-9-]+\.[a-z0-9\/&#95;:@=.+?,##%&~-]*[^.|\'|\# |!|\(|?|,| |>|<|;|\)])";
			Regex r = new Regex (regex, RegexOptions.IgnoreCase);
			return r.IsMatch (s);
		}

		/// <summary>
		/// Splits the message into ordered pieces that together rebuild the text, flagging each URL
		/// match true and the text around it false. A message with no URLs comes back as one false
		/// piece, and an empty message as an empty list.
		/// </summary>
		private List<Tuple<string, bool>> ExtractUrlsFromText(string msg) {
			var urlList = new List<Tuple<string, bool>> ();

			string regex = @"((www\.|(http|https|ftp|news|file)+\:\/\/)[&#95;.a-z0-9-]+\.[a-z0-9\/&#95;:@=.+?,##%&~-]*[^.|\'|\# |!|\(|?|,| |>|<|;|\)])";
			Regex r = new Regex(regex, RegexOptions.IgnoreCase);

			MatchCollection matches = r.Matches(msg);

			var prevIndex = 0;

			foreach (Match match in matches)
			{
				if (match.Index > 0) {
					urlList.Add (Tuple.Create<string, bool>(msg.Substring (prevIndex, match.Index - prevIndex), false));
				}

				urlList.Add(Tuple.Create<string, bool>(match.Value, true));

				// prevIndex marks where the next non-URL piece starts; the tail after the last
				// match is added below.
				prevIndex = match.Index + match.Length;
			}

			if (prevIndex < msg.Length) {
				urlList.Add (Tuple.Create<string, bool>(msg.Substring (prevIndex, msg.Length - prevIndex), false));
			}

			return urlList;
		}
			
		/// <summary>
		/// Cancels a web view's own navigation and hands the URL to the device to open instead.
		/// </summary>
		protected void OnNavigating(object sender, WebNavigatingEventArgs e)
		{
			e.Cancel = true;
			Device.OpenUri(new Uri(e.Url));
		}
	}
}
