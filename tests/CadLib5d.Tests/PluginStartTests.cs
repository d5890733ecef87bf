using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CADLib;
using CadLib5dPlugin;
using CadLib5dPlugin.Extensions;
using CSProject3D;
using Valbevel.Common5d.Norms;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>The plug-in's start in the host: its toolbar runs a job on the host's model.</summary>
    public class PluginStartTests
    {
        [Fact]
        public void SelectWithNormsButton_SelectsTheNormedElementInTheHost()
        {
            var model = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-model.xml"), model);
            try
            {
                var library = new CAD3DLibrary(model);
                using (var mainForm = new MainForm(library))
                using (var pluginForm = new CadLib5dPluginForm(library, mainForm))
                {
                    var wall = library.GetLibraryObjects(new[] { 3 }).Single();
                    var obj5d = new Element { Id = wall.UID.ToString(), Norms = new List<Norm> { new Norm { Code = "08-02-001-01", Name = "Кладка" } } }
                        .CreateObject5d(library);
                    library.LinkObjects(wall.idObject, obj5d.idObject, new CadLib5dMediator(library, mainForm.UnmanagedDB).ObjectTo5dRelType);

                    pluginForm.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>()
                        .Single(item => item.Text == "Выбрать элементы с нормами").PerformClick();

                    Assert.Equal(new[] { wall.idObject }, mainForm.GetSelectedObjectIds());
                }
            }
            finally
            {
                File.Delete(model);
            }
        }
    }
}
