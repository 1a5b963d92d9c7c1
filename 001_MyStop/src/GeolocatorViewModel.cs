/*
 * Fetches a single device location fix on demand and exposes it to bound UI through notifying
 * properties. GetPositionCommand runs GetCurrentLocation, which clears the shown values, sets
 * IsBusy and asks the platform geolocation service for a best-accuracy fix. The result is then
 * applied on the captured scheduler: status text, four-decimal strings, the raw coordinate fields
 * and the last-known values in AppSettings.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace MyStop
{
    public class GeolocatorViewModel : ObservableObject
    {
        /// <summary>
        /// Captured at construction, so the instance must be created on a thread with a
        /// synchronization context, or FromCurrentSynchronizationContext throws
        /// InvalidOperationException; property updates from the fix are posted back to that thread.
        /// </summary>
        readonly TaskScheduler scheduler = TaskScheduler.FromCurrentSynchronizationContext();    

        private IGeolocation geolocator;
        CancellationTokenSource cancelSource;

        string positionStatus = string.Empty;
        string positionLatitude = string.Empty;
        string positionLongitude = string.Empty;

        double latitude;
        double longitude;
        private Command getPositionCommand;
        bool hasPosition;
        bool isClientSelected;
        bool isBusy;

        /// <summary>
        /// Each setter goes through SetProperty, which raises PropertyChanged only when the new
        /// value differs from the stored one.
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                SetProperty(ref isBusy, value, "IsBusy");
            }
        }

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
                // Built once and cached. Its can-execute check reads Geolocator, so querying it is
                // what first attaches the event handlers, and the null check there keeps that to
                // once per instance.
                return getPositionCommand ??
                       (getPositionCommand = new Command(async () => await GetCurrentLocation(), () => Geolocator != null));
            }
        }

        private IGeolocation Geolocator
        {
            get
            {
                if (geolocator == null)
                {
                    geolocator = Geolocation.Default;
                    geolocator.ListeningFailed += OnListeningError;
                    geolocator.LocationChanged += OnPositionChanged;
                }

                return geolocator;
            }
        }
        
        /// <summary>
        /// Plain storage with no change notification; GetCurrentLocation writes the backing fields
        /// directly, so bindings hear of a new fix only through the string properties.
        /// </summary>
        public double Longitude
        {
            get { return longitude; }
            set { longitude = value; }
        }

        public double Latitude
        {
            get { return latitude; }
            set { latitude = value; }
        }

        public async Task RequestPermissions()
        {
            // Asks only for while-in-use access, and the returned status is discarded, so callers
            // can't learn from this method whether access was granted.
            await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        }

        /// <summary>
        /// Requests one fix with a 5000 ms timeout. A failed or missing fix leaves the position
        /// empty and sets PositionStatus.
        /// </summary>
        public async Task GetCurrentLocation()
        {
            cancelSource = new CancellationTokenSource();

            // Cleared before the request so a previous fix is not shown while IsBusy is true.
            PositionStatus = PositionLatitude = PositionLongitude = string.Empty;

            IsBusy = true;

            // The awaited task is the continuation itself, so a faulted or canceled fix does not
            // throw out of this method; the outcome is read from t instead.
            await Geolocator.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromMilliseconds(5000)), cancelSource.Token)
                .ContinueWith(t =>
                              {
                                  IsBusy = false;
                                  if (t.IsFaulted)
                                  {
                                      // t.Exception is an AggregateException; its first inner
                                      // exception's message becomes the status, or null if there
                                      // is none.
                                      PositionStatus = t.Exception.InnerException?.Message;
                                  }
                                  else if (t.IsCanceled || t.Result == null)
                                  {
                                      // A fix that completes with no location is reported the same
                                      // way as a cancellation.
                                      PositionStatus = "Canceled";
                                  }
                                  else
                                  {
                                      PositionStatus = "Success";
                                      // "N4" gives four decimals with the current culture's
                                      // separators, e.g. 45.123456 becomes "45.1235" under an
                                      // English culture.
                                      PositionLatitude = t.Result.Latitude.ToString("N4");
                                      PositionLongitude = t.Result.Longitude.ToString("N4");
                                      latitude = t.Result.Latitude;
                                      longitude = t.Result.Longitude;
                                      HasPosition = true;
                                      // The four-decimal strings, not the raw doubles, are what
                                      // get stored as the last known position.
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

        void OnListeningError(object sender, GeolocationListeningFailedEventArgs e)
        {
        }

        void OnPositionChanged(object sender, GeolocationLocationChangedEventArgs e)
        {
        }
    }
}
