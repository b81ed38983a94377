// Stand-in for Interop.SHDocVw, Internet Explorer's browser object, which can't run here: IE's names and
// signatures for the members the BHO uses. Navigate opens a local page (a file: address or a path) and
// raises the events IE raises for it and for each of its frames.
using System.IO;

namespace SHDocVw
{
    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);
    public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object pDisp, ref object URL);
    public delegate void DWebBrowserEvents2_PropertyChangeEventHandler(string szProperty);

    public class WebBrowser
    {
        public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
        public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
#pragma warning disable 67 // IE raises it for PutProperty, which nothing here calls
        public event DWebBrowserEvents2_PropertyChangeEventHandler PropertyChange;
#pragma warning restore 67
        public object Document { get; private set; }
        public string LocationURL { get; private set; }

        /// <summary>
        /// Flags, target, post data and headers are ignored, and every event fires before this
        /// returns, unlike IE, which navigates asynchronously.
        /// </summary>
        public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
        {
            LocationURL = URL;
            mshtml.HTMLDocument document = new mshtml.HTMLDocument();
            string path = URL.Split('?')[0];
            if (path.StartsWith("file:")) path = "/" + path.Substring(5).TrimStart('/');
            try { document.page.Load(path); }
            catch (IOException) { } // a page that can't be read is an empty document
            Document = document;
            object url = URL;
            NavigateComplete2?.Invoke(this, ref url);
            foreach (mshtml.IHTMLElement iframe in document.getElementsByTagName("iframe"))
            {
                object frameURL = Path.Combine(Path.GetDirectoryName(path), (string)iframe.getAttribute("src")), none = null;
                WebBrowser frame = new WebBrowser();
                frame.Navigate((string)frameURL, ref none, ref none, ref none, ref none);
                DocumentComplete?.Invoke(frame, ref frameURL);
            }
            DocumentComplete?.Invoke(this, ref url);
        }
    }
}
