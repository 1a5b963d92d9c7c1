/*
 * Shows a login screen that builds a portrait and a landscape arrangement of the same controls in
 * the constructor, then shows one of them, chosen by page shape, each time the page appears.
 * OnAppearing asks the service for its version. When the version passes given thresholds, it loads
 * district contact details and the password-retrieval flag and rebuilds the matching link buttons
 * for the current orientation before choosing the layout. The username and password fields of the
 * two arrangements copy each other's text, so RequestForLoginAsync can read only the portrait
 * fields whichever arrangement the user typed in. A successful login stores the credentials and
 * login GUID in AppSettings, marks App.user logged in and calls the login manager's ShowMainPage.
 */
using System;
using MyStop.business;
using MyStop.data;
using MyStop.models;
using MyStop.views.layout;
using Xamarin.Forms;

namespace MyStop.views
{
    public class LoginPage : ContentPage
    {
        #region Members
        double _width;
        double _height;
        /// <summary>
        /// Error text shown in red under the login button in both arrangements. Both error labels
        /// bind to it once in the Set*View methods, and this auto-property raises no change
        /// notification, so assigning it later does not update them.
        /// </summary>
        public string ErrorMessage { get; set; }
        Button _loginButtonP;
        Button _loginButtonL;
        Entry passwordP;
        Entry usernameP;
        LoginLandscapeEntry passwordL;
        LoginLandscapeEntry usernameL;
        public bool IsFirstReqSrchSchool { get; set; } 
        Label _ErrorLabelP;
        Label _ErrorLabelL;
        /// <summary>
        /// sviewP hosts whichever layout is chosen on iOS; on other platforms HandleLayoutChange
        /// sets the layout directly as the page content.
        /// </summary>
        ScrollView sviewP = new ScrollView();
        ScrollView sviewL = new ScrollView();
        /// <summary>
        /// playout and llayout receive all their controls once from the constructor;
        /// UpdateContactText and UpdatePswdRetrievalText later remove and re-add link buttons in
        /// them.
        /// </summary>
        RelativeLayout playout = new RelativeLayout();
        RelativeLayout llayout = new RelativeLayout();
        ILoginManager _ilm;
        Label _schoolLblHeaderP;
        Label _schoolLblHeaderL;
        Button _schoolLblFooterP;
        Button _schoolLblFooterL;
        Client _selectedClient;
        Button _distContactInfoP;
        Button _distContactInfoL;
        /// <summary>
        /// Raw flag from the service. Only the string "1" turns the forgot-password link on; any
        /// other non-blank value shows it disabled with empty text; null or whitespace skips the
        /// update entirely.
        /// </summary>
        string _isPswdRetrievalEnabled;
        Button _forgotPswdBtnP;
        Button _forgotPswdBtnL;
        private string uname;
        private string pwd;
        /// <summary>
        /// Stays null until OnAppearing fetches it from a new enough service, and UpdateContactText
        /// builds nothing while it is null.
        /// </summary>
        ContactInfoViewModel _contactVm;
        #endregion

        bool unamel;
        bool unamep;
        bool pswdl;
        bool pswdp;
        /// <summary>
        /// Leaves _ilm and both view delegates unset. HandleLayoutChange invokes the delegates that
        /// SetPortraitView and SetLandscapeView assign, and only the other constructor calls those
        /// methods.
        /// </summary>
        public LoginPage() : base()
        {

        }

        #region Construction
        /// <summary>
        /// An empty message falls back to App.user's stored error text, and App.user is marked
        /// logged out. Both layouts are built here, before the page has a size, which is why every
        /// position is a parent-relative constraint evaluated later.
        /// </summary>
        public LoginPage(ILoginManager ilm, string message = "") : base()
        {
            ErrorMessage = message;
            if (string.IsNullOrEmpty(message))
            {
                ErrorMessage = App.user?.ErrorMessage;
            }
            if (App.user != null)
            {
                App.user.IsLoggedIn = false;
            }
            _ilm = ilm;
            if (Device.RuntimePlatform == Device.iOS)
            {
                Padding = new Thickness(10, 20, 10, 5);
            }
            else
            {
                Padding = new Thickness(10, 0, 10, 5);
            }
            SetPortraitView(playout);
            SetLandscapeView(llayout);
        }
        #endregion

        /// <summary>
        /// Accessors to the two built layouts, assigned at the end of SetPortraitView and
        /// SetLandscapeView and invoked by HandleLayoutChange.
        /// </summary>
        Func<View> portraitView;
        Func<View> landscapeView;
        /// <summary>
        /// Resolved lazily through DependencyService and may stay null where no implementation is
        /// registered; each use below checks it for null first.
        /// </summary>
        IHud hud;

