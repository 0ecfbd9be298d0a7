/*
 * Draws one row of the chat list from a ChatViewModel. Each time the binding context becomes such
 * a model, the cell throws away its old view and builds a new horizontal layout: a type icon, the
 * title over the last message, and the time over an unread marker. The icon is chosen once, when
 * the cell is built. The texts, the online color and the unread visibility are data bindings
 * against the same model, so only those follow later changes.
 */
using System.Windows.Input;
using Xamarin.Forms;
using quanoZa;
using quanoZa.Helpers;
using quanoZa.ViewModels;
using FFImageLoading.Forms;
using FormsPlugin.Iconize;
using Plugin.Iconize;

namespace quanoZa.Controls
{
    public class ChatViewCell : ViewCell
    {
        /// <summary>
        /// Model captured in OnBindingContextChanged; BuildCell reads it and expects it to be
        /// non-null.
        /// </summary>
        ChatViewModel _viewModel;

        public ChatViewCell()
        {
        }

        /// <summary>
        /// Rebuilds the whole View for each new ChatViewModel context, so a reused cell gets fresh
        /// controls rather than patched ones.
        /// </summary>
        void BuildCell()
        {
            var contactType = new IconImage { IconSize = 38, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Start };
            // Group chats pick among three icons in a fixed light blue; one-to-one chats pick a
            // person or bot icon colored by presence.
            if (_viewModel.IsGroupChat)
            {
                // The GroupUnit kind is checked before the broadcast flag, so a GroupUnit that is
                // also a broadcast still shows the users icon.
                if (_viewModel.Chat.Kind == ContactKind.GroupUnit)
                    contactType.Icon = Plugin.Iconize.Iconize.FindIconForKey("fa-users").Key;
                else if (_viewModel.IsBroadcast)
                    contactType.Icon = Plugin.Iconize.Iconize.FindIconForKey("fa-bullhorn").Key;
                else
                    contactType.Icon = Plugin.Iconize.Iconize.FindIconForKey("fa-comments").Key;
                contactType.IconColor = Color.LightBlue;
            }
            else
            {
                if (_viewModel.IsBot)
                    contactType.Icon = Plugin.Iconize.Iconize.FindIconForKey("fa-android").Key;
                else
                    contactType.Icon = Plugin.Iconize.Iconize.FindIconForKey("fa-user").Key;
                // The color follows IsOnline through the converter, so it updates without
                // rebuilding the cell.
                contactType.SetBinding(IconImage.IconColorProperty, new Binding("IsOnline", converter: new BoolToColorConverter()));
            }

            // This negative top margin, together with the -7 on the message label, pulls the title
            // and the last message closer together.
            var title = new Label { Margin=new Thickness( 0, -3, 0, 0 ), VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.FillAndExpand, 
                LineBreakMode = LineBreakMode.TailTruncation, FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)), FontFamily= "HelveticaNeue-Light" };
            title.SetBinding(Label.TextProperty, new Binding("Title"));

            var timeLbl = new Label { VerticalOptions = LayoutOptions.End, MinimumWidthRequest=30, HorizontalOptions = LayoutOptions.End, FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)), FontFamily = "HelveticaNeue-Light" };
            timeLbl.SetBinding(Label.TextProperty, new Binding("LastMessageTimeStr"));
            timeLbl.Margin = new Thickness(0, 0, 0, 0);

            var message = new Label { VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.FillAndExpand, 
                LineBreakMode = LineBreakMode.TailTruncation, FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)), FontFamily = "HelveticaNeue-Light" };
            // Bot chats leave the preview label unbound, so it shows no text.
            if (!_viewModel.IsBot)
                message.SetBinding(Label.TextProperty, new Binding("LastMessageText"));
            message.Margin = new Thickness(0, -7, 0, 0);

            var titleLayout = new StackLayout { Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(0), Margin = new Thickness(0) };
            titleLayout.Children.Add(title);
            titleLayout.Children.Add(message);

            var unreadIcon = new IconImage { IconColor = Color.LightBlue, IconSize = 22, VerticalOptions = LayoutOptions.End, HorizontalOptions = LayoutOptions.EndAndExpand };
            unreadIcon.Icon = Plugin.Iconize.Iconize.FindIconForKey("fa-envelope").Key;
            // The envelope shows only while IsUnreadMessages is true, under the time label in the
            // right column.
            unreadIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsUnreadMessages"));

            var unreadLayout = new StackLayout { Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.Fill, Padding = new Thickness(0), Margin = new Thickness(0) };
            unreadLayout.Children.Add(timeLbl);
            unreadLayout.Children.Add(unreadIcon);

            // Left to right: type icon, then the expanding title column, then the time and unread
            // column pinned at the end.
            var contentLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 10, 20, 10),
                Margin = new Thickness(0),
                Children = {
                    contactType,
                    titleLayout,
                    unreadLayout
                }
            };

            View = contentLayout;
            
        }

        /// <summary>
        /// A context that is null or not a ChatViewModel leaves the existing View in place.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            _viewModel = BindingContext as ChatViewModel;
            if (_viewModel != null)
            {
                BuildCell();
            }
        }
    }
}
