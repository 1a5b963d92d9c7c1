using System;
using Xamarin.Forms;
using XLabs.Platform.Services.Geolocation;
using XLabs.Platform.Device;
using XLabs.Ioc;
using XLabs.Forms.Mvvm;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Settings;

namespace MyStop
{
    public class GeolocatorViewModel : ViewModel
    {
        /// <summary>
        /// Captured when the view model is built, so it must be constructed on the UI thread; the
        /// position result is then applied on that thread.
        /// </summary>
        readonly TaskScheduler scheduler = TaskScheduler.FromCurrentSynchronizationContext();    

        private IGeolocator geolocator;
        private IDevice device;
        CancellationTokenSource cancelSource;

        string positionStatus = string.Empty;
        string positionLatitude = string.Empty;
        string positionLongitude = string.Empty;

        double latitude;
        double longitude;
        private Command getPositionCommand;
        bool hasPosition;
        bool isClientSelected;

        public bool HasPosition
        {
            get { return hasPosition; }
            set
            {
                SetProperty(ref hasPosition, value, "HasPosition");
            }
        }

        public bool IsClientSelected
        {
            get { return isClientSelected; }
            set
            {
                SetProperty(ref isClientSelected, value, "IsClientSelected");
            }
        }

        public string PositionStatus
        {
            get { return positionStatus; }
            set
            {
                SetProperty(ref positionStatus, value, "PositionStatus");
            }
        }

        public string PositionLatitude
        {
            get { return positionLatitude; }
            set
            {
                SetProperty(ref positionLatitude, value, "PositionLatitude");
            }
        }

        public string PositionLongitude
        {
            get { return positionLongitude; }
            set
            {
                SetProperty(ref positionLongitude, value, "PositionLongitude");
            }
        }

        public Command GetPositionCommand
        {
            get
            {
                // Created once and cached. The can-execute check touches Geolocator, which
                // resolves the service and hooks its events on first use.
                return getPositionCommand ??
                       (getPositionCommand = new Command(async () => await GetPosition(), () => Geolocator != null));
            }
        }

        private IDevice LabsDevice
        {
            get { return device ?? (device = Resolver.Resolve<IDevice>()); }
        }

        private IGeolocator Geolocator
        {
            get
            {
                // The handlers are attached only when the instance is first fetched, so a shared
                // global instance is never subscribed twice by this view model.
                if (geolocator == null)
                {
                    geolocator = DependencyService.Get<IGeolocator>(DependencyFetchTarget.GlobalInstance);
                    geolocator.PositionError += OnListeningError;
                    geolocator.PositionChanged += OnPositionChanged;
                }

                return geolocator;
            }
        }
        
        public double Longitude
        {
            get { return longitude; }
            // Plain setters raise no change notification, unlike the string position properties.
            set { longitude = value; }
        }

        public double Latitude
        {
            get { return latitude; }
            set { latitude = value; }
        }

        /// <summary>
        /// Requests one fix with a 5000 ms timeout. If geolocation is disabled it returns at once
        /// and IsBusy stays true.
        /// </summary>
        public async Task GetPosition()
        {
            // A new source on every call; the token is passed to the request but nothing here
            // cancels it.
            cancelSource = new CancellationTokenSource();

            // Clears the previous result first, so the view never shows stale coordinates while a
            // new fix is pending.
            PositionStatus = PositionLatitude = PositionLongitude = string.Empty;

            base.IsBusy = true;

            if (Geolocator.IsGeolocationEnabled)
            {
                var listen = Geolocator.IsListening;

                // The continuation runs on the captured scheduler so the bound properties change
                // on the UI thread.
                await Geolocator.GetPositionAsync(5000, cancelSource.Token, true)
                    .ContinueWith(t =>
                                  {
                                      IsBusy = false;
                                      if (t.IsFaulted)
                                      {
                                          // Assumes the fault wraps a GeolocationException; any
                                          // other exception type would throw an invalid cast
                                          // inside the continuation.
                                          PositionStatus = ((GeolocationException)t.Exception.InnerException).Error.ToString();
                                      }
                                      else if (t.IsCanceled)
                                      {
                                          PositionStatus = "Canceled";
                                      }
                                      else
                                      {
                                          PositionStatus = "Success";
                                          // "N4" gives four decimals with group separators, e.g.
                                          // 12.345678 becomes "12.3457". This is culture
                                          // formatted, and the same string is what gets stored in
                                          // settings.
                                          PositionLatitude = t.Result.Latitude.ToString("N4");
                                          PositionLongitude = t.Result.Longitude.ToString("N4");
                                          // The raw doubles are kept alongside the text, at full
                                          // precision.
                                          latitude = t.Result.Latitude;
                                          longitude = t.Result.Longitude;
                                          HasPosition = true;
                                          // Non-empty text replaces the stored last-known value;
                                          // empty text falls back to the stored value instead.
                                          if(!string.IsNullOrEmpty(PositionLatitude))
                                          {
                                            AppSettings.LastKnownLatitude = PositionLatitude;
                                          }
                                          else
                                          {
                                            PositionLatitude = AppSettings.LastKnownLatitude;
                                          }

                                          if(!string.IsNullOrEmpty(PositionLongitude))
                                          {
                                            AppSettings.LastKnownLongitude = PositionLongitude;
                                          }
                                          else
                                          {
                                            PositionLongitude = AppSettings.LastKnownLongitude;
                                          }
                                      }
                                  },
                                  scheduler);
            }
        }

        void OnListeningError(object sender, PositionErrorEventArgs e)
        {
        }

        void OnPositionChanged(object sender, PositionEventArgs e)
        {
        }
    }
}
