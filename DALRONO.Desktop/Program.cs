using System;
using System.Windows.Forms;
using DALRONO.Web.Helpers;

namespace DALRONO.Desktop
{
    public static class Program
    {
        /// <summary>args: the web program's start URL, then its web root folder (optional).</summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.Run(new MainAppForm(args[0], args.Length > 1 ? args[1] : null));
        }
    }
}
