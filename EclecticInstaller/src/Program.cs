using System;
using System.Windows.Forms;

namespace EclecticInstaller
{
    /// <summary>
    /// Entry point runs single-threaded apartment, as Windows Forms controls require.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Punto de entrada principal de la aplicación.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
        }
    }
}
