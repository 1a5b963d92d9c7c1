/*
 * An Entry subclass whose constructor is empty and which adds no behaviour.
 */
namespace MyStop.views
{
    public class CustomNoHelperEntry: Entry
    {
        public CustomNoHelperEntry()
        { 
        }
    }
}
