/*
 * Tests drive the BHO through the browser classes: Open hands a new BHO its browser through
 * IObjectWithSite.SetSite and then navigates, so the BHO sees the events Navigate raises. Send
 * then plays the page's script, writing data to comDataElement and a command to comElement, and
 * pumps the Windows Forms message loop until the BHO's answer, containing "callback", replaces the
 * command. Saved pages go to EclecticPages under local application data, which OpenEclecticPage
 * empties first. The tests share that folder and the registry, so parallel runs are turned off.
 */
using System;
using System.IO;
using System.Threading;
using EclecticBHO;
using Microsoft.Win32;
using mshtml;
using SHDocVw;
using Xunit;
using Application = System.Windows.Forms.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BHOTests
{
    /// <summary>
    /// The folder holding the BHO assembly doubles as the install folder: eclectic.htm and every
    /// expected address are built from it, and InstallerTests reuses it.
    /// </summary>
    public static readonly string Root = Path.GetDirectoryName(typeof(BHO).Assembly.Location);
    static readonly string Data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    static readonly string Pages = Path.Combine(Data, "EclecticPages");

    // The BHO reads the install folder from the registry when it first loads, as the installer writes it.
    static BHOTests()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Eclectic\BaseURL"))
            key.SetValue("", Root);
    }

    /// <summary>
    /// A caller may pass its own browser so it can subscribe to events before navigation starts;
    /// otherwise a new one is made.
    /// </summary>
    static WebBrowser Open(string address, out BHO bho, WebBrowser browser = null)
    {
        bho = new BHO();
        browser = browser ?? new WebBrowser();
        ((IObjectWithSite)bho).SetSite(browser);
        object none = null;
        browser.Navigate(address, ref none, ref none, ref none, ref none);
        return browser;
    }

    /// <summary>
    /// A missing id gives null here, and reading value from it then throws NullReferenceException.
    /// </summary>
    static IHTMLInputElement Field(WebBrowser browser, string id) => (IHTMLInputElement)((HTMLDocument)browser.Document).getElementById(id);

    // Sets the fields as the page's script would, then lets the BHO's timer run until it answers.
    static string Send(WebBrowser browser, string command, string data = "")
    {
        Field(browser, "comDataElement").value = data;
        Field(browser, "comElement").value = command;
        // The wait ends after 2 seconds at most; on timeout the command comes back unchanged,
        // which is how the refusal tests see that nothing answered.
        for (DateTime end = DateTime.Now.AddSeconds(2); DateTime.Now < end && !Field(browser, "comElement").value.Contains("callback");)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return Field(browser, "comElement").value;
    }

    static WebBrowser OpenEclecticPage(out BHO bho)
    {
        // Emptying the folder keeps pages saved by earlier tests from changing what init returns.
        if (Directory.Exists(Pages)) Directory.Delete(Pages, true);
        return Open("file:///" + Root + "/eclectic.htm", out bho);
    }

    [Fact]
    public void CommandsSaveInitAndDeletePages()
    {
        WebBrowser browser = OpenEclecticPage(out _);
        // The expected list after saving Work and calling init is "[Home][Work]".
        Field(browser, "comPageListElement").value = "[Home]"; // and comLastQsElement left empty
        Assert.Equal("savecallback", Send(browser, "save;Home;1", "home frames"));
        Assert.Equal("savecallback", Send(browser, "save;Work;2", "work frames"));
        Assert.Equal("initcallback", Send(browser, "init;Home;3"));
        Assert.Equal("home frames", Field(browser, "comDataElement").value);
        Assert.Equal("", Field(browser, "comLastQsElement").value);
        Assert.Equal("[Home][Work]", Field(browser, "comPageListElement").value);
        Assert.Equal("deletecallback", Send(browser, "delete;Work;4"));
        Assert.False(File.Exists(Path.Combine(Pages, "Work.txt")));
        // News was never saved, yet init is expected to answer with this address in
        // comDataElement.
        Assert.Equal("initcallback", Send(browser, "init;News;5"));
        Assert.Equal("http://news.example.org/", Field(browser, "comDataElement").value);
    }

    [Fact]
    public void TheSiteIsHandedBackAndSetSiteNullDetaches()
    {
        WebBrowser browser = OpenEclecticPage(out BHO bho);
        Guid iid = typeof(IObjectWithSite).GUID;
        ((IObjectWithSite)bho).GetSite(ref iid, out object site);
        Assert.Same(browser, site);
        ((IObjectWithSite)bho).SetSite(null);
        // Once detached, the BHO leaves the command alone, so Send waits its full 2 seconds and
        // returns it as written.
        Assert.Equal("save;Home;1", Send(browser, "save;Home;1"));
    }

    [Fact]
    public void MistakenCommandsAreIgnoredOrRefused()
    {
        WebBrowser browser = OpenEclecticPage(out _);
        // Neither a command lacking its third part nor an unknown verb gets an answer.
        Assert.Equal("save;Home", Send(browser, "save;Home", "frames"));
        Assert.Equal("open;Home;1", Send(browser, "open;Home;1"));
        // The same command is answered in CommandsSaveInitAndDeletePages; here the one difference
        // is that open;Home;1, with the same number, came just before it.
        Assert.Equal("save;Home;1", Send(browser, "save;Home;1", "frames"));
        Assert.False(File.Exists(Path.Combine(Pages, "Home.txt")));

        // A name climbing out with ..\ must not write a file into the parent folder Data.
        Send(browser, "save;..\\x;2", "outside");
        Assert.False(File.Exists(Path.Combine(Data, "x.txt")));
        // A file is put where init with ..\x could reach it; init must still answer but leave
        // comDataElement empty.
        File.WriteAllText(Path.Combine(Data, "x.txt"), "..\\x_data\r\n\r\n\r\noutside\r\n\r\n\r\n");
        Assert.Equal("initcallback", Send(browser, "init;..\\x;3"));
        Assert.Equal("", Field(browser, "comDataElement").value);
        File.Delete(Path.Combine(Data, "x.txt"));
    }

    [Fact]
    public void FrameObjectsOfTheEclecticPageBecomeTransparent()
    {
        // A folder under a fresh GUID keeps this test's pages apart from any others.
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        File.WriteAllText(Path.Combine(folder, "eclectic.htm"), "<html><body><iframe src='frame.htm'></iframe></body></html>");
        File.WriteAllText(Path.Combine(folder, "frame.htm"), "<html><body><object id='movie' data='movie.swf'><PARAM NAME=\"WMode\" VALUE=\"Window\"></object></body></html>");
        WebBrowser frame = null;
        WebBrowser browser = new WebBrowser();
        // Navigate raises DocumentComplete for each iframe before the top page, so the first
        // sender kept here is the frame's browser.
        browser.DocumentComplete += (object pDisp, ref object URL) => frame = frame ?? (WebBrowser)pDisp;
        Open(Path.Combine(folder, "eclectic.htm"), out _, browser);
        Assert.Equal("Transparent", ((HTMLDocument)frame.Document).getElementById("movie").getAttribute("wmode"));
        // (?i) is needed because the parser keeps the PARAM tag's original casing.
        Assert.Matches("(?i)name=\"wmode\" value=\"Transparent\"", ((HTMLDocument)frame.Document).body.outerHTML);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void StartCaptureOpensTheEclecticPageForTheCurrentPage()
    {
        // No file is behind this address; an unreadable page loads as an empty document, which is
        // enough to give the BHO a LocationURL.
        WebBrowser browser = Open("file:///tmp/news.htm", out BHO bho);
        bho.StartCapture();
        // Root and eclectic.htm are joined with a backslash, and the page's address follows as the
        // query, as in Program.BHOStartCapture; Navigate drops the query when it loads the file,
        // so comElement exists.
        Assert.Equal("file:///" + Root + "\\eclectic.htm?file:///tmp/news.htm", browser.LocationURL);
        Assert.NotNull(Field(browser, "comElement"));
    }
}
