/*
 * Holds school district records and a view model that loads them from the server into the shared
 * App.Clients list. Both loaders use the same steps: show the HUD, call the ClientList endpoint,
 * deserialize a ClientsResponse, sort it by Account and refill App.Clients, then dismiss the HUD
 * and send DoneGettingDistricts in the finally block. The closest-district path first needs a
 * position. It uses the live geolocator fix and falls back to the values last saved in
 * AppSettings. When AppSettings.InternalMode is "true", both paths switch to the internal variants
 * of the endpoints.
 */
using System;using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

using MyStop.Helpers;
using MyStop.Interfaces;
using MyStop.Services;
using Sentry;

namespace MyStop.Models {
    /// <summary>
    /// One district record as the ClientList endpoints return it; the position and distance fields
    /// are nullable and may be absent.
    /// </summary>
    public class Client {
        public int RecordID { get; set; }
        public string Account { get; set; }
        public string Serial { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public string ServiceUrl { get; set; }
        public int? AppType { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Distance { get; set; }

        /// <summary>
        /// For example, Account "Springfield" and State "IL" give "Springfield (IL)"; a null State
        /// gives "Springfield ()", because concatenation treats null as empty.
        /// </summary>
        public string AccountDisplay => Account + " (" + State + ")";
    }

    /// <summary>
    /// The payload type that both loaders deserialize with GetClientData.
    /// </summary>
    public class ClientsResponse : BaseResponse
    {
        public IEnumerable<Client> Clients { get; set; }
        public ClientsResponse()
        {
            // Starts as an empty list, but the loaders still check for null before sorting.
            Clients = new List<Client>();
        }

    }

    public class ClientViewModel : ObservableObject
    {
        public ObservableCollection<Client> Clients;
        private Command getClosestCommand;
        private Command getAllCommand;

        /// <summary>
        /// Created once and cached. It can execute once the phone's position is known.
        /// </summary>
        public Command GetClosestCommand
        {
            get
            {
                // Created lazily on first read and reused afterwards. Its can-execute check reads
                // HasPosition each time it is evaluated rather than once.
                return getClosestCommand != null ? getClosestCommand 
                    : getClosestCommand = new Command(
                    async () => await GetClosestClients(), () => App.CurrentApp.geolocatorViewModel.HasPosition == true);
            }
        }

        /// <summary>
        /// Cached the same way as GetClosestCommand. It needs no position, so it can always execute.
        /// </summary>
        public Command GetAllCommand
        {
            get
            {
                return getAllCommand != null ? getAllCommand
                    : getAllCommand = new Command(
                    async () => await GetAllClients(), () => true);
            }
        }

        /// <summary>
        /// Requests the user's closest school districts
        /// </summary>
        private async Task GetClosestClients()
        {

            // The HUD service may not be registered, so every Show and Dismiss is guarded against
            // null.
            IHud _hud = ServiceHelper.GetService<IHud>();
            if (_hud != null) {
                _hud.Show("Getting closest school districts...");
            }

            string lat = "";
            string lng = "";
            List<Client> sortedList = new List<Client>();
            // With no fix, a location request is started. It is awaited only if the task is not
            // already faulted or cancelled when checked; a task in either state is skipped, and
            // the saved coordinates below are used.
            if (!App.CurrentApp.geolocatorViewModel.HasPosition)
            {
                var task = App.CurrentApp.geolocatorViewModel.GetCurrentLocation();
                if (!task.IsFaulted && !task.IsCanceled) {
                    await task;
                }
            }

            try
            {
                // if no percision then just go with the last known latitude
                if (string.IsNullOrEmpty(App.CurrentApp.geolocatorViewModel.PositionLatitude))
                {
                    lat = AppSettings.LastKnownLatitude;
                }
                else
                {
                    lat = App.CurrentApp.geolocatorViewModel.PositionLatitude;
                }

                if (string.IsNullOrEmpty(App.CurrentApp.geolocatorViewModel.PositionLongitude))
                {
                    lng = AppSettings.LastKnownLongitude;
                }
                else
                {
                    lng = App.CurrentApp.geolocatorViewModel.PositionLongitude;
                }

                // With no live fix and no saved value the method returns here; the finally block
                // still dismisses the HUD and sends the done message.
                if (string.IsNullOrWhiteSpace(lat) || string.IsNullOrWhiteSpace(lng))
                {
                    return;
                }

                var request = new GetClosestRequest
                {
                    AppType = 1,
                    Latitude = Convert.ToDouble(lat),
                    Longitude = Convert.ToDouble(lng),
                    Distance = 100000
                };

                // The comparison ignores case, so "True" or "TRUE" selects the internal endpoint;
                // any other text uses the public one.
                var closest = AppSettings.InternalMode.Equals("true", StringComparison.OrdinalIgnoreCase)
                    ? "ClientList/getclosestinternal"
                    : "ClientList/getclosest";
                var response = await MyStopHttpClient.Azure.PostJsonAsync(closest, request);
                // A non-success status leaves App.Clients as it was.
                if (response.IsSuccessStatusCode)
                {
                    var data = await MyStopHttpClient.Azure.GetClientData<ClientsResponse>(response);
                    if (!data.Error && App.Clients != null)
                    {
                        // Cleared before the count check, so a successful reply with an empty or
                        // null list leaves no districts.
                        App.Clients.Clear();
                        if (data.Clients != null && data.Clients.Count() != 0)
                        {
                            // OrderBy uses the default string comparer, which is culture-aware, so
                            // "b", "A", "c" come out as "A", "b", "c".
                            sortedList = data.Clients.OrderBy(i => i.Account).ToList();
                        }

                        foreach (var d in sortedList)
                        {
                            App.Clients.Add(d);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are reported to Sentry and swallowed; App.Clients keeps whatever state
                // it had reached.
                SentrySdk.CaptureException(ex);
            }
            finally
            {
                if (_hud != null) {
                    _hud.Dismiss();
                }

                // Sent after both success and failure, so subscribers learn that the fetch ended
                // either way.
                WeakReferenceMessenger.Default.Send(new MessagingHelper.DoneGettingDistricts(""));
            }
        }


        /// <summary>
        /// Requests all school districts
        /// </summary>
        private async Task GetAllClients()
        {
            // Works the same way as GetClosestClients, but uses a GET with no position, so no
            // location lookup or early return is needed.
            List<Client> sortedList = new List<Client>();
            IHud _hud = ServiceHelper.GetService<IHud>();
            if (_hud != null) {
                _hud.Show("Getting list of school districts...");
            }

            try
            {
                var all = AppSettings.InternalMode.Equals("true", StringComparison.OrdinalIgnoreCase)
                    ? "ClientList/getallinternal"
                    : "ClientList/getall";
                // Same internal/public switch as the closest lookup, on the getall endpoints.
                var response = await MyStopHttpClient.Azure.GetAsync(all);
                if (response.IsSuccessStatusCode)
                {
                    var data = await MyStopHttpClient.Azure.GetClientData<ClientsResponse>(response);
                    if (!data.Error && App.Clients != null)
                    {
                        App.Clients.Clear();

                        if (data.Clients != null && data.Clients.Count() != 0)
                        {
                            sortedList = data.Clients.OrderBy(i => i.Account).ToList();
                        }

                        foreach (var d in sortedList)
                        {
                            App.Clients.Add(d);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
            }
            finally
            {
                if (_hud != null) {
                    _hud.Dismiss();
                }

                // Sent whatever the outcome, the same as at the end of GetClosestClients.
                WeakReferenceMessenger.Default.Send(new MessagingHelper.DoneGettingDistricts(""));
            }
        }
    }
}
