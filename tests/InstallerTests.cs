/*
 * Tests run Installer1 against the registry and check the keys IE reads for the context menu
 * entry, the toolbar button, the BHO list and the COM class, then that Uninstall removes them. One
 * test runs iexplore.exe under mono twice: once to create IE's keys, then, after installing, to
 * open the Eclectic page and send it a command over standard input. Another checks that the
 * installer refuses to run without IE's keys.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using EclecticInstaller;
using Microsoft.Win32;
using Xunit;

public class InstallerTests
{
    // BHOTests.Root has the install folder written as BaseURL first: regasm loads the BHO, which reads it.
    static readonly string Root = BHOTests.Root;
    const string MenuExt = @"Software\Microsoft\Internet Explorer\MenuExt";
    /// <summary>
    /// The toolbar button's GUID; the BHO list key and the CLSID key both use the BHO's class GUID.
    /// </summary>
    const string Button = @"Software\Microsoft\Internet Explorer\Extensions\{2CF378A5-0F5D-4305-AAAA-A7BC992326A5}";
    const string BHOKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\{8a194578-81ea-4850-9911-13ba2d71efbd}";
    const string CLSID = @"CLSID\{8a194578-81ea-4850-9911-13ba2d71efbd}\InprocServer32";

    // Each key is closed after reading, which drops Mono's cache of it: regasm, another process, writes some.
    static object Value(RegistryKey root, string name, string value = "")
    {
        using (RegistryKey key = root.OpenSubKey(name))
            return key?.GetValue(value);
    }

    /// <summary>
    /// Install and Commit share one Hashtable, so what Install saves reaches Commit.
    /// </summary>
    static void Commit()
    {
        Installer1 installer = new Installer1();
        Hashtable state = new Hashtable();
        installer.Install(state);
        installer.Commit(state);
    }

    [Fact]
    public void CommitRegistersEclecticAndUninstallRemovesIt()
    {
        // Commit throws without these IE keys, as CommitWithoutInternetExplorerFails shows, so
        // they are created first.
        Registry.CurrentUser.CreateSubKey(MenuExt).Close();
        Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Internet Explorer\Extensions").Close();
        Commit();
        Assert.Equal(Root + "\\newhook.htm", Value(Registry.CurrentUser, MenuExt + @"\Eclectic Copy"));
        Assert.Equal(Root + "\\newhook.htm", Value(Registry.CurrentUser, Button, "Script"));
        Assert.Equal(Root, Value(Registry.LocalMachine, @"Software\Eclectic\BaseURL"));
        Assert.Equal(1, Value(Registry.LocalMachine, BHOKey, "EclecticBHO"));
        // The CodeBase is the DLL's file: URI, as regasm writes it from the assembly's CodeBase.
        Assert.Equal(new Uri(Path.Combine(Root, "EclecticBHO.dll")).AbsoluteUri, Value(Registry.ClassesRoot, CLSID, "CodeBase"));
        // The doubled backslash is the escape inside the script's string literal; the page's
        // current address follows eclectic.htm as its query.
        Assert.Contains("\"file:///" + Root + "\\\\eclectic.htm?\" + page.location.href", File.ReadAllText(Path.Combine(Root, "newhook.htm")));

        // Uninstall is given an empty state table, so it cannot rely on anything Commit saved.
        new Installer1().Uninstall(new Hashtable());
        Assert.Null(Value(Registry.CurrentUser, MenuExt + @"\Eclectic Copy"));
        Assert.Null(Value(Registry.CurrentUser, Button, "Script"));
        Assert.Null(Value(Registry.LocalMachine, BHOKey, "EclecticBHO"));
        Assert.Null(Value(Registry.ClassesRoot, CLSID, "CodeBase"));
    }

    [Fact]
    public void TheBrowserLoadsTheInstalledBHOForTheEclecticPage()
    {
        Process browser = Process.Start(new ProcessStartInfo("mono")
        {
            Arguments = "iexplore.exe", // with no address it makes IE's keys, which the installer looks for
            WorkingDirectory = Root,
            UseShellExecute = false,
        });
        // Waiting for exit makes sure IE's keys exist before Commit looks for them.
        browser.WaitForExit();
        Commit();
        browser = Process.Start(new ProcessStartInfo("mono", "iexplore.exe \"file:///" + Root + "/eclectic.htm\"")
        {
            WorkingDirectory = Root,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        });
        // The line sets comElement; closing standard input ends iexplore.exe's loop after it has
        // printed the inputs, so ReadToEnd returns.
        browser.StandardInput.WriteLine("comElement=save;Browsed;1");
        browser.StandardInput.Close();
        Assert.Contains("comElement=savecallback", browser.StandardOutput.ReadToEnd());
        Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EclecticPages", "Browsed.txt")));
    }

    [Fact]
    public void CommitWithoutInternetExplorerFails()
    {
        Registry.CurrentUser.DeleteSubKeyTree(MenuExt, false);
        // Assert.Throws requires the exact type Exception, not a subclass.
        Assert.Equal("Unknown or unexisting internet explorer version", Assert.Throws<Exception>(Commit).Message);
    }

    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int fd2);

    [Fact]
    public void ShowFilePropertiesPrintsTheShellsProperties()
    {
        string file = Path.Combine(Root, "hook.htm"), output = Path.GetTempFileName();
        using (FileStream stream = File.OpenWrite(output))
        {
            // dup keeps a copy of descriptor 1, dup2 points descriptor 1 at the temp file while
            // ShowFileProperties runs, and the second dup2 restores it.
            int stdout = dup(1);
            dup2((int)stream.SafeFileHandle.DangerousGetHandle(), 1);
            Installer1.ShowFileProperties(file);
            dup2(stdout, 1);
        }
        // The expected output is the path, a newline, then the size in bytes.
        Assert.Contains(file + "\nsize: " + new FileInfo(file).Length + " bytes", File.ReadAllText(output));
    }
}
