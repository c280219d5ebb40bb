using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("tests")]

namespace nicorank
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.Run(new FormMain());
        }
    }
}
