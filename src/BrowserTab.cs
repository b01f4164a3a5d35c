using Microsoft.Web.WebView2.WinForms;

namespace SmartCentral.Desktop
{
    // Un onglet : il conserve son propre état de chargement et d'erreur.
    internal sealed class BrowserTab
    {
        public WebView2 View;
        /// <summary>
        /// Default title a tab carries until another one is assigned.
        /// </summary>
        public string Title = "Nouvel onglet";
        public bool Loading;
        public string RetryUri;
    }
}
