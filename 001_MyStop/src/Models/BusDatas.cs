/*
 * Response that adds a BusData list to the BaseResponse fields.
 */
using System.Collections.Generic;

namespace MyStop.Models
{
    public class BusDatas : BaseResponse
    {
        /// <summary>
        /// Null until assigned; nothing here creates the list.
        /// </summary>
        public List<BusData> BusData { get; set; }
    }
}
