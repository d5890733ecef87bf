using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CADLib;
using CadLib5dPlugin;
using CadLib5dPlugin.Extensions;
using CadLib5dPlugin.Norms;
using CadLib5dPlugin.Settings;
using CADLibKernel;
using CSProject3D;
using Valbevel.Common5d.Norms;

namespace CadLib5d.Tests
{
    /// <summary>
    /// A copy of the sample model opened in the host stand-in, with the plug-in started in it as the
    /// host window starts it. Object ids of the sample: 1 project, 2-4 walls, 5-6 pipes, 7 report.
    /// </summary>
    internal sealed class HostModel : IDisposable
    {
        public string ModelFile { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        public CAD3DLibrary Library { get; }
        public MainForm MainForm { get; }
        public CadLib5dPluginForm PluginForm { get; }

        public HostModel()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-model.xml"), ModelFile);
            Library = new CAD3DLibrary(ModelFile);
            MainForm = new MainForm(Library);
            PluginForm = new CadLib5dPluginForm(Library, MainForm);
        }

        public CadLib5dMediator Mediator => new CadLib5dMediator(Library, MainForm.UnmanagedDB);

        public CLibObjectInfo Object(int id) => Library.GetLibraryObjects(new[] { id }).Single();

        /// <summary>Adds a child element of the parent's category.</summary>
        public CLibObjectInfo AddChild(int parentId, string name)
        {
            var child = new CLibObjectInfo(name) { idParentObject = parentId, idObjectCategory = Object(parentId).idObjectCategory };
            Library.CreateObjectByTemplate(child, false);
            return child;
        }

        /// <summary>Stores norms on the element's 5D object, created and linked as an import does.</summary>
        public CLibObjectInfo SetNorms(int objectId, params Norm[] norms)
        {
            var element = Object(objectId);
            var obj5d = new Element { Id = element.UID.ToString(), Norms = norms.ToList() }.CreateObject5d(Library);
            Library.LinkObjects(element.idObject, obj5d.idObject, Mediator.ObjectTo5dRelType);
            return obj5d;
        }

        /// <summary>The 5D document of the elements as the norms export collects it once the user has
        /// chosen them: with their children and their 5D objects (ElementsExporter.CollectNorms).</summary>
        public Document Collect(params int[] objectIds)
        {
            var objects = Mediator.ExtendSelectionWithChildren(Library.GetLibraryObjects(objectIds).ToList(), out var parametric, out var msNorms);
            var objects5d = Mediator.Get5dObjectsEx(objects, XmlSettings.Settings.ModelStudioNorms, null).ToDictionary(o => o.LinkId);
            return (Document)typeof(ElementsExporter).GetMethod("CollectNorms", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new ElementsExporter(Mediator), new object[] { objects, parametric, msNorms, objects5d, null, null });
        }

        /// <summary>Clicks the plug-in's toolbar button with this text.</summary>
        public void Click(string buttonText) =>
            PluginForm.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>()
                .Single(item => item.Text == buttonText).PerformClick();

        public void Dispose()
        {
            PluginForm.Dispose();
            MainForm.Dispose();
            File.Delete(ModelFile);
        }
    }
}
