// Stand-in for Internet Explorer's program (iexplore.exe), which can't run here. It does IE's part for the BHO:
// it makes IE's own keys, loads each registered Browser Helper Object and hands it the browser, opens the address
// on its command line, then takes lines "id=value" on standard input as what the page's script or a user would
// set in its inputs, and prints the page's inputs after each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using mshtml;

static class Program
{
    static readonly Guid IID_IObjectWithSite = new Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352");

    [STAThread]
    static void Main(string[] args)
    {
        Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\MenuExt").Close();
        Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Internet Explorer\Extensions").Close();
        if (args.Length == 0) return;

        SHDocVw.WebBrowser browser = new SHDocVw.WebBrowser();
        List<object> helpers = new List<object>();
        using (RegistryKey registered = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects"))
            foreach (string clsid in registered?.GetSubKeyNames() ?? new string[0])
                using (RegistryKey server = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\InprocServer32"))
                    helpers.Add(Assembly.LoadFrom((string)server.GetValue("CodeBase")).CreateInstance((string)server.GetValue("Class")));
        helpers.ForEach(helper => SetSite(helper, browser));

        object none = null;
        browser.Navigate(args[0], ref none, ref none, ref none, ref none);
        for (string line; (line = Console.ReadLine()) != null;)
        {
            HTMLDocument document = (HTMLDocument)browser.Document;
            string[] field = line.Split(new[] { '=' }, 2);
            if (field.Length == 2 && document.getElementById(field[0]) is IHTMLInputElement input)
                input.value = field[1];
            for (DateTime end = DateTime.Now.AddSeconds(1); DateTime.Now < end; Thread.Sleep(20))
                Application.DoEvents();
            foreach (IHTMLElement element in document.getElementsByTagName("input"))
                Console.WriteLine(element.id + "=" + ((IHTMLInputElement)element).value);
        }
        helpers.ForEach(helper => SetSite(helper, null));
    }

    // As IE does, through the helper's IObjectWithSite, found by the interface's GUID.
    static void SetSite(object helper, object site) =>
        helper.GetType().GetInterfaces().First(type => type.GUID == IID_IObjectWithSite).GetMethod("SetSite").Invoke(helper, new[] { site });
}
