/*
 * Registers a browser add-on at setup time. On commit it adds a per-user Internet Explorer
 * context-menu entry and toolbar button, records the install folder under HKLM, registers
 * EclecticBHO.dll for COM through regasm, and writes newhook.htm from hook.htm with local file
 * paths. Uninstall deletes the two per-user keys and unregisters the DLL with regasm -u. Both
 * paths work out the install folder and the DLL location from this assembly's own location, so the
 * DLL and the HTML template must sit beside it. The shell interop members support
 * ShowFileProperties, which opens a file's Properties dialog.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using Microsoft.Win32;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Permissions;

namespace EclecticInstaller
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as installutil, and setup custom actions, find
    /// and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        /// <summary>
        /// Sequential layout with CharSet.Auto matches the native SHELLEXECUTEINFO, so cbSize and
        /// the field order must stay as they are for ShellExecuteEx to accept it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHELLEXECUTEINFO
        {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpVerb;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpParameters;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpDirectory;
            public int nShow;
            public IntPtr hInstApp;
            public IntPtr lpIDList;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon;
            public IntPtr hProcess;
        }

        public enum ShowCommands : int
        {
            SW_HIDE = 0,
            SW_SHOWNORMAL = 1,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11,
            SW_MAX = 11
        }

        [DllImport("shell32.dll")]
        private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

        [DllImport("shell32.dll")]
        private static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, ShowCommands nShowCmd);

        const int SW_SHOW = 5;
        /// <summary>
        /// 12 is the mask value that tells the shell to use the item's context-menu verbs, which
        /// the "properties" verb needs.
        /// </summary>
        const uint SEE_MASK_INVOKEIDLIST = 12;

        private IContainer components = null;        
        
        /// <summary> 
        /// Limpiar los recursos que se estén utilizando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben desechar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de componentes

        /// <summary> 
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion

        /// <summary>
        /// Errors from InitializeComponent are shown in a message box instead of aborting
        /// construction, so the installer object still exists afterwards.
        /// </summary>
        public Installer1()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\r\n\r\n" + ex.StackTrace);
            }
        }

        [SecurityPermission(SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            // The install folder is the folder of this assembly, and every path written below is
            // built from it.
            string installPath = Path.GetDirectoryName(typeof(Installer1).Assembly.Location);

            // Instalación en el MenuExtensions
            // http://support.microsoft.com/kb/234851/en-us
            // Solo si estamos en el registro del usuario activo
            if ((Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Internet Explorer\\MenuExt") != null)
            && Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Internet Explorer\\MenuExt\\Eclectic Copy") == null)
            {
                // This branch runs only when MenuExt exists and no Eclectic Copy entry does, so an
                // existing entry is left unchanged.
                RegistryKey menuExtNode = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Internet Explorer\\MenuExt\\Eclectic Copy");
                menuExtNode.SetValue("Conexts", 1, RegistryValueKind.DWord);
                // The default value points at newhook.htm, which this method writes at its very
                // end.
                menuExtNode.SetValue("", installPath + "\\newhook.htm", RegistryValueKind.String);
            }
            else if (Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Internet Explorer\\MenuExt") == null)
            {
                // A missing MenuExt key stops the commit here, before the HKLM or button keys are
                // written.
                throw new Exception("Unknown or unexisting internet explorer version");
            }

            // instalación de la dirección
            RegistryKey baseUrlNode = Registry.LocalMachine.CreateSubKey("Software\\Eclectic\\BaseURL");
            // The empty name sets the key's default value to the bare install folder.
            baseUrlNode.SetValue("", installPath);

            // Instalación explícita para el botón
            // solo si estamos en la instalación del usuario activo.
            if ((Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Internet Explorer\\Extensions") != null)
            && Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Internet Explorer\\Extensions\\{2CF378A5-0F5D-4305-AAAA-A7BC992326A5}") == null)
            {
                // The existence check reads the HKLM Extensions key, but the button is written
                // under HKCU, and only if no key with this GUID is there yet.
                RegistryKey button1 = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Internet Explorer\\Extensions\\{2CF378A5-0F5D-4305-AAAA-A7BC992326A5}");
                button1.SetValue("ButtonText", "Eclectic", RegistryValueKind.String);
                button1.SetValue("Default Visible", "Yes", RegistryValueKind.String);
                button1.SetValue("ToolTip", "Start Eclectic Copy", RegistryValueKind.String);
                button1.SetValue("Icon", installPath + "\\frame.ico", RegistryValueKind.String);
                button1.SetValue("HotIcon", installPath + "\\frame.ico", RegistryValueKind.String);
                button1.SetValue("MenuText", "Start Eclectic Copy", RegistryValueKind.String);
                button1.SetValue("CLSID", "{1FBA04EE-3024-11D2-8F1F-0000F87ABD16}", RegistryValueKind.String);
                button1.SetValue("Script", installPath + "\\newhook.htm", RegistryValueKind.String);
            }

            // procesar EclecticBHO.dll
            string regasmPath = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "regasm.exe");
            // The DLL path comes from replacing the exe file name in this assembly's path, so it
            // resolves only when the assembly is named EclecticInstaller.exe.
            string bhoPath = typeof(Installer1).Assembly.Location.Replace("EclecticInstaller.exe", "EclecticBHO.dll");
            // /codebase records the DLL's file location in the COM registration; the path is
            // quoted so folders with spaces still work.
            Process regasm = Process.Start(new ProcessStartInfo(regasmPath, "/codebase \"" + bhoPath + "\"") { UseShellExecute = false, CreateNoWindow = true });
            regasm.WaitForExit();
            // A non-zero regasm exit code throws, so the hook page is not rewritten after a failed
            // registration.
            if (regasm.ExitCode != 0)
                throw new Exception("regasm failed with exit code " + regasm.ExitCode);

            // sustituir la URL por el path de la maquina
            string hookTemplate = File.ReadAllText(installPath + "\\hook.htm");
            string hook = hookTemplate.Replace("http://www.reader-site.example/", "file:///" + installPath.Replace(@"\", @"\\") + @"\\");
            File.WriteAllText(installPath + "\\newhook.htm", hook);
        }

        void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Shows each line of process output in its own message box.
            MessageBox.Show(e.Data);
        }

        [SecurityPermission(SecurityAction.Demand)]
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            // Passing false means a key that is already missing raises no error.
            Registry.CurrentUser.DeleteSubKey("Software\\Microsoft\\Internet Explorer\\MenuExt\\Eclectic Copy", false);
            Registry.CurrentUser.DeleteSubKey("Software\\Microsoft\\Internet Explorer\\Extensions\\{2CF378A5-0F5D-4305-AAAA-A7BC992326A5}", false);

            string regasmPath = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "regasm.exe");
            string bhoPath = typeof(Installer1).Assembly.Location.Replace("EclecticInstaller.exe", "EclecticBHO.dll");
            // Same regasm and DLL path as in Commit, with -u added to undo that registration.
            Process regasm = Process.Start(new ProcessStartInfo(regasmPath, "/codebase \"" + bhoPath + "\" -u") { UseShellExecute = false, CreateNoWindow = true });
            regasm.WaitForExit();
            if (regasm.ExitCode != 0)
                throw new Exception("regasm failed with exit code " + regasm.ExitCode);
        }

        /// <summary>
        /// Opens the shell Properties dialog for Filename; the result of ShellExecuteEx is ignored,
        /// so a failure goes unreported.
        /// </summary>
        public static void ShowFileProperties(string Filename)
        {
            SHELLEXECUTEINFO info = new SHELLEXECUTEINFO();
            // ShellExecuteEx requires cbSize to be the marshalled size of the struct.
            info.cbSize = Marshal.SizeOf(info);
            info.lpVerb = "properties";
            info.lpFile = Filename;
            info.nShow = SW_SHOW;
            info.fMask = SEE_MASK_INVOKEIDLIST;
            ShellExecuteEx(ref info);
        }
    }
}
