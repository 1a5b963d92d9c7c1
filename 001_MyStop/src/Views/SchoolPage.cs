/*
 * Builds a start screen with a logo, product name, a button that opens a school-district picker,
 * and two info labels, in two layouts: one for portrait and one for landscape. The constructor
 * builds both RelativeLayouts once. A SizeChanged handler then swaps the page Content between them
 * whenever the window's shape changes. Both layouts share one LoginPage instance, which is handed
 * to the SchoolPicker they open, and one tap counter on the logo. LoginModalPage wraps a LoginPage
 * in a CarouselPage that has that page as its only child.
 */
using System;
using Xamarin.Forms;
using Plugin.Connectivity;
using MyStop.requests;
using XLabs.Platform.Device;
using MyStop.resources;
using MyStop.models;
using MyStop.Helpers;
using MyStop.views;
using Xamarin.Forms.Maps;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Analytics;

namespace MyStop.views
{
    /// <summary>
    /// School page.
    /// </summary>
	public class SchoolPage: ContentPage
	{
		private ILoginManager _ilm;
		private User _user;
		private Client _selectedClient;
		LoginPage _loginPage;
		Func<View> portraitView, landscapeView;
		readonly Label label;

        public SchoolPage (ILoginManager ilm, User user) 
		{
			// Only iOS gets a 20-unit top inset. Android and Windows Phone get 0.
			Padding = new Thickness(10, Device.OnPlatform(iOS: 20, Android: 0, WinPhone: 0), 10, 5); 

			_loginPage = new LoginPage ();
			_ilm = ilm;
			_user = user;
			var layout = new RelativeLayout();

			// Each layout is built once here and reused. Until SizeChanged first fires, Content
			// stays unset.
			SetPortraitView(layout, this._ilm);
			SetLandscapeView(new RelativeLayout(), this._ilm);
		
			// Get the Window's Width and Height changes
			SizeChanged += (sender, e) => Content = IsPortrait(this) ? portraitView() : landscapeView();
		}

		/// <summary>
		/// Shared by the logo gesture handlers in both layouts, so taps add up across orientation
		/// changes.
		/// </summary>
		int tapCount = 0;


