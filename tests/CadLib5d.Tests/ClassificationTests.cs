using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using CadLib5dPlugin;
using CadLib5dPlugin.CadLibExtensions;
using CadLib5dPlugin.Commands;
using CADLibKernel;
using Valbevel.Common5d.UI.NormsClassifier;
using Valbevel.Common5d.UI.NormsClassifier.ViewModels;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>
    /// Classifying the selected elements (NormsClassifyCommand) below its window, which WPF shows
    /// and Mono cannot load: the values the window is given and the value written on OK.
    /// </summary>
    public class ClassificationTests
    {
        private static void SaveClassification(HostModel host, List<CLibObjectInfo> objects, string classId) =>
            typeof(NormsClassifyCommand).GetMethod("SaveClassification", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new NormsClassifyCommand(host.PluginForm), new object[] { host.Library, objects, classId });

        [Fact]
        public void ChosenClassIsWrittenOnEverySelectedElement_AndReadBackForTheWindow()
        {
            using (var host = new HostModel())
            {
                var mediator = host.Mediator;
                var selected = new List<CLibObjectInfo> { host.Object(2), host.Object(3), host.Object(5) };
                host.Library.EnsureParameterExists(Constants.NormsName, Constants.Norms5dClassifyParamName, "Классификация", false);
                Assert.Equal(new[] { "" }, mediator.GetClassificatorValuesFromObjects(selected));

                SaveClassification(host, selected, "02.01");
                Assert.Equal(new[] { "02.01" }, mediator.GetClassificatorValuesFromObjects(selected));

                // "набор не задан" has no id: the element's class is cleared.
                SaveClassification(host, new List<CLibObjectInfo> { host.Object(5) }, null);
                Assert.Equal(new[] { "", "02.01" }, mediator.GetClassificatorValuesFromObjects(selected));
                Assert.Equal(new[] { "" }, mediator.GetClassificatorValuesFromObjects(new List<CLibObjectInfo> { host.Object(4) }));
            }
        }

        /// <summary>
        /// The tree's nodes as the window uses them: the elements' classes are listed (unknown ones
        /// marked), and a single class is preselected, its choice reaching the root's subscriber.
        /// </summary>
        [Fact]
        public void ClassifierTree_ListsTheElementsClassesAndPreselectsOne()
        {
            var walls = new ClassificationItemViewModel(new ClassificationItem { Id = "02.01", Name = "Стены", Level = 2, CategoryId = 15 });
            var building = new ClassificationItemViewModel(new ClassificationItem { Id = "02", Name = "Здание", Level = 1 })
            {
                Children = new ObservableCollection<ClassificationItemViewModel> { walls },
            };
            var none = new ClassificationItemViewModel(new ClassificationItem { Name = "набор не задан" });
            ClassificationItemViewModel chosen = null;
            building.SelectedItemChanged += (s, e) => chosen = e.SelectedItem;

            var keys = new List<string> { "02.01", "", "99" };
            var shown = new List<string>();
            foreach (var root in new[] { none, building })
                root.UpdateClassificationList(ref keys, ref shown);
            Assert.Equal(new[] { "набор не задан", "02.01 - Стены" }, shown);
            Assert.Equal(new[] { "99" }, keys);

            Assert.True(building.SelectItem("02.01"));
            Assert.Same(walls, chosen);
            Assert.True(building.IsExpanded);
            Assert.True(chosen.HasCategory);
            Assert.False(building.SelectItem(""));
        }
    }
}
