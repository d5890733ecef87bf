// Stand-in of the CAD host (not the host itself): the host window program.
//   CadHostWindow.exe MODEL.xml [PLUGIN.dll ...]
// It opens the model file (changes are written back to it) and shows the main window. Plug-ins:
// each further argument names an assembly; every public Form type in it with a constructor
// (CADLib.CADLibrary, CSProject3D.MainForm) is a plug-in start form, created and shown beside the
// main window once that is shown.
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CADLib;
using CSProject3D;

namespace CadHostWindow
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: CadHostWindow.exe MODEL.xml [PLUGIN.dll ...]");
                return 1;
            }

            Application.EnableVisualStyles();
            var library = new CAD3DLibrary(args[0]);
            var mainForm = new MainForm(library);
            mainForm.Shown += (s, e) =>
            {
                foreach (var path in args.Skip(1))
                    ShowStartForms(Assembly.LoadFrom(path), library, mainForm);
            };
            Application.Run(mainForm);
            return 0;
        }

        private static void ShowStartForms(Assembly plugin, CADLibrary library, MainForm mainForm)
        {
            foreach (var type in plugin.GetExportedTypes().Where(t => typeof(Form).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var constructor = type.GetConstructor(new[] { typeof(CADLibrary), typeof(MainForm) });
                if (constructor != null)
                    ((Form)constructor.Invoke(new object[] { library, mainForm })).Show(mainForm);
            }
        }
    }
}