		/// <summary>
		/// This method sets up the App to work in Landscape orientation
		/// </summary>
		/// <param name="layout">Layout.</param>
		/// <param name="ilm">Ilm.</param>
		void SetLandscapeView(RelativeLayout layout, ILoginManager ilm)
		{

			var imgLogo = new Image
			{
				Source = ImageSource.FromFile("LoginLogo.png"),
				Aspect = Aspect.AspectFit,
			};
			var tgr = new TapGestureRecognizer();
			tgr.Tapped += OnTapGestureRecognizerTapped;
			imgLogo.GestureRecognizers.Add(tgr);

			layout.Children.Add(imgLogo,
				Constraint.RelativeToParent((parent) =>
				{
					return 0;
				}),

				Constraint.RelativeToParent((parent) =>
				{
					return (0);
				}),
				Constraint.RelativeToParent((parent) =>
				{
					// Example with an 800x400 parent: the logo sits at 0,0 and is 400 minus a
					// third of its own width wide, and 133.3 tall.
					return parent.Width / 2 - imgLogo.Width / 3;
				})
				, Constraint.RelativeToParent((parent) =>
				{
					return parent.Height / 3;
				}));

			UpdateConstraintsBasedOnWidth(layout, imgLogo);

			var productLabel = new Label
			{
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				Text = AppStrings.ProductName,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};

			// Starts at the horizontal midpoint and spans the parent width minus the logo width.
			layout.Children.Add(productLabel, Constraint.RelativeToParent((parent) =>
													   {
														   return parent.Width / 2;
													   })
									   , Constraint.RelativeToParent((parent) =>
											 {
												 return 20;
											 })
									   , Constraint.RelativeToParent((parent) =>
											 {
												 return parent.Width - imgLogo.Width;
											 })
									   , null);
			UpdateConstraintsBasedOnWidth(layout, productLabel);


			var _schoolButton = new Button
			{
				Text = "Tap to select a school district",
				CornerRadius = 5,
			};

			layout.Children.Add(_schoolButton, Constraint.RelativeToParent((parent) =>
			{
				return parent.Width / 2;
			})
							   , Constraint.RelativeToParent((parent) =>
							   {
								   // Vertically centres the button on its own measured height. At
								   // a parent height of 400 that is 200 minus half the button
								   // height.
								   return parent.Height / 2 - _schoolButton.Height / 2;
							   })
							   , null, null);

			UpdateConstraintsBasedOnWidth(layout, _schoolButton);

			_schoolButton.IsEnabled = true;
			_schoolButton.Clicked += (sender, e) => 
			{
				// Sets the flag on the shared LoginPage before SchoolPicker receives that same
				// instance. The push is not awaited, so the handler returns at once.
				_loginPage.IsFirstReqSrchSchool = true;
				Navigation.PushModalAsync(new SchoolPicker(_loginPage, ilm));
			};

			var infoLbl1 = new Label
			{
				FontSize = 13.5,
				Text = AppStrings.MainPageInfoText1,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				LineBreakMode = LineBreakMode.WordWrap,
			};

			layout.Children.Add(infoLbl1, Constraint.RelativeToParent((parent) =>
				{
					return  parent.Width / 2;
				})
				, Constraint.RelativeToParent((parent) =>
				{
					// At a height of 400 this centres the label on 266.7. infoLbl2 below starts at
					// 400 / 1.38, about 289.9.
					return parent.Height / 1.5 - infoLbl1.Height / 2;
				})

				, Constraint.RelativeToParent((parent) =>
				{
					return parent.Width / 2;

				})


				, null);


			UpdateConstraintsBasedOnWidth(layout, infoLbl1);

			// A fixed height worked out once from the string length. A 120-character text gives
			// 170 units whatever the font or width.
			var heightLbl = AppStrings.MainPageInfoText2.Length + 50;

			var infoLbl2 = new Label
			{
				FontSize = 11,
				Text = AppStrings.MainPageInfoText2,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				LineBreakMode = LineBreakMode.WordWrap,
				FontAttributes = FontAttributes.Bold,
			};

			if (Device.RuntimePlatform == "Android")
			{
				infoLbl2.FontSize = 14;
			}

			layout.Children.Add(infoLbl2, Constraint.RelativeToParent((parent) =>
			{
				return  parent.Width / 2;
			})
						, Constraint.RelativeToParent((parent) =>
						{
							return  parent.Height / 1.38;
						})

						, Constraint.RelativeToParent((parent) =>
						{
							// Uses the measured width of infoLbl1, so the two labels wrap to the
							// same column width.
							return infoLbl1.Width;

						}
													 )
						, Constraint.RelativeToParent((parent) =>
						{
							return heightLbl;
						}
													 )


						);


			UpdateConstraintsBasedOnWidth(layout, infoLbl2);

			if (Device.RuntimePlatform == "Android")
			{
				// On Android both info labels get the same fixed hex colour. infoLbl2 copies it
				// from infoLbl1 rather than parsing it again.
				infoLbl1.TextColor = Color.FromHex("#969696");
				infoLbl2.TextColor = infoLbl1.TextColor;
			}

			landscapeView = () => layout;
		}

