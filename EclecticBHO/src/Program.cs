namespace Eclectic
{
    public class Program
    {
        /// <summary>
        /// Starts an Eclectic copy of the page the browser shows
        /// </summary>
        public void BHOStartCapture(SHDocVw.WebBrowser browser)
        {
            // Navigate's optional arguments must be passed by ref. Null keeps the default flags,
            // target, post data and headers.
            object none = null;
            // The current address is appended unencoded as the query string of the local
            // eclectic.htm.
            browser.Navigate("file:///" + EclecticBHO.BHO.EclecticRootURL + "\\eclectic.htm?" + browser.LocationURL,
                ref none, ref none, ref none, ref none);
        }
    }
}
