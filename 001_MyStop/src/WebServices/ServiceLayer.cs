/*
 * Synchronous wrapper over the Azure client: DoGetClosest posts the request as JSON, blocks for
 * the reply, and returns either an error built from the status or the deserialized body.
 */
using MyStop.Models;
using MyStop.Services;
using System.Net.Http;

namespace MyStop.WebServices
{
    public class ServiceLayer
    {
        public ClientsResponse DoGetClosest(GetClosestRequest obj)
        {
            // Result blocks the calling thread; a failed request surfaces as an
            // AggregateException.
            var response = MyStopHttpClient.Azure.PostJsonAsync("ClientList/getclosest", obj).Result;
            if (!response.IsSuccessStatusCode)
                return MyStopHttpClient.Azure.GetClientError<ClientsResponse>(response);

            return MyStopHttpClient.Azure.GetClientData<ClientsResponse>(response).Result;
        }

        private static ServiceLayer current;

        public static ServiceLayer Current
        {
            get
            {
                if(current == null)
                    current = new ServiceLayer();
                return current;
            }
        }
    }
}
