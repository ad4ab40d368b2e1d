/*
 * Provides a navigation manager fixed at a local base address that never navigates. Navigation
 * requests are ignored, and its URI helpers return constant values.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace Radzen.Server
{
    internal class UriHelper : NavigationManager
    {
        public UriHelper()
        {
            // NavigationManager members need a base and current URI before use, so the constructor
            // sets both.
            Initialize("http://localhost/", "http://localhost/");
        }

        public event EventHandler<LocationChangedEventArgs> OnLocationChanged;

        public string GetAbsoluteUri() 
        {
            return "/";
        }
        public string GetBaseUri() 
        {
            return "/";
        }
        public void NavigateTo(string uri)
        {
        }

        protected override void NavigateToCore(string uri, bool forceLoad)
        {
        }

        public void Initialize(string baseUri, string uri)
        {
            base.Initialize(baseUri, uri);
            // Raises LocationChanged for the initial location, marked as not an intercepted link.
            NotifyLocationChanged(false);
        }

        /// <summary>
        /// Ignores both arguments and always returns an empty string.
        /// </summary>
        public string ToBaseRelativePath(string baseUri, string locationAbsolute)
        {
            return "";
        }
    }
}
