/*
 * Defines an Entry subclass whose constructor does nothing, so in this code it behaves like a
 * plain Entry.
 */
using Xamarin.Forms;
using MyStop.models;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Maps;
using XLabs.Ioc;
using XLabs.Platform.Services;
using XLabs.Platform.Device;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Plugin.Connectivity;

namespace MyStop.views
{
    public class LoginLandscapeEntry : Entry
    {
        public LoginLandscapeEntry()
        {
        }
    }
}
