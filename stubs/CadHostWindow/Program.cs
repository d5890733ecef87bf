// Stand-in of the CAD host (not the host itself): the host window program.
//   CadHostWindow.exe MODEL.xml [PLUGIN.dll ...]
// It opens the model file (changes are written back to it) and shows the main window. Plug-ins:
// each further argument names an assembly; every public Form type in it with a constructor
// (CADLib.CADLibrary, CSProject3D.MainForm) is a plug-in start form, created and shown beside the
// main window once that is shown.
using System;
using System.IO;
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
            // A plug-in's own dependencies are found in its folder, whatever version it asks for.
            var pluginFolders = args.Skip(1).Select(p => Path.GetDirectoryName(Path.GetFullPath(p))).Distinct().ToList();
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var fileName = new AssemblyName(e.Name).Name + ".dll";
                var path = pluginFolders.Select(folder => Path.Combine(folder, fileName)).FirstOrDefault(File.Exists);
                return path == null ? null : Assembly.LoadFrom(path);
            };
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
            Type[] types;
            try
            {
                types = plugin.GetExportedTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Under Mono the plug-in's WPF types cannot load (there is no WPF); the others can.
                types = ex.Types.Where(t => t != null).ToArray();
            }

            foreach (var type in types.Where(IsLoadableForm))
            {
                var constructor = type.GetConstructor(new[] { typeof(CADLibrary), typeof(MainForm) });
                if (constructor != null)
                    ((Form)constructor.Invoke(new object[] { library, mainForm })).Show(mainForm);
            }
        }

        private static bool IsLoadableForm(Type type)
        {
            try
            {
                return typeof(Form).IsAssignableFrom(type) && !type.IsAbstract;
            }
            catch (TypeLoadException)
            {
                // A form that holds WPF parts does not load under Mono.
                return false;
            }
        }
    }
}