        /// <summary>
        /// Rebuilds the district contact button for the current orientation only. It first removes
        /// both old buttons from their layouts, then creates and adds a fresh one for portrait or
        /// landscape as IsPortrait reports now. The other orientation's field keeps its previous
        /// instance, outside any layout. Text and enabled state are then set on whichever fields
        /// are non-null.
        /// </summary>
        private void UpdateContactText()
        {
            if (_contactVm != null)
            {
                playout.Children.Remove(_distContactInfoP);
                llayout.Children.Remove(_distContactInfoL);
                if (IsPortrait(this))
                {
                    // portrait view
                    _distContactInfoP = new Button()
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                        TextColor = Color.FromHex("#4581ed")
                    };
                    _distContactInfoP.BackgroundColor = Color.Transparent;
                    _distContactInfoP.BorderWidth = 0;
                    _distContactInfoP.BorderColor = Color.Transparent;
                    _distContactInfoP.FontAttributes = FontAttributes.Bold;
                    _distContactInfoP.Clicked += this._distContactInfoP_Clicked;
                    // Left edge, at parent height divided by 1.17; on a 760-unit-tall layout that
                    // is about 649.6.
                    playout.Children.Add(
                        _distContactInfoP,
                        Constraint.RelativeToParent(parent => 0),
                        Constraint.RelativeToParent(parent => (parent.Height / 1.17)));
                }
                else
                {
                    // landscape view
                    _distContactInfoL = new Button()
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                        TextColor = Color.FromHex("#4581ed")
                    };
                    _distContactInfoL.BackgroundColor = Color.Transparent;
                    _distContactInfoL.BorderWidth = 0;
                    _distContactInfoL.BorderColor = Color.Transparent;
                    _distContactInfoL.FontAttributes = FontAttributes.Bold;
                    _distContactInfoL.Clicked += this._distContactInfoL_Clicked;
                    // iOS places it higher (height/1.2) than other platforms (height/1.1); on a
                    // 400-unit-tall layout that is about 333.3 versus 363.6.
                    llayout.Children.Add(
                        _distContactInfoL,
                        Constraint.RelativeToParent(parent => 0),
                        Constraint.RelativeToParent(parent => Device.RuntimePlatform == Device.iOS ?
                        parent.Height / 1.2 : parent.Height / 1.1));
                }
                // Either an email or a phone number enables the button; only when both are blank
                // is it disabled with empty text.
                if (string.IsNullOrWhiteSpace(_contactVm.DistrictEmail) && string.IsNullOrWhiteSpace(_contactVm.DistrictPhoneNumber))
                {
                    // none
                    if (_distContactInfoL != null)
                    {
                        _distContactInfoL.IsEnabled = false;
                        _distContactInfoL.Text = "";
                    }
                    if (_distContactInfoP != null)
                    {
                        _distContactInfoP.IsEnabled = false;
                        _distContactInfoP.Text = "";
                    }
                }
                else
                {
                    // contact
                    if (_distContactInfoP != null)
                    {
                        _distContactInfoP.IsEnabled = true;
                        _distContactInfoP.IsVisible = true;
                        _distContactInfoP.Text = "Contact School District";
                    }
                    if (_distContactInfoL != null)
                    {
                        _distContactInfoL.IsEnabled = true;
                        _distContactInfoL.IsVisible = true;
                        _distContactInfoL.Text = "Contact School District";
                    }
                }
            }
        }

        /// <summary>
        /// Same rebuild pattern as UpdateContactText, applied to the forgot-username/password link.
        /// It returns early on a blank flag. Otherwise it removes both old buttons, adds a new one
        /// for the current orientation, and then sets text and enabled state from the flag.
        /// </summary>
        private void UpdatePswdRetrievalText()
        {
            if (string.IsNullOrWhiteSpace(_isPswdRetrievalEnabled))
            {
                return;
            }
            playout.Children.Remove(_forgotPswdBtnP);
            llayout.Children.Remove(_forgotPswdBtnL);
            if (IsPortrait(this))
            {
                // portrait view
                _forgotPswdBtnP = new Button()
                {
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    TextColor = Color.FromHex("#4581ed"),
                    HorizontalOptions = LayoutOptions.End
                };
                _forgotPswdBtnP.BackgroundColor = Color.Transparent;
                _forgotPswdBtnP.BorderWidth = 0;
                _forgotPswdBtnP.BorderColor = Color.Transparent;
                _forgotPswdBtnP.FontAttributes = FontAttributes.Bold;
                _forgotPswdBtnP.Clicked += this._forgotPswdBtnP_Clicked;
                // Sits at height/1.26, above the contact button at height/1.17; for a 760-unit
                // layout that is about 603.2 versus 649.6.
                playout.Children.Add(
                    _forgotPswdBtnP,
                    Constraint.RelativeToParent(parent => 0),
                    Constraint.RelativeToParent(parent => (parent.Height / 1.26)));
            }
            else
            {
                // landscape view
                _forgotPswdBtnL = new Button()
                {
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    TextColor = Color.FromHex("#4581ed")
                };
                _forgotPswdBtnL.BackgroundColor = Color.Transparent;
                _forgotPswdBtnL.BorderWidth = 0;
                _forgotPswdBtnL.BorderColor = Color.Transparent;
                _forgotPswdBtnL.FontAttributes = FontAttributes.Bold;
                _forgotPswdBtnL.Clicked += this._forgotPswdBtnL_Clicked;
                llayout.Children.Add(
                    _forgotPswdBtnL,
                    Constraint.RelativeToParent(parent => 0),
                    Constraint.RelativeToParent(parent => Device.RuntimePlatform == Device.iOS ?
                    parent.Height / 1.35 : parent.Height / 1.25));
            }
            // Compared as a string, so "1" enables the link and "0", "true" or any other value
            // takes the disabled branch.
            if (_isPswdRetrievalEnabled == "1")
            {
                // Enabled
                if (_forgotPswdBtnP != null)
                {
                    _forgotPswdBtnP.IsEnabled = true;
                    _forgotPswdBtnP.IsVisible = true;
                    _forgotPswdBtnP.Text = "Forgot Username/Password";
                }
                if (_forgotPswdBtnL != null)
                {
                    _forgotPswdBtnL.IsEnabled = true;
                    _forgotPswdBtnL.IsVisible = true;
                    _forgotPswdBtnL.Text = "Forgot Username/Password";
                }
            }
            else
            {
                // Disabled
                if (_forgotPswdBtnL != null)
                {
                    _forgotPswdBtnL.IsEnabled = false;
                    _forgotPswdBtnL.Text = "";
                }
                if (_forgotPswdBtnP != null)
                {
                    _forgotPswdBtnP.IsEnabled = false;
                    _forgotPswdBtnP.Text = "";
                }
            }
        }

        /// <summary>
        /// Both forgot-password buttons open the same modal with the contact view model, which is
        /// null if OnAppearing has not fetched contact info.
        /// </summary>
        private void _forgotPswdBtnL_Clicked(object sender, System.EventArgs e)
        {
            Navigation.PushModalAsync(new ForgotPassword(_contactVm));
        }

        private void _forgotPswdBtnP_Clicked(object sender, System.EventArgs e)
        {
            Navigation.PushModalAsync(new ForgotPassword(_contactVm));
        }

        /// <summary>
        /// Runs on every appearance, so the service version, contact info and retrieval flag are
        /// fetched again, and the layout is chosen again, each time the page returns to view.
        /// </summary>
        protected override async void OnAppearing()
        {
            if (hud == null)
            {
                hud = DependencyService.Get<IHud>();
            }

            if (hud != null)
            {
                hud.Show("Getting Service version...");
            }

            var dh = new Helpers.DataHelper();
            // Cleared first so a version left over from an earlier appearance cannot make the
            // check below pass when PopulateServiceVersion does not store a new one.
            AppSettings.ServiceVersion = "";
            await dh.PopulateServiceVersion();
            // A non-blank version means the service answered. Each feature fetch is then gated
            // separately by Versioning.IsNewerThan, so an older service gets neither link rebuilt.
            if (!string.IsNullOrWhiteSpace(AppSettings.ServiceVersion))
            {
                // version is available
                if (Helpers.Versioning.IsNewerThan(Helpers.Versioning.V19))
                {
                    _contactVm = await dh.GetDistrictContactInfo();
                    UpdateContactText();
                }
                if (Helpers.Versioning.IsNewerThan(Helpers.Versioning.V20160841))
                {
                    _isPswdRetrievalEnabled = await dh.GetPasswordRetrievalInfo();
                    UpdatePswdRetrievalText();
                }
                // Chosen after the link buttons are rebuilt, so the content set here already holds
                // them.
                HandleLayoutChange();
                if (hud != null)
                {
                    hud.Dismiss();
                }
            }
            else
            {
                // version could not be obtained
                HandleLayoutChange();
                if (hud != null)
                {
                    hud.Dismiss();
                }
                if (!Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                {
                    await DisplayAlert("My Stop", resources.AppStrings.NoNetworkConnection, "Ok");
                }
                else
                {
                    await DisplayAlert("My Stop", "Unable to connect with the service", "Ok");
                }
            }
            // Reached only after every await above has completed, including any alert the user
            // must close.
            base.OnAppearing();
        }

        #region Portrait layout

        /// <summary>
        /// Builds the portrait arrangement as a vertical stack placed by fractions of the parent
        /// height: logo in the top third, product name at height/3.6, school name at /2.71,
        /// username at /1.9, password at /1.7, login button at /1.4, error text at /1.27 and the
        /// school-change link at /1.09. Centred controls subtract half their own measured size,
        /// which is unknown until layout, hence the UpdateConstraintsBasedOnWidth call after each
        /// add.
        /// </summary>
        public void SetPortraitView(RelativeLayout layout)
        {
            Image imgLogo = new Image
            {
                Source = ImageSource.FromFile("LoginLogo.png"),
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center
            };
            // Logo width is half the parent and its height a third. x centres it by its measured
            // width: a 360-wide parent with a 180-wide logo gives x = 180 - 90 = 90.
            layout.Children.Add(
                imgLogo,
                Constraint.RelativeToParent(parent => parent.Width / 2 - imgLogo.Width / 2),
                Constraint.RelativeToParent(parent => 0),
                Constraint.RelativeToParent(parent => parent.Width / 2),
                Constraint.RelativeToParent(parent => (parent.Height / 3)));

            Label productLabel = new Label
            {
                Text = resources.AppStrings.ProductName,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                HorizontalOptions = LayoutOptions.Center
            };
            layout.Children.Add(
                productLabel,
                Constraint.RelativeToParent(parent => parent.Width / 2 - productLabel.Width / 2),
                Constraint.RelativeToParent(parent => (parent.Height / 3.6) - (productLabel.Height / 2)));
            UpdateConstraintsBasedOnWidth(layout, imgLogo);
            UpdateConstraintsBasedOnWidth(layout, productLabel);
            _schoolLblHeaderP = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = Color.FromHex("#969696")
            };
            // Text comes from this page's ClientAccount, that is AppSettings.SchoolDistrict,
            // through a binding.
            _schoolLblHeaderP.BindingContext = this;
            _schoolLblHeaderP.LineBreakMode = LineBreakMode.WordWrap;
            _schoolLblHeaderP.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            _schoolLblHeaderP.SetBinding(Label.TextProperty, "ClientAccount");
            layout.Children.Add(
                _schoolLblHeaderP,
                Constraint.RelativeToParent(parent => parent.Width / 2 - _schoolLblHeaderP.Width / 2),
                Constraint.RelativeToParent(parent => (parent.Height / 2.71) - (_schoolLblHeaderP.Height / 2)));
            UpdateConstraintsBasedOnWidth(layout, _schoolLblHeaderP);
            // Prefilled from AppSettings.LoginID, which RequestForLoginAsync writes after a
            // successful login.
            if (string.IsNullOrEmpty(AppSettings.LoginID))
            {
                // New User
                usernameP = new Entry()
                {
                    Placeholder = "Username",
                    Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeSentence)
                };
            }
            else
            {
                // Existing user via service external call
                usernameP = new Entry()
                {
                    Text = AppSettings.LoginID,
                    Placeholder = "Username",
                    Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeSentence)
                };
            }
            // Same prefill rule for the password, from AppSettings.Password, which is also saved
            // on a successful login.
            if (string.IsNullOrEmpty(AppSettings.Password))
            {
                // New User
                passwordP = new Entry()
                {
                    Placeholder = "Password",
                    IsPassword = true
                };
            }
            else
            {
                // Existing user via service external call
                passwordP = new Entry()
                {
                    Text = AppSettings.Password,
                    Placeholder = "Password",
                    IsPassword = true
                };
            }

            // These handlers copy each edit into the landscape entries, and the landscape handlers
            // copy back. The echoed assignment sets an equal value, which raises no further
            // TextChanged, so the copying stops after one round trip.
            usernameP.TextChanged += usernameP_TextChanged;
            passwordP.TextChanged += passwordP_TextChanged;
            // Width is parent/1.2 and x centres it: a 360-wide parent gives width 300 and x = 180
            // - 150 = 30.
            layout.Children.Add(
                usernameP,
                Constraint.RelativeToParent(parent => parent.Width / 2 - usernameP.Width / 2),
                Constraint.RelativeToParent(parent => (parent.Height / 1.9) - (usernameP.Height / 2)),
                Constraint.RelativeToParent(parent => parent.Width / 1.2));
            UpdateConstraintsBasedOnWidth(layout, usernameP);
            layout.Children.Add(
                passwordP,
                Constraint.RelativeToParent(parent => parent.Width / 2 - passwordP.Width / 2),
                Constraint.RelativeToParent(parent => (parent.Height / 1.7) - (passwordP.Height / 2)),
                Constraint.RelativeToParent(parent => parent.Width / 1.2));
            UpdateConstraintsBasedOnWidth(layout, passwordP);
            _loginButtonP = new Button()
            {
                Text = "Login",
                CornerRadius = 5
            };
            _loginButtonP.HorizontalOptions = LayoutOptions.FillAndExpand;
            // Assigning Text directly clears this label only; the landscape error label keeps its
            // text. Empty fields are rejected with an alert before any network work starts.
            _loginButtonP.Clicked += async (sender, e) =>
            {
                _ErrorLabelP.Text = "";
                if (string.IsNullOrEmpty(usernameP.Text) || string.IsNullOrEmpty(passwordP.Text))
                {
                    await DisplayAlert("My Stop", "Username and Password are required", "Ok");
                    return;
                }
                await this.RequestForLoginAsync();
            };
            layout.Children.Add(
                _loginButtonP,
                Constraint.RelativeToParent(parent => parent.Width / 2 - _loginButtonP.Width / 2),
                Constraint.RelativeToParent(parent => parent.Height / 1.4 - _loginButtonP.Height / 2),
                Constraint.RelativeToParent(parent => parent.Width / 1.2));
            UpdateConstraintsBasedOnWidth(layout, _loginButtonP);
            _ErrorLabelP = new Label
            {
                Text = ErrorMessage,
                HorizontalTextAlignment = TextAlignment.Start,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = Color.Red,
                LineBreakMode = LineBreakMode.WordWrap
            };
            _ErrorLabelP.BindingContext = this;
            _ErrorLabelP.SetBinding(Label.TextProperty, "ErrorMessage");
            // Anchored at the left edge, with its centre at height/1.27.
            layout.Children.Add(
                _ErrorLabelP,
                Constraint.RelativeToParent(parent => 0),
                Constraint.RelativeToParent(parent => parent.Height / 1.27 - _ErrorLabelP.Height / 2));
            UpdateConstraintsBasedOnWidth(layout, _ErrorLabelP);
            // A borderless, transparent button styled as a link; tapping it opens SchoolPicker
            // with this page and the login manager.
            _schoolLblFooterP = new Button()
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = Color.FromHex("#4581ed"),
                HorizontalOptions = LayoutOptions.Start
            };
            _schoolLblFooterP.BindingContext = this;
            _schoolLblFooterP.BackgroundColor = Color.Transparent;
            _schoolLblFooterP.BorderWidth = 0;
            _schoolLblFooterP.BorderColor = Color.Transparent;
            _schoolLblFooterP.Text = "Not your school";
            _schoolLblFooterP.FontAttributes = FontAttributes.Bold;
            _schoolLblFooterP.Clicked += _schoolLblFooterP_Clicked;
            layout.Children.Add(
                _schoolLblFooterP,
                Constraint.RelativeToParent(parent => 0),
                Constraint.RelativeToParent(parent => parent.Height / 1.09));
            UpdateConstraintsBasedOnWidth(layout, _schoolLblFooterP);
            // Kept as a delegate so HandleLayoutChange can get this layout later without
            // rebuilding it.
            portraitView = () => layout;
        }

        /// <summary>
        /// Opens the contact modal only when the district has an email or a phone number; if both
        /// are blank it returns without navigating.
        /// </summary>
        private void _distContactInfoP_Clicked(object sender, System.EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_contactVm.DistrictEmail)
                && string.IsNullOrWhiteSpace(_contactVm.DistrictPhoneNumber))
            {
                return;
            }
            Navigation.PushModalAsync(new DistrictContactInfo(_contactVm));
        }

        /// <summary>
        /// Clears only the portrait error text, then queues the modal push on the main thread.
        /// </summary>
        private void _schoolLblFooterP_Clicked(object sender, System.EventArgs e)
        {
            _ErrorLabelP.Text = "";
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Navigation.PushModalAsync(new SchoolPicker(this, _ilm));
            });
        }

        /// <summary>
        /// Guarded because the landscape entries do not exist yet while SetPortraitView runs; the
        /// landscape build sets their prefill itself.
        /// </summary>
        private void passwordP_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (passwordL != null)
            {
                passwordL.Text = passwordP.Text;
            }
        }

        private void usernameP_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (usernameL != null)
            {
                usernameL.Text = usernameP.Text;
            }
        }
        #endregion

        #region Landscape Layout
        /// <summary>
        /// Builds the landscape arrangement as two columns. The logo sits on the left. The product
        /// name, school name, credentials, login button, error text and school-change link start at
        /// the horizontal midpoint, and most of them are half the parent's width.
        /// </summary>
        public void SetLandscapeView(RelativeLayout layout)
        {
            Image imgLogo = new Image()
            {
                Source = ImageSource.FromFile("LoginLogo.png"),
                Aspect = Aspect.AspectFit
            };
            // Width is half the parent minus a third of the logo's measured width: a 640-wide
            // parent and a 240-wide logo give 320 - 80 = 240.
            layout.Children.Add(
                imgLogo,
                Constraint.RelativeToParent(parent => 0),
                Constraint.RelativeToParent(parent => 0),
                Constraint.RelativeToParent(parent => parent.Width / 2 - imgLogo.Width / 3),
                Constraint.RelativeToParent(parent => (parent.Height / 3)));
            UpdateConstraintsBasedOnWidth(layout, imgLogo);
            var productLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                Text = resources.AppStrings.ProductName,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            // Height is the product name's character count plus 8, so a 10-character name gets 18
            // units; width is the parent's width minus the logo's.
            layout.Children.Add(
                productLabel,
                Constraint.RelativeToParent(parent => (parent.Width / 2)),
                Constraint.RelativeToParent(parent => 20),
                Constraint.RelativeToParent(parent => parent.Width - imgLogo.Width),
                Constraint.RelativeToParent(parent => (productLabel.Text.Length + 8)));
            UpdateConstraintsBasedOnWidth(layout, productLabel);
            _schoolLblHeaderL = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = Color.FromHex("#969696")
            };
            _schoolLblHeaderL.BindingContext = this;
            _schoolLblHeaderL.LineBreakMode = LineBreakMode.WordWrap;
            _schoolLblHeaderL.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Start;
            _schoolLblHeaderL.SetBinding(Label.TextProperty, "ClientAccount");
            // The height lambda reads Text.Length, so the bound school name must be non-null when
            // layout runs; a 20-character name gives a height of 50.
            layout.Children.Add(
                _schoolLblHeaderL,
                Constraint.RelativeToParent(parent => (parent.Width / 2)),
                Constraint.RelativeToParent(parent => (parent.Height / 5)),
                Constraint.RelativeToParent(parent => (parent.Width / 2)),
                Constraint.RelativeToParent(parent => (_schoolLblHeaderL.Text.Length + 30)));
            UpdateConstraintsBasedOnWidth(layout, _schoolLblHeaderL);
            // Same prefill rules as the portrait entries. They are built after those, so the sync
            // handlers attached below find both pairs present.
            if (string.IsNullOrEmpty(AppSettings.LoginID))
            {
                // New User
                usernameL = new LoginLandscapeEntry()
                {
                    Placeholder = "Username",
                    Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeSentence)
                };
            }
            else
            {
                // Existing user via service external call
                usernameL = new LoginLandscapeEntry()
                {
                    Placeholder = "Username",
                    Text = AppSettings.LoginID,
                    Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeSentence)
                };
            }
            if (string.IsNullOrEmpty(AppSettings.Password))
            {
                // New User
                passwordL = new LoginLandscapeEntry()
                {
                    Placeholder = "Password",
                    IsPassword = true
                };
            }
            else
            {
                // Existing user via service external call
                passwordL = new LoginLandscapeEntry()
                {
                    Placeholder = "Password",
                    Text = AppSettings.Password,
                    IsPassword = true
                };
            }
            // Mirror of the portrait handlers: edits here are copied into usernameP and passwordP,
            // which RequestForLoginAsync reads.
            usernameL.TextChanged += usernameL_TextChanged;
            passwordL.TextChanged += passwordL_TextChanged;
            layout.Children.Add(
                usernameL,
                Constraint.RelativeToParent(parent => parent.Width / 2),
                Constraint.RelativeToParent(parent => (parent.Height / 2.3) - (usernameL.Height / 2)),
                Constraint.RelativeToParent(parent => parent.Width / 2));
            UpdateConstraintsBasedOnWidth(layout, usernameL);
            layout.Children.Add(
                passwordL,
                Constraint.RelativeToParent(parent => parent.Width / 2),
                Constraint.RelativeToParent(parent => (parent.Height / 1.8) - (passwordL.Height / 2)),
                Constraint.RelativeToParent(parent => parent.Width / 2));
            UpdateConstraintsBasedOnWidth(layout, passwordL);
            _loginButtonL = new Button()
            {
                Text = "Login",
                CornerRadius = 5,
                HorizontalOptions = LayoutOptions.Center
            };
            // Validates the landscape fields, which hold the same text as the portrait ones, then
            // runs the shared login request.
            _loginButtonL.Clicked += async (sender, e) =>
            {
                _ErrorLabelL.Text = "";
                if (string.IsNullOrEmpty(usernameL.Text) || string.IsNullOrEmpty(passwordL.Text))
                {
                    await DisplayAlert("My Stop", "Username and Password are required", "Ok");
                    return;
                }
                await this.RequestForLoginAsync();
            };
            layout.Children.Add(
                _loginButtonL,
                Constraint.RelativeToParent(parent => parent.Width / 2),
                Constraint.RelativeToParent(parent => parent.Height / 1.4 - _loginButtonL.Height / 2),
                Constraint.RelativeToParent(parent => parent.Width / 2));
            UpdateConstraintsBasedOnWidth(layout, _loginButtonL);
            _ErrorLabelL = new Label
            {
                Text = ErrorMessage,
                HorizontalTextAlignment = TextAlignment.Start,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = Color.Red,
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            _ErrorLabelL.BindingContext = this;
            _ErrorLabelL.SetBinding(Label.TextProperty, "ErrorMessage");
            // Right half of the screen, with a fixed height of 36 units and its centre at
            // height/1.2.
            layout.Children.Add(
                _ErrorLabelL,
                Constraint.RelativeToParent(parent => parent.Width / 2),
                Constraint.RelativeToParent(parent => parent.Height / 1.2 - _ErrorLabelL.Height / 2),
                Constraint.RelativeToParent(parent => parent.Width / 2),
                Constraint.RelativeToParent(parent => 36));
            UpdateConstraintsBasedOnWidth(layout, _ErrorLabelL);
            _schoolLblFooterL = new Button()
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = Color.FromHex("#4581ed")
            };
            _schoolLblFooterL.BindingContext = this;
            _schoolLblFooterL.HorizontalOptions = LayoutOptions.Start;
            _schoolLblFooterL.BackgroundColor = Color.Transparent;
            _schoolLblFooterL.BorderWidth = 0;
            _schoolLblFooterL.BorderColor = Color.Transparent;
            _schoolLblFooterL.Text = "Not your school";
            _schoolLblFooterL.FontAttributes = FontAttributes.Bold;
            _schoolLblFooterL.Clicked += _schoolLblFooterL_Clicked;
            // Uses the same per-platform height fractions as the landscape contact button.
            layout.Children.Add(
                _schoolLblFooterL,
                Constraint.RelativeToParent(parent => parent.Width / 2),
                Constraint.RelativeToParent(parent => Device.RuntimePlatform == Device.iOS ?
                parent.Height / 1.2 : parent.Height / 1.1));
            UpdateConstraintsBasedOnWidth(layout, _schoolLblFooterL);
            landscapeView = () => layout;
        }

        private void _distContactInfoL_Clicked(object sender, System.EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_contactVm.DistrictEmail)
                && string.IsNullOrWhiteSpace(_contactVm.DistrictPhoneNumber))
            {
                return;
            }
            Navigation.PushModalAsync(new DistrictContactInfo(_contactVm));
        }

        /// <summary>
        /// Unlike the portrait handler, this clears both error labels and pushes the modal directly
        /// rather than through BeginInvokeOnMainThread. The hud is shown and dismissed around a
        /// push that is not awaited.
        /// </summary>
        private void _schoolLblFooterL_Clicked(object sender, System.EventArgs e)
        {
            var hudInst = DependencyService.Get<IHud>();
            if (hudInst != null)
            {
                hudInst.Show("Loading...");
            }
            _ErrorLabelP.Text = "";
            _ErrorLabelL.Text = "";
            Navigation.PushModalAsync(new SchoolPicker(this, _ilm));
            if (hudInst != null)
            {
                hudInst.Dismiss();
            }
        }

        private void passwordL_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (passwordP != null)
            {
                passwordP.Text = passwordL.Text;
            }
        }

        private void usernameL_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (usernameP != null)
            {
                usernameP.Text = usernameL.Text;
            }
        }
        #endregion

        /// <summary>
        /// Compares the page's current size; equal width and height count as landscape.
        /// </summary>
        public static bool IsPortrait(Page p)
        {
            return p.Width < p.Height;
        }

        /// <summary>
        /// Constraints that subtract a view's own Width are evaluated before the view is measured,
        /// and re-running the layout whenever Width changes re-centres it with the real size. Each
        /// call adds another handler, so calling it twice for one view forces two layouts per width
        /// change.
        /// </summary>
        public static void UpdateConstraintsBasedOnWidth(RelativeLayout layout, View view)
        {
            view.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "Width") layout.ForceLayout();
            };
        }

        /// <summary>
        /// Clears the portrait error text and opens SchoolPicker without awaiting the push.
        /// </summary>
        private void OnLabelClicked()
        {
            _ErrorLabelP.Text = "";
            Navigation.PushModalAsync(new SchoolPicker(this, _ilm));
        }

        /// <summary>
        /// Handles login 
        /// </summary>
        /// <returns>task</returns>
        async System.Threading.Tasks.Task RequestForLoginAsync()
        {
            // The hud is shown through a queued main-thread call, so it can appear after the
            // checks below have already started.
            Device.BeginInvokeOnMainThread(() =>
            {
                hud = Xamarin.Forms.DependencyService.Get<IHud>();
                if (hud != null)
                {
                    hud.Show("Logging in");
                }
            });
            var dh = new Helpers.DataHelper();
            try
            {
                // Reads the portrait entries whichever arrangement is visible, relying on the text
                // sync. An empty field would leave uname or pwd at the previous attempt's value,
                // but both click handlers already reject empty fields.
                if (!string.IsNullOrEmpty(this.usernameP.Text))
                {
                    this.uname = this.usernameP.Text;
                }
                if (!string.IsNullOrEmpty(this.passwordP.Text))
                {
                    this.pwd = this.passwordP.Text;
                }
                // With no network, the alert is queued on the main thread and the method returns
                // at once without waiting for the alert to close.
                if (!Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (hud == null)
                        {
                            hud = Xamarin.Forms.DependencyService.Get<IHud>();
                        }

                        var dtitle = new Label
                        {
                            Text = resources.AppStrings.NoConnectionDialogTitle,
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                        }.Text;
                        var msg = new Label
                        {
                            Text = resources.AppStrings.NoNetworkConnection,
                            FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                        }.Text;
                        if (hud != null)
                        {
                            hud.Dismiss();
                        }
                        await DisplayAlert(dtitle, msg, "Ok");
                    });
                    return;
                }

                // The outcome is judged below by App.user.IsLoggedIn, not by a return value from
                // InitMyStopData.
                if (dh.CheckIfHostReachable())
                {
                    await dh.InitMyStopData(this.uname, this.pwd, AppSettings.ApiUrl);
                }
                else
                {
                    if (hud != null)
                    {
                        hud.Dismiss();
                    }
                    await DisplayAlert("My Stop", "Unable to connect with the service", "Ok");
                    return;
                }

                // False here means the login did not succeed; the alert shows
                // App.user.ErrorMessage as the reason.
                if (App.user.IsLoggedIn == false)
                {
                    // Invalid credentials
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (hud == null)
                        {
                            hud = Xamarin.Forms.DependencyService.Get<IHud>();
                        }
                        if (hud != null)
                        {
                            hud.Dismiss();
                        }

                        await DisplayAlert("My Stop", App.user.ErrorMessage, "Ok");
                    });
                }
                else
                {
                    // On success the credentials are saved so the entries are prefilled next time,
                    // and the login GUID is taken from ParentRecord. The last refresh date is set
                    // to today at midnight through DateTime.Now.Date.
                    AppSettings.LoginID = this.uname;
                    AppSettings.Password = this.pwd;
                    AppSettings.LoginGuid = App.user.ParentRecord.LoginGUID;
                    App.user.ErrorMessage = "";
                    App.user.IsLoggedIn = true;
                    App.user.userid = AppSettings.LoginID;
                    App.current.LastRefreshDate = DateTime.Now.Date; // reset the last refresh date
                    // ShowMainPage runs before the hud is dismissed.
                    _ilm.ShowMainPage();

                    if (hud == null)
                    {
                        hud = Xamarin.Forms.DependencyService.Get<IHud>();
                    }
                    if (hud != null)
                    {
                        hud.Dismiss();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is reported to App Center Crashes, and its
                // message is shown to the user.
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                if (hud != null)
                {
                    hud.Dismiss();
                }
                await DisplayAlert("My Stop", ex.Message, "Ok");
            }
        }

        public Client SelectedClient
        {
            get { return _selectedClient; }
            set { _selectedClient = value; }
        }

        /// <summary>
        /// Bound by both school header labels; reads AppSettings.SchoolDistrict on every get.
        /// </summary>
        public string ClientAccount
        {
            get { return AppSettings.SchoolDistrict; }
        }

        public string ClientAccountFooter
        {
            get { return "Not your school?"; }
        }

        /// <summary>
        /// Picks the layout by IsPortrait at the moment it runs. It is called from OnAppearing, so
        /// the orientation when the page appears decides which arrangement shows. On iOS the layout
        /// goes inside sviewP, a ScrollView; elsewhere it becomes the page content directly.
        /// </summary>
        private void HandleLayoutChange()
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                if (sviewP != null)
                {
                    sviewP.Content = IsPortrait(this) ? this.portraitView() : this.landscapeView();
                    Content = sviewP;
                }
            }
            else
            {
                Content = IsPortrait(this) ? portraitView() : landscapeView();
            }
        }
    }
}
