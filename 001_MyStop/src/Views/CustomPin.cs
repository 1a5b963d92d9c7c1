/*
 * Plain data holder for a pin; Position and the separate Latitude and Longitude properties are
 * independent, and nothing here keeps them in step.
 */
namespace MyStop.Views
{
    public class CustomPin
    {
        public string Label { get; set; }
        public string Address { get; set; }
        public string PinIcon { get; set; }

        public Location Position { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        public CustomPin()
        {
        }
    }
}