		/// <summary>
		/// This method sets the App to work in Portrait orientation for the mobile
		/// </summary>
		/// <param name="layout">Layout.</param>
		/// <param name="ilm">Ilm.</param>
		void SetPortraitView(RelativeLayout layout, ILoginManager ilm)
		{

			var imgLogo = new Image
			{
				Source = ImageSource.FromFile("LoginLogo.png"),
				Aspect = Aspect.AspectFit,
				HorizontalOptions = LayoutOptions.Center
			};
			var tgr = new TapGestureRecognizer();
			tgr.Tapped += OnTapGestureRecognizerTapped;
			imgLogo.GestureRecognizers.Add(tgr);
			layout.Children.Add(imgLogo,
				Constraint.RelativeToParent((parent) =>
				{
					// Centres the logo on its real width. If it fills its half-width slot on a
					// 400-wide parent, x is 100.
					return parent.Width / 2 - imgLogo.Width / 2;
				}),

				Constraint.RelativeToParent((parent) =>
				{
					return 0;
				}),
				Constraint.RelativeToParent((parent) =>
				{
					return parent.Width / 2;
				})
				, Constraint.RelativeToParent((parent) =>
				{
					return parent.Height / 3;
				}));

			UpdateConstraintsBasedOnWidth(layout, imgLogo);

			var productLabel = new Label
			{
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				Text = AppStrings.ProductName,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};

			layout.Children.Add(productLabel, Constraint.RelativeToParent((parent) =>
			{
				return parent.Width / 2 - productLabel.Width / 2;
			})
							   , Constraint.RelativeToParent((parent) =>
							   {
								   // At a height of 800 this centres the product name on about
								   // 222.2, just above the bottom of the logo's third-height box.
								   return parent.Height / 3.6 - productLabel.Height / 2;
							   })
							   , null, null);
			UpdateConstraintsBasedOnWidth(layout, productLabel);


			var _schoolButton = new Button
			{
				Text = "Tap to select a school district",
				CornerRadius = 5,
			};
			layout.Children.Add(_schoolButton, Constraint.RelativeToParent((parent) =>
			{
				// Button width and height come from measuring because only the position is
				// constrained. That is why it also needs the width-change relayout below.
				return parent.Width / 2 - _schoolButton.Width / 2;
			})
							   , Constraint.RelativeToParent((parent) =>
							   {
								   return parent.Height / 2 - _schoolButton.Height / 2;
							   })
							   , null, null);
			UpdateConstraintsBasedOnWidth(layout, _schoolButton);

			_schoolButton.IsEnabled = true;
			_schoolButton.Clicked += (sender, e) => 
				{
					_loginPage.IsFirstReqSrchSchool = true;
					Navigation.PushModalAsync(new SchoolPicker(_loginPage, ilm));
				};

			var infoLbl1 = new Label
			{
				FontSize = 13.5,
				Text = AppStrings.MainPageInfoText1,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};

			layout.Children.Add(infoLbl1, Constraint.RelativeToParent((parent) =>
				{
					return parent.Width / 2 - infoLbl1.Width / 2;
				})
				, Constraint.RelativeToParent((parent) =>
				{
					return parent.Height / 1.6 - infoLbl1.Height / 2;
				})
				, null, null);

			UpdateConstraintsBasedOnWidth(layout, infoLbl1);

            var infoLbl2 = new Label
            {
                FontSize = 11,
                Text = AppStrings.MainPageInfoText2,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                LineBreakMode = LineBreakMode.WordWrap,
                FontAttributes = FontAttributes.Bold,

            };

            if (Device.RuntimePlatform == "Android")
            {
                infoLbl2.FontSize = 14;
            }
			var heightLbl = AppStrings.MainPageInfoText2.Length + 50;

			layout.Children.Add(infoLbl2, Constraint.RelativeToParent((parent) =>
			{
				// Takes infoLbl1's left edge, not its own, so both labels start in one column. The
				// width is infoLbl1's plus 10.
				return parent.Width / 2 - infoLbl1.Width / 2;
			})
						, Constraint.RelativeToParent((parent) =>
						{
							// Same divisor as infoLbl1's centre line, so this label's top lies at
							// the first label's vertical midpoint.
							return parent.Height / 1.6;

						})

						, Constraint.RelativeToParent((parent) =>
						{
							return infoLbl1.Width + 10;

						}
													 )
						, Constraint.RelativeToParent((parent) =>
						{
							return heightLbl;
						}
													 )

						);

			UpdateConstraintsBasedOnWidth(layout, infoLbl2);

			if(Device.RuntimePlatform == "Android")
			{
				infoLbl1.TextColor = Color.FromHex("#969696");
				infoLbl2.TextColor = infoLbl1.TextColor;
			}

			portraitView = () => layout;
		}

        /// <summary>
        /// A square window counts as landscape because the comparison is strict.
        /// </summary>
        public static bool IsPortrait(Page p)
        {
            return p.Width < p.Height;
        }

        public Client SelectedClient {
            get { return _selectedClient; }
            set {
                _selectedClient = value;

            }
        }

        /// <summary>
        /// Runs for the logo in either layout. From the sixth tap on, every tap sets the service
        /// base URL and the internal-mode setting again.
        /// </summary>
        void OnTapGestureRecognizerTapped(object sender, EventArgs args)
        {
			tapCount++;
            if (tapCount > 5) {
				App.current.AzureBaseUrl = "https://clientlist.example/api/";
                AppSettings.InternalMode = "true";
            }
        }


		/// <summary>
		/// Constraints that read a view's own Width are worked out with whatever width it had at
		/// that moment. When the measured Width changes, ForceLayout runs them again so the
		/// centring uses the real size. Each call adds a handler that is never removed.
		/// </summary>
		public static void UpdateConstraintsBasedOnWidth(RelativeLayout layout, View view)
		{
			view.PropertyChanged += (sender, e) =>
			{
				if (e.PropertyName == "Width")
				{
					layout.ForceLayout();
				}
			};
		}

    }


	/// <summary>
	/// Hosts a login page as the single, selected page of a carousel.
	/// </summary>
	public class LoginModalPage : CarouselPage
	{


		readonly ContentPage login;

        public LoginModalPage(ILoginManager ilm, string message)
		{


			// Builds a fresh LoginPage and keeps it in the login field.
			login = new LoginPage(ilm, message);

			Children.Add(login);
			SelectedItem = login;
		}
        /// <summary>
        /// Uses the LoginPage the caller passes in, so the caller's instance is what appears. The
        /// ilm and message arguments go unused here.
        /// </summary>
        public LoginModalPage(ILoginManager ilm, LoginPage loginPage, string message)
        {


            Children.Add(loginPage);
            SelectedItem = loginPage;
        }

	}
}
