namespace MyStop.Models {
    public class LoginRequest {
		public LoginRequest()
		{
		}

		public string UserName { get; set; }
		public string Password { get; set; }
		public string DeviceId { get; set; }
		public string DeviceType { get; set; }
        public string DeviceName { get; set; }
        public string SchoolGUID { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the login call should get route data only or not.
		/// This is used when refreshing route data
		/// </summary>
		/// <value><c>true</c> if get route data only; otherwise, <c>false</c>.</value>
		public bool GetRouteDataOnly { get; set; }
	}
}
