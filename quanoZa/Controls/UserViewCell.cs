/*
 * Renders one contact row from a bound Chat: a gray icon beside a large, tail-truncated name bound
 * to UserName. The row is rebuilt on each binding change that supplies a non-null Chat.
 */
using System;

using Xamarin.Forms;
using quanoZa.Helpers;
using FormsPlugin.Iconize;
using Plugin.Iconize;

namespace quanoZa.Controls
{
	public class UserViewCell : ViewCell
	{
		quanoZa.Models.Chat _viewModel;

		public UserViewCell() 
		{
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged ();

			_viewModel = BindingContext as quanoZa.Models.Chat;

			if (_viewModel != null) BuildCell ();
		}

		private void BuildCell(){

			var circle = new IconImage { 
				VerticalOptions = LayoutOptions.Center, 
				HorizontalOptions = LayoutOptions.Start,
				IconSize = 20
			};

			// Only GroupUnit gets the group icon; group threads and every other kind show the
			// single-user icon.
			if (_viewModel.Kind.Equals (Helpers.ContactKind.GroupUnit)) {
				circle.Icon = Iconize.FindIconForKey ("fa-users").Key;
			} else {
				circle.Icon = Iconize.FindIconForKey ("fa-user").Key;
			}
			circle.IconColor = Color.Gray;

			var label = new Label { 
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions= LayoutOptions.FillAndExpand,
				FontSize = Device.GetNamedSize (NamedSize.Large, typeof(Label)),
				FontFamily = "HelveticaNeue-Light"				
			};

			label.SetBinding (Label.TextProperty, "UserName");

			var stack = new StackLayout { 
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness (20, 2, 20, 2),
				Margin = new Thickness (0, 0, 0, 0)
			};

			stack.Children.Add (circle);
			stack.Children.Add (label);

			View = stack;

		}
	}
}
