/*
 * Shared HTTP status and error fields that response models inherit.
 */
using System.Net;
namespace MyStop.Models {
    public class BaseResponse {
        public HttpStatusCode StatusCode { get; set; }
        public bool Error { get; set; }
        public string ErrorMessage { get; set; }
    }
}
