/*
 * Hooks into a web browser as a COM browser helper object and acts as a local storage bridge for
 * pages whose URL contains "eclectic". SetSite subscribes to the browser's events, and
 * OnNavigateComplete2 decides whether the top-level page is such a page. OnDocumentComplete then
 * starts a 300 ms timer that polls four hidden input elements. When the command input changes,
 * ProcessIncoming loads, saves or deletes a per-page text file through the shared Hashtable, then
 * writes a "...callback" value back so the page sees the reply. Documents from other sources shown
 * inside such a page get their object and embed elements switched to transparent wmode.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SHDocVw;
using Microsoft.Win32;
using mshtml;
using System.Windows.Forms;
using System.Collections;
using System.Drawing;

namespace EclecticBHO
{
    [
    ComVisible(true),
    ClassInterface(ClassInterfaceType.None),
    Guid("8a194578-81ea-4850-9911-13ba2d71efbd")
    ]
    public partial class BHO : IObjectWithSite
    {
        public static readonly System.Guid IID_IWebBrowserApp = new System.Guid("{0002DF05-0000-0000-C000-000000000046}");
        public static readonly System.Guid IID_IUnknown = new System.Guid("{00000000-0000-0000-C000-000000000046}");

        /// <summary>
        /// Set during type initialization: reads the default value of the HKLM BaseURL key, and
        /// returns "" when the key is missing or reading fails. Load uses it as a folder holding
        /// SampleFrames.
        /// </summary>
        public static string EclecticRootURL = getRoot();
        /// <summary>
        /// Per-user local application data folder; every page file lives at
        /// dataroot\EclecticPages\&lt;page&gt;.txt.
        /// </summary>
        public static string dataroot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public static string BHOKEYNAME = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Browser Helper Objects";

        private static bool vartrue = true;
        private static bool varfalse = true;

        /// <summary>
        /// With System.Windows.Forms imported, this is the Forms timer, so Tick runs on the thread
        /// that created the object.
        /// </summary>
        private Timer timer;
        private SHDocVw.WebBrowser webBrowser;
        private SHDocVw.WebBrowser SetSitewebBrowser;
        /// <summary>
        /// Last command string read from comElement; only a value different from this one is handed
        /// to ProcessIncoming.
        /// </summary>
        string lastComValue = "";
        string[] abaned = new string[0];
        private object site;
        /// <summary>
        /// Document of the matching top-level page, stored by OnDocumentComplete and read on every
        /// timer tick.
        /// </summary>
        HTMLDocument document;

        IHTMLInputElement comElement, comDataElement,
            comLastQsElement, comPageListElement,comBannedUrls;

        /// <summary>
        /// Any exception is caught here, so a failure leaves EclecticRootURL as "" rather than
        /// failing type initialization.
        /// </summary>
        private static string getRoot()
        {
            try
            {
                if (Registry.LocalMachine.OpenSubKey(@"Software\Eclectic\BaseURL") != null)
                {
                    RegistryKey eclecticreg = Registry.LocalMachine.OpenSubKey(@"Software\Eclectic\BaseURL\");

                    return eclecticreg.GetValue("").ToString();
                }
                else
                {
                    MessageBox.Show("Eclectic is not installed\r\nPlease run setup again");
                    return "";
                }
            }
            catch (Exception wtf) { LogError(wtf, "get root" + wtf.Message); return ""; }

        }
        /// <summary>
        /// Lowercases the input and keeps only the letters a to z, building the result one
        /// character at a time; for example "Frame_2A.htm" becomes "frameahtm".
        /// </summary>
        private string getIdFromFrameSource(string frmsrc)
        {
            frmsrc = frmsrc.ToLower();
            string strToReturn = "";
            foreach (char letter in frmsrc.ToCharArray())
            {
                if (letter >= 'a' && letter <= 'z') strToReturn += letter;
            }
            return strToReturn;
        }
        /// <summary>
        /// Separator used in page files, which alternate key, delimiter, value, delimiter, and so
        /// on.
        /// </summary>
        string delimiter = "\r\n\r\n\r\n";
        /// <summary>
        /// Calls HandleHeavyObject when the wmode attribute is missing or is anything other than
        /// "transparent" (case-insensitive); an element already set to transparent is left alone.
        /// </summary>
        private void MakeObjectsTransparent(IHTMLElement objelem)
        {
            object wmode = objelem.getAttribute("wmode", 1);// whether object is transparent or not
            if (wmode != null)
            {
                if (wmode.ToString().ToLower() != "transparent")
                {
                    HandleHeavyObject(objelem);
                    return;
                }
            }
            else
            {
                HandleHeavyObject(objelem);
                return;
            }
        }
        bool reportonce = false;
        /// <summary>
        /// Tests the element's bounding rectangle against the given top, left and width values.
        /// When the test holds, it hides the element and appends a white, dotted-border div with id
        /// "&lt;id&gt;_EclecticCoverUp" laid over the same rectangle. Clicking that div restores
        /// the element's earlier visibility and hides the div.
        /// </summary>
        private void HandleAllHeavyObject(IHTMLElement objelem,
            string URL, HTMLDocument hdocframe, int itop, int ileft, int iheight, int iwidth)
        {
            IHTMLRect rctObj = ((IHTMLElement2)objelem).getBoundingClientRect();
            if (!(!(rctObj.left > ileft + iwidth ||
                rctObj.top > itop + iwidth ||
                rctObj.right < ileft) &&
                rctObj.bottom >= itop))
            {
                string oldvisibility = objelem.style.visibility;
                objelem.style.visibility = "hidden";
                hdocframe.body.insertAdjacentHTML("beforeEnd",
                    "<div id='" + objelem.id + "_EclecticCoverUp' alt='Click to view content' " +
                    "style='cursor:hand;background-color:#ffffff;position:absolute  " +
                    ";top:" + (rctObj.top) +
                    ";left:" + (rctObj.left) +
                    ";width:" + (rctObj.right - rctObj.left) +
                    ";height:" + (rctObj.bottom - rctObj.top) +
                    ";border:dotted 1 #dddddd' " +
                    " onclick='javascript:document.getElementById(\"" + objelem.id + "\").style.visibility=\"" + oldvisibility + "\";" +
                    "this.style.visibility=\"hidden\";'  " +
                    ">" +
                    "</div>");
            }
        }
        /// <summary>
        /// Adds offsetLeft and offsetTop of the element and of every ancestor up the parentElement
        /// chain. For example, an element at (10,5) inside a parent at (100,50) whose parent is the
        /// root at (0,0) gives (110,55).
        /// </summary>
        private Point RecurseGetElementPosition(IHTMLElement objelem)
        {
            int itop = objelem.offsetTop;
            int ileft = objelem.offsetLeft;
            if (objelem.parentElement == null)
            {
                return new Point(ileft, itop);
            }
            else
            {
                Point parentPosition = RecurseGetElementPosition(objelem.parentElement);
                parentPosition.X += ileft;
                parentPosition.Y += itop;
                return parentPosition;
            }

        }

        /// <summary>
        /// Walks the element's children depth first, finishing each child's subtree before moving
        /// to the next sibling.
        /// </summary>
        private void recurseModifyElements(IHTMLElement parentobjelem)
        {
            foreach (IHTMLElement tag in (IHTMLElementCollection)parentobjelem.children)
            {
                recurseModifyElements(tag);
            }
            
        }
        /// <summary>
        /// Sets the wmode attribute first. The markup rewrite then covers embedded PARAM tags, but
        /// only when outerHTML holds the exact text PARAM NAME="WMode". Assigning outerHTML
        /// replaces the element in the document with newly parsed markup.
        /// </summary>
        private void HandleHeavyObject(IHTMLElement objelem)
        {
            objelem.setAttribute("wmode", "Transparent", 1);
            if (objelem.outerHTML.Contains("PARAM NAME=\"WMode\""))
            {
                objelem.outerHTML = System.Text.RegularExpressions.Regex.Replace(objelem.outerHTML, "PARAM NAME=\"WMode\" VALUE=\"[^\"]*\"",
                    "PARAM NAME=\"wmode\" VALUE=\"Transparent\"");
            }
        }

        /// <summary>
        /// Fires for the top-level document and for each frame. A completed document whose URL
        /// contains "eclectic" and which has a comElement input becomes the polled document and
        /// starts the timer. Other documents completing while a matching page is open are treated
        /// as frames.
        /// </summary>
        public void OnDocumentComplete(object pDisp, ref object URL)
        {
            try
            {
                LogDebug("doc complete: " + URL);
                if (ineclecticpage)
                {
                    if (webBrowser != null && URL.ToString().ToLower().Contains("eclectic"))
                    {
                        if (webBrowser.Document != null && ((HTMLDocument)webBrowser.Document).getElementById("comElement") != null)
                        {
                            document = (HTMLDocument)webBrowser.Document;
                            timer.Enabled = true;
                        }
                    }
                    else
                    {
                        OnFrameDocumentComplete(pDisp, ref URL);
                    }
                }
            }
            catch (Exception wtf) { LogError(wtf, "DOc Cmplete err: " + wtf.Message + "\r\n" + wtf.StackTrace); }
        }

        bool inited = false;
        /// <summary>
        /// The timer starts disabled and is only enabled once a matching document has completed
        /// loading.
        /// </summary>
        public BHO()
        {
            timer = new Timer();
            timer.Interval = 300;
            timer.Tick += new EventHandler(timer_Tick);
        }       
        /// <summary>
        /// Disables itself at the start and re-enables only at the end, so a slow tick cannot
        /// overlap the next one. Polling stops for good once ineclecticpage turns false.
        /// </summary>
        private void timer_Tick(object sender, System.EventArgs e)
        {
            if (timer != null)
                timer.Enabled = false;
            try
            {
                if (ineclecticpage)
                {
                    if (document == null) {ineclecticpage = false; return;}
#region ADD INPUTS TO WEBSITE
                    // If any of the four inputs is missing, the page is no longer treated as a
                    // matching page, and the timer is not restarted at the end of this tick.
                    if (document.getElementById("comElement") != null)
                        comElement = (IHTMLInputElement)document.getElementById("comElement");
                    else{ineclecticpage = false; return;}

                    if (document.getElementById("comDataElement") != null)
                        comDataElement = (IHTMLInputElement)document.getElementById("comDataElement");
                    else { ineclecticpage = false; return; }

                    if (document.getElementById("comLastQsElement") != null)
                        comLastQsElement = (IHTMLInputElement)document.getElementById("comLastQsElement");
                    else { ineclecticpage = false; return; }
                    
                    if (document.getElementById("comPageListElement") != null)
                        comPageListElement = (IHTMLInputElement)document.getElementById("comPageListElement");
                    else { ineclecticpage = false; return; }
#endregion
                    ineclecticpage = true;//its an eclectic page hence continue for later check
#region READ INPUTS
                    // Runs only when all four values are non-null, so the data inputs can be read
                    // safely during command handling.
                    if (comElement.value != null && comDataElement.value != null && comLastQsElement.value != null &&
                        comPageListElement.value != null)
                    {
                        // Only a changed value is processed; the callback values written by
                        // ProcessIncoming also set lastComValue, so they are not picked up again.
                        if (comElement != null && lastComValue != comElement.value)
                        {
                            lastComValue = comElement.value;
                            ProcessIncoming(lastComValue);
                            LogDebug(lastComValue+"\r\n\r\n"+comDataElement.value);
                        }
                    }
                    else
                    {
                        LogDebug("timertick elements are null");
                    }
#endregion
                }
            }
            catch (Exception wtf) { LogError(wtf, "err: timertick " + wtf.Message + "\r\n\r\n" + wtf.StackTrace); }
            if (timer != null && ineclecticpage)
                timer.Enabled = true;
        }
        string lastId = "";
        Hashtable hash = new Hashtable();
        /// <summary>
        /// Expects "command;page;id". For example, "save;My%20Page;17" gives command "save", page
        /// "My Page" and id "17". An empty page name becomes "Default" before URL decoding. A
        /// message with a repeated id is dropped, but id "-1" is never recorded, so it never blocks
        /// a later message.
        /// </summary>
        private void ProcessIncoming(string msg)
        {
            try
            {
                LogDebug(msg);
                // Skips the values this method writes back, such as "savecallback", so a reply is
                // never read as a new command.
                if (msg.Contains("callback")) return;
                string[] split = msg.Split(';');
                if (split.Length != 3) { LogDebug("got msg:" + msg + "\r\nquiting");return; }//commands are length 3

                string command = split[0].ToLower();
                string pagename = split[1];if (pagename == "") pagename = "Default";
                pagename = System.Web.HttpUtility.UrlDecode(pagename);
                string Idtouse = split[2];
                if (lastId == Idtouse)
                {
                    return;//duplicate message 
                }
                if (Idtouse != "-1") lastId = Idtouse;
                switch( command)
                {
                    case "delete":
                        LogDebug("deleting");
                        Delete(pagename);
                        hash.Clear();
                        if (hash[pagename + "_data"] != null)
                            hash.Remove(pagename + "_data");
                        if (hash[pagename + "_lastqs"] != null)
                            hash.Remove(pagename + "_lastqs");
                        if (hash[pagename + "_pagelist"] != null)
                            hash.Remove(pagename + "_pagelist");

                        // Writing the same callback value into lastComValue keeps the next tick
                        // from treating it as a change. Clearing lastId lets the page reuse an id
                        // afterwards.
                        lastComValue = "deletecallback";
                        lastId = "";
                        comElement.value = "deletecallback";
                        comDataElement.value = "deletecallback";
                        comLastQsElement.value = "deletecallback";
                        comPageListElement.value = "deletecallback";
                        break;
                    case "save":
                        LogDebug("saving");
                        // The table is emptied first, so Save writes only the three keys for this
                        // page taken from the inputs.
                        hash.Clear();
                        hash[pagename + "_data"] = comDataElement.value;
                        hash[pagename + "_lastqs"] = comLastQsElement.value;
                        hash[pagename + "_pagelist"] = comPageListElement.value;
                        lastComValue = "savecallback";
                        lastId = "";
                        comElement.value = "savecallback";
                        comDataElement.value = "savecallback";
                        comLastQsElement.value = "savecallback";
                        comPageListElement.value = "savecallback";
                        Save(pagename);
                        break;
                    // Load fills the table from disk, and each missing key becomes an empty input
                    // value. Only comElement receives "initcallback", so the three data inputs
                    // keep the loaded values for the page to read.
                    case "init":
                        LogDebug("got init request :" + msg+comDataElement.value);
                        Load(pagename);
                        if (hash[pagename + "_data"] != null)
                            comDataElement.value = hash[pagename + "_data"].ToString();
                        else
                            comDataElement.value = "";
                        if (hash[pagename + "_lastqs"] != null)
                            comLastQsElement.value = hash[pagename + "_lastqs"].ToString();
                        else
                            comLastQsElement.value = "";
                        if (hash[pagename + "_pagelist"] != null)
                            comPageListElement.value = hash[pagename + "_pagelist"].ToString();
                        else
                            comPageListElement.value = "";
                        lastComValue = "initcallback";
                        lastId = "";
                        comElement.value = "initcallback";
                        break;
                }
            }
            catch (Exception wtf) { LogError(wtf, "Proccess incoming" + wtf.Message); }
        }

        /// <summary>
        /// Resolves the page file's full path and checks that its directory is exactly the pages
        /// folder (case-insensitive). Names such as "..\x" or "sub\x" resolve to another directory
        /// and are rejected.
        /// </summary>
        private static bool IsPageInPagesFolder(string pagename)
        {
            string folder = System.IO.Path.GetFullPath(dataroot + "\\EclecticPages").TrimEnd('\\');
            string file = System.IO.Path.GetFullPath(dataroot + "\\EclecticPages\\" + pagename + ".txt");
            return string.Equals(System.IO.Path.GetDirectoryName(file), folder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the pages folder if needed. A name outside the folder, or a page file that does
        /// not exist, leads to no deletion.
        /// </summary>
        private void Delete(string pagename)
        {
            try
            {
                if (!System.IO.Directory.Exists(dataroot + "\\EclecticPages"))
                    System.IO.Directory.CreateDirectory(dataroot + "\\EclecticPages");

                if (!IsPageInPagesFolder(pagename)) { LogDebug("delete: page name outside pages folder"); return; }

                if (System.IO.File.Exists(dataroot + "\\EclecticPages\\" + pagename + ".txt"))
                    System.IO.File.Delete(dataroot + "\\EclecticPages\\" + pagename + ".txt");
            }
            catch (Exception wtf) { LogError(wtf,"delete " + wtf.Message); }
        }
        /// <summary>
        /// Clears the table, then records every file in the pages folder as "[name]" under
        /// "&lt;page&gt;_pagelist", for example "[News][Sport]". The list is stored before the name
        /// check, so even a rejected or missing page still gets it.
        /// </summary>
        public void Load(string pagename)
        {
            try
            {
                hash.Clear();

                if (!System.IO.Directory.Exists(dataroot + "\\EclecticPages"))
                    System.IO.Directory.CreateDirectory(dataroot + "\\EclecticPages");

                string availpages = "";
                string[] pagelist = System.IO.Directory.GetFiles(dataroot + "\\EclecticPages");
                for (int tick = 0; tick < pagelist.Length; tick++)
                {
                    string filename = System.IO.Path.GetFileName(pagelist[tick]);
                    availpages += "[" + filename.Replace(".txt", "") + "]";
                }

                hash[pagename + "_pagelist"] = availpages;

                if (!IsPageInPagesFolder(pagename)) { LogDebug("load: page name outside pages folder"); return; }

                if (!System.IO.File.Exists(dataroot + "\\EclecticPages\\" + pagename + ".txt"))
                {
                    // A missing News, Sport, Weather or Traffic page is first copied from the
                    // SampleFrames folder under EclecticRootURL. For any other missing page, only
                    // the page list is returned.
                    if (pagename == "News" || pagename == "Sport" || pagename == "Weather" || pagename == "Traffic")
                    {
                        System.IO.File.Copy(EclecticRootURL + "\\SampleFrames\\" + pagename + ".txt",
                            dataroot + "\\EclecticPages\\" + pagename + ".txt");
                    }
                    else
                        return;
                }
                string contents = System.IO.File.ReadAllText(dataroot + "\\EclecticPages\\" + pagename + ".txt");
                LogDebug("loaded : " + EclecticRootURL + "\\" + pagename + ".txt\r\n\r\n" + contents);

                // The trailing delimiter leaves a final empty element, which the tick + 1 bound
                // skips. For example, "k1 D v1 D" splits into ["k1","v1",""] and yields only the
                // pair at index 0.
                string[] split1 = contents.Split(new string[1] { delimiter }, StringSplitOptions.None);
                for (int tick = 0; tick + 1 < split1.Length; tick += 2)
                {
                    // Pairs with an empty key or value are skipped. A stored "<page>_pagelist"
                    // entry is ignored, so the list just built from the folder is kept.
                    if (!(string.IsNullOrEmpty(split1[tick]) || string.IsNullOrEmpty(split1[tick + 1])))
                    {
                        if (split1[tick] != pagename + "_pagelist")
                        {

                            hash[split1[tick]] = split1[tick + 1];
                        }
                    }
                }
                abaned = new string[0];
            }
            catch (Exception wtf) { LogError(wtf, "err: load " + wtf.Message); }
        }

        /// <summary>
        /// Writes every table entry whose key starts with the page name, each as key, delimiter,
        /// value, delimiter, and overwrites the whole file. The "_pagelist" entry is written too,
        /// but Load ignores it on the next read.
        /// </summary>
        public void Save(string pagename)
        {
            try
            {
                LogDebug("saving to: " + dataroot);
                if (!System.IO.Directory.Exists(dataroot + "\\EclecticPages"))
                    System.IO.Directory.CreateDirectory(dataroot + "\\EclecticPages");
                if (!IsPageInPagesFolder(pagename)) { LogDebug("save: page name outside pages folder"); return; }
                string towrite = "";

                // Keys are copied to an array first so the table is not enumerated while it is
                // being indexed.
                string[] keyz = new string[hash.Count];
                hash.Keys.CopyTo(keyz, 0);
                for (int tick = 0; tick < keyz.Length; tick++)
                {
                    if (keyz[tick] != null && hash[keyz[tick]] != null && keyz[tick].StartsWith(pagename))
                    {
                        towrite = towrite + keyz[tick] + delimiter + hash[keyz[tick]].ToString() + delimiter;
                    }
                }
                LogDebug("saving: " + dataroot + "\\" + pagename + ".txt\r\n\r\n" + towrite);
                System.IO.File.WriteAllText(dataroot + "\\EclecticPages\\" + pagename + ".txt", towrite);
            }
            catch (Exception wtf) { LogError(wtf,"err: save " + wtf.Message); }
        }

#region Registry
        /// <summary>
        /// Registers the BHO
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterBHO(Type type)
        {
            try
            {

                // Opens the key for writing, creating it if absent; writing under HKLM needs the
                // registering process to have rights to it. Exceptions in this method are caught.
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(BHOKEYNAME, true);

                if (registryKey == null)

                    registryKey = Registry.LocalMachine.CreateSubKey(BHOKEYNAME);

                // The "B" format gives the GUID in braces, which is the form used for the subkey
                // name.
                string guid = type.GUID.ToString("B");

                RegistryKey ourKey = registryKey.OpenSubKey(guid);

                if (ourKey == null)

                    ourKey = registryKey.CreateSubKey(guid);

                ourKey.SetValue("EclecticBHO", 1);

                registryKey.Close();

                ourKey.Close();

            }
            catch (Exception wtf) { LogError(wtf,"BHO register err: " + wtf.Message + "\r\n" + wtf.StackTrace); }
        }

        /// <summary>
        /// Removes the BHO
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterBHO(Type type)
        {
            try
            {
                // DeleteSubKey with false does not throw when the subkey is already gone, and a
                // missing parent key is skipped by the null check.
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(BHOKEYNAME, true);

                string guid = type.GUID.ToString("B");

                if (registryKey != null)

                    registryKey.DeleteSubKey(guid, false);
            }
            catch (Exception wtf) { LogError(wtf,"unregister bho " + wtf.Message); }

        }

#endregion

        #region IObjectWithSite Members
        /// <summary>
        /// Called with the browser as site when the object is attached, and with null when it is
        /// detached. Removing a new delegate built on the same method and instance detaches the
        /// handler added earlier.
        /// </summary>
        void IObjectWithSite.SetSite(object pUnkSite)
        {
            try
            {
                this.site = pUnkSite;
                if (pUnkSite != null)
                {
                    webBrowser = SetSitewebBrowser = (SHDocVw.WebBrowser)pUnkSite;
                    SetSitewebBrowser.DocumentComplete += new DWebBrowserEvents2_DocumentCompleteEventHandler(OnDocumentComplete);
                    SetSitewebBrowser.NavigateComplete2 += new DWebBrowserEvents2_NavigateComplete2EventHandler(OnNavigateComplete2);
                    SetSitewebBrowser.PropertyChange += new DWebBrowserEvents2_PropertyChangeEventHandler(SetSitewebBrowser_PropertyChange);
                    inited = true;
                }
                else if (SetSitewebBrowser != null)
                {
                    SetSitewebBrowser.DocumentComplete -= new DWebBrowserEvents2_DocumentCompleteEventHandler(OnDocumentComplete);
                    SetSitewebBrowser.NavigateComplete2 -= new DWebBrowserEvents2_NavigateComplete2EventHandler(OnNavigateComplete2);
                    SetSitewebBrowser.PropertyChange -= new DWebBrowserEvents2_PropertyChangeEventHandler(SetSitewebBrowser_PropertyChange);
                    Terminate();
                }
            }
            catch (Exception wtf) { LogError(wtf, "Err: set site " + wtf.Message); }
        }

        /// <summary>
        /// Only the top-level browser's navigation updates the flag. Frame navigations leave it
        /// unchanged, so a page keeps its status while its frames load.
        /// </summary>
        private void OnNavigateComplete2(object pDisp, ref object URL)
        {
            if (pDisp == SetSitewebBrowser)
                ineclecticpage = URL.ToString().ToLower().Contains("eclectic");
        }

        /// <summary>
        /// The frame's own document comes from pDisp, not from the top-level browser, so only that
        /// frame's object and embed elements are changed.
        /// </summary>
        private void OnFrameDocumentComplete(object pDisp, ref object URL)
        {
            HTMLDocument hdocframe = (HTMLDocument)((SHDocVw.WebBrowser)pDisp).Document;
            foreach (string tagname in new string[] { "object", "embed" })
                foreach (IHTMLElement objelem in hdocframe.getElementsByTagName(tagname))
                    MakeObjectsTransparent(objelem);
        }

        /// <summary>
        /// Returns the stored site whatever interface riid asks for, and null before any site has
        /// been set.
        /// </summary>
        void IObjectWithSite.GetSite(ref Guid riid, out object outSite)
        {
            try
            {
                LogDebug("Setsite\r\n");
                outSite = this.site;
            }
            catch (Exception wtf)
            {
                outSite = null;
                LogError(wtf, "Err: get site "+wtf.Message);
            }
        }

        private void SetSitewebBrowser_PropertyChange(string szProperty)
        {
            LogDebug("PropertyChange: " + szProperty);
        }
        /// <summary>
        /// Uses SetSitewebBrowser, which Terminate does not clear, unlike webBrowser.
        /// </summary>
        public void StartCapture()
        {
            LogDebug("StartCapture");
            new Eclectic.Program().BHOStartCapture(SetSitewebBrowser);
        }
        /// <summary>
        /// Stops polling and clears page state when the site is removed. The event handlers have
        /// already been detached by SetSite.
        /// </summary>
        void Terminate()
        {
            try
            {
                inited = false;
                if(timer!=null)timer.Enabled=false;
                webBrowser = null;
                ineclecticpage = false;
                abaned = new string[0];
                LogDebug("terminated");
            }
            catch (Exception wtf)
            { LogError(wtf,"before nav err: " + wtf.Message + "\r\n" + wtf.StackTrace); }
        }

        private static void LogError(Exception ex,string p)
        {
        }
        private static void LogDebug(string p)
        {
        }

        #endregion

        /// <summary>
        /// Set by OnNavigateComplete2 and cleared by timer_Tick or Terminate; it gates both the
        /// document handling and the timer's restart.
        /// </summary>
        private bool ineclecticpage=false;

        DateTime lastCopy = DateTime.Now;
          public DateTime lastcopycommandstamp = DateTime.Now;


        Hashtable navigate2pages = new Hashtable();
    }

    /// <summary>
    /// For a ComImport interface derived from IUnknown, the method order must match the COM vtable,
    /// so SetSite must stay before GetSite.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352")]
    public interface IObjectWithSite
    {
        void SetSite([In, MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);
        void GetSite(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvSite);
    }

    /// <summary>
    /// The same vtable-order rule applies: QueryService is the interface's only method after the
    /// IUnknown slots.
    /// </summary>
    [ComImport, Guid("6d5140c1-7436-11ce-8034-00aa006009fa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IServiceProvider
    {
        void QueryService(ref Guid guid, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object Obj);
    }
}

namespace Eclectic
{
    public delegate bool WinCallBack(int hwnd,int lParam);
}
