/*
 * Wraps HttpClient for JSON calls to two service hosts and turns responses into
 * BaseResponse-derived results. Current and Azure each cache one instance and rebuild it when the
 * configured base URL no longer matches, so the X-SID session header lives only on the instance it
 * was set on. Callers post JSON, then pass the response to GetClientError or GetClientData
 * depending on its status.
 */
using MyStop.Models;
using Sentry;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MyStop.Services
{
    public class MyStopHttpClient : HttpClient
    {
        private static MyStopHttpClient current = null;

        public string SessionId
        {
            get { return this.sessionId ?? ""; }
            set
            {
                this.sessionId = value;
                // Stored as a default header, so it is sent with every later request from this
                // instance.
                this.SetSessionId(sessionId);
            }
        }
        public static MyStopHttpClient Current
        {
            get 
            {
                // Compared with the Uri's string form, so reuse needs the setting text to equal
                // that form exactly; otherwise a new client without a session header replaces the
                // cached one.
                if(current != null && current.BaseAddress.ToString() == AppSettings.ApiUrl)
                    return current; 
                return current = new MyStopHttpClient(AppSettings.ApiUrl);
            }
        }
		static MyStopHttpClient azure = null;
       
        public static MyStopHttpClient Azure
        {
            get 
            {
				if (azure != null && azure.BaseAddress.ToString() == App.CurrentApp.AzureBaseUrl)
                    return azure;
				return azure = new MyStopHttpClient(App.CurrentApp.AzureBaseUrl);
            }
        }
        string sessionId;

        private MyStopHttpClient()
        {
            this.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            this.DefaultRequestHeaders.Add("User-Agent", "Ixrolia My Stop/1.0.0.0");
            this.Timeout = TimeSpan.FromSeconds(60);
        }

        public MyStopHttpClient(string baseUrl)
            : this()
        {
            this.BaseAddress = new Uri(baseUrl);
        }

        private void SetSessionId(string newSessionId)
        {
			// Removed first because Add would append a second value rather than replace the old
			// one.
			if (this.DefaultRequestHeaders.Contains("X-SID"))
                this.DefaultRequestHeaders.Remove("X-SID");

			this.DefaultRequestHeaders.Add("X-SID", newSessionId);
        }

        public HttpContent MakeHttpContent(object data)
        {
            //Serializes objects to json strings and formats the HttpContent  Content-Type set to "application/json" 
            string jsonData = JsonConvert.SerializeObject(data);
            var content = new StringContent(jsonData, Encoding.UTF8, "application/json");
            return content;
        }

        public Task<HttpResponseMessage> PostJsonAsync(string requestUri, object obj)
        {           
            return this.PostAsync(requestUri, this.MakeHttpContent(obj));
        }

        public T GetClientError<T>(HttpResponseMessage response) where T : BaseResponse, new()
        {
            // Uses only the status code and reason phrase; the body is not read.
            var ret = new T();
            ret.StatusCode = response.StatusCode;
            ret.Error = true;
            ret.ErrorMessage = response.ReasonPhrase;
            return ret;
        }

        public async Task<T> GetClientData<T>(HttpResponseMessage response) where T : BaseResponse, new()
        {
            T data = null;
            string content = "";
            // With no content the result is an empty T with Error set and no StatusCode, since the
            // empty string skips deserialization.
            if (response.Content == null)
            {
                data = new T();
                data.Error = true;
            }
            else
                content = await response.Content.ReadAsStringAsync();

            try
            {
                // An empty body leaves data null, so the method returns null. A body of "null"
                // deserializes to null and the next line throws, which the catch turns into an
                // error result.
                if (!string.IsNullOrEmpty(content))
                {
                    data = JsonConvert.DeserializeObject<T>(content);
                    data.StatusCode = response.StatusCode;
                    // On success ErrorMessage still carries the reason phrase, e.g. "OK".
                    data.ErrorMessage = response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
                data = new T();
                data.Error = true;
                data.ErrorMessage = e.Message;
            }

            return data;
        }
    }
}
