using System;
using System.Windows.Navigation;
using VkApi;

namespace Meridian.Views
{
    /// <summary>
    /// Shows the VK sign-in page and waits for the redirect that carries the sign-in result.
    /// </summary>
    public partial class LoginView
    {
        /// <summary>
        /// The parsed redirect, or null if the window was closed before it arrived. Check IsSuccess.
        /// </summary>
        public VkAuthResult AuthResult { get; private set; }

        public LoginView(string authUrl)
        {
            InitializeComponent();
            Browser.Navigate(new Uri(authUrl));
        }

        private void BrowserNavigated(object sender, NavigationEventArgs e)
        {
            // Pages of the sign-in form carry no token or error in the fragment and give no result.
            VkAuthResult result;
            if (e.Uri != null && VkAuthResult.TryParse(e.Uri, out result))
            {
                AuthResult = result;
                DialogResult = true;
            }
        }
    }
}
