/*
 * Each test attaches 5D elements to objects of a HostModel, sets the host selection and refreshes
 * a NormsPanelViewModel through the plug-in form. It then checks what the panel holds: the
 * description, the estimate number, the classification value, and the norms split into element
 * norms and layer norms with their parameters and corrections. SetElement and Select are the two
 * steps every test repeats, in that order: the data is stored first, and the panel reads it only
 * when Select refreshes it. One panel is reused across several Select calls, so a later selection
 * must replace everything an earlier one filled.
 */
using System.Collections.Generic;
using System.Linq;
using CadLib5dPlugin;
using CadLib5dPlugin.CadLibExtensions;
using CadLib5dPlugin.Extensions;
using CadLib5dPlugin.Settings;
using CADLibKernel;
using Valbevel.Common5d.Norms;
using Valbevel.Common5d.UI.DockablePanel.ViewModels;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>
    /// The norms panel as the plug-in feeds it on a selection change in the host (its WPF view cannot
    /// open here, the view model it binds to is filled as the window's would be).
    /// </summary>
    public class NormsPanelTests
    {
        /// <summary>Stores the element on the object's 5D object, created and linked as an import does.</summary>
        private static void SetElement(HostModel host, int objectId, Element element)
        {
            // The element's Id is the host object's UID, set before CreateObject5d, so the stored
            // 5D object names the object it is then linked to.
            element.Id = host.Object(objectId).UID.ToString();
            // The new 5D object is linked to the host object by its idObject under the mediator's
            // ObjectTo5dRelType. This is the relation that ties a selected object to its element
            // in these tests.
            host.Library.LinkObjects(objectId, element.CreateObject5d(host.Library).idObject, host.Mediator.ObjectTo5dRelType);
        }

        /// <summary>
        /// The selection is set on the main form before UpdateNormsPanel runs, because the refresh
        /// fills the panel from the host's current selection.
        /// </summary>
        private static void Select(HostModel host, NormsPanelViewModel panel, params int[] objectIds)
        {
            host.MainForm.SetSelectedObjectIds(objectIds);
            host.PluginForm.UpdateNormsPanel(panel);
        }

        [Fact]
        public void OneElement_ShowsItsNormsParametersLayersAndCorrections()
        {
            using (var host = new HostModel())
            {
                // Two parameters, only one with User set. Two layers, the second without a name.
                // Three norms: one with no LayerId, which belongs to the element, and two tied to
                // layers 1 and 2.
                SetElement(host, 3, new Element
                {
                    EstimateNo = "02-01",
                    Parameters = new List<Parameter>
                    {
                        new Parameter { Name = "Высота", Value = "3.3", Unit = "м", User = "1" },
                        new Parameter { Name = "Объём", Value = "27" },
                    },
                    Layers = new List<Layer>
                    {
                        new Layer { LayerId = "1", Name = "Облицовка", Parameters = { new Parameter { Name = "Толщина", Value = "120", Unit = "мм" } } },
                        new Layer { LayerId = "2" },
                    },
                    Norms = new List<Norm>
                    {
                        new Norm
                        {
                            // Both corrections fold into one entry by multiplying each factor:
                            // salary 1.5 × 2 = 3, machine 1.25 × 0.8 = 1, labor 1 × 1.1 = 1.1. The
                            // remaining factors stay at 1. The second resource has only a Basecode
                            // and is listed by it.
                            Code = "08-02-001-01", Name = "Кладка стен", NormType = "Основная", Formula = "AREA", Volume = "72", Unit = "м2",
                            Resources = new List<Resource>
                            {
                                new Resource { Code = "01.7.15", Name = "Кирпич", Unit = "шт", Norm = "400" },
                                new Resource { Basecode = "02.3.01", Name = "Раствор", Unit = "м3", Norm = "0.2", Fnorm = "0.25", MustHaveCalculatedValue = true },
                            },
                            Corrections = new List<Correction>
                            {
                                new Correction { Salary = "1.5", Machine = "1.25" },
                                new Correction { Salary = "2", Machine = "0.8", Labor = "1.1" },
                            },
                        },
                        new Norm { Code = "15-01-019-01", Name = "Облицовка", LayerId = "1", NormType = "Отделка", Formula = "AREA", Volume = "72", Unit = "м2" },
                        new Norm { Code = "15-04-005-01", Name = "Штукатурка", LayerId = "2", Formula = "AREA", Volume = "72", Unit = "м2" },
                    },
                });
                // The classify parameter is defined in the library before object 3 is given the
                // value 12.1 that the panel reports.
                host.Library.EnsureParameterExists(Constants.NormsName, Constants.Norms5dClassifyParamName, "Набор норм", false);
                host.Library.SetParameter(host.Object(3), Constants.Norms5dClassifyParamName, "12.1");
                var panel = new NormsPanelViewModel();

                Select(host, panel, 3);

                // With exactly one element selected, the description uses the singular form.
                Assert.Equal("Выбран 1 элемент с нормами", panel.ElementDescription);
                Assert.Equal("02-01", panel.EstimateNo);
                Assert.Equal("12.1", panel.ClassificationParameterValue);
                // HasLayerNorms is true because two norms carry a LayerId. HasReinforcementNorms
                // stays false because nothing here supplies reinforcement norms.
                Assert.True(panel.HasNorms && panel.HasElementNorms && panel.HasLayerNorms);
                Assert.False(panel.HasReinforcementNorms);

                // Only the norm without a LayerId lands in ElementNorms; the other two go to the
                // layer entries.
                var norm = Assert.Single(panel.ElementNorms.Norms);
                Assert.Equal("08-02-001-01 Кладка стен", norm.FullName);
                // The order is part, formula, volume with its unit, then one entry per resource as
                // code and name equals norm and unit. The resource marked MustHaveCalculatedValue
                // shows its Fnorm 0.25, not its Norm 0.2.
                Assert.Equal(new[] { "Часть=Основная", "Формула=AREA", "Объём работ=72 м2", "01.7.15 Кирпич=400 шт", "02.3.01 Раствор=0.25 м3" },
                    norm.NormProperties.Select(p => p.Name + "=" + p.Value));
                Assert.True(norm.HasCorrection);
                var correction = Assert.Single(norm.NormCorrections);
                Assert.Equal("Поправка", correction.Name);
                // Commas are turned into points so the check holds whichever decimal separator the
                // current culture prints.
                Assert.Equal("ЗП=3; ЭМ=1; ЗПМ=1; МР=1; ТЗ=1.1; ТЗМ=1", correction.Value.Replace(',', '.'));
                // Only Высота, the parameter with User set, is listed. Объём has no User and is
                // left out.
                Assert.Equal(new[] { "Высота 3.3 м" }, panel.ElementNorms.Params.Select(p => $"{p.Name} {p.Value} {p.NormUnit}"));

                // The unnamed layer is shown as Слой followed by its LayerId.
                Assert.Equal(new[] { "Облицовка", "Слой 2" }, panel.LayersNorms.Select(l => l.ElementInfo));
                Assert.Equal("15-01-019-01 Облицовка", Assert.Single(panel.LayersNorms[0].Norms).FullName);
                Assert.Equal(new[] { "Толщина 120 мм" }, panel.LayersNorms[0].Params.Select(p => $"{p.Name} {p.Value} {p.NormUnit}"));
                Assert.Equal("15-04-005-01 Штукатурка", Assert.Single(panel.LayersNorms[1].Norms).FullName);
                // Layer 2 has no parameters, so its entry's list is empty rather than null.
                Assert.Empty(panel.LayersNorms[1].Params);
            }
        }

        [Fact]
        public void LayersOfOneId_AreEachShownWithTheParametersOfBoth()
        {
            using (var host = new HostModel())
            {
                // Both layers share LayerId 1, and the single norm is tied to that id.
                SetElement(host, 3, new Element
                {
                    Layers = new List<Layer>
                    {
                        new Layer { LayerId = "1", Name = "Облицовка", Parameters = { new Parameter { Name = "Толщина", Value = "120", Unit = "мм" } } },
                        new Layer { LayerId = "1", Name = "Утеплитель", Parameters = { new Parameter { Name = "Толщина", Value = "50", Unit = "мм" } } },
                    },
                    Norms = new List<Norm> { new Norm { Code = "15-01-019-01", Name = "Облицовка", LayerId = "1" } },
                });
                var panel = new NormsPanelViewModel();

                Select(host, panel, 3);

                // Each layer keeps its own entry, in layer order, even though the ids repeat.
                Assert.Equal(new[] { "Облицовка", "Утеплитель" }, panel.LayersNorms.Select(l => l.ElementInfo));
                // The second entry lists the thickness of both layers with id 1, in layer order:
                // 120 first, then 50.
                Assert.Equal(new[] { "Толщина 120 мм", "Толщина 50 мм" }, panel.LayersNorms[1].Params.Select(p => $"{p.Name} {p.Value} {p.NormUnit}"));
            }
        }

        [Fact]
        public void SeveralElements_CountAndCommonEstimateNo_TheOneElementShownBeforeIsCleared()
        {
            using (var host = new HostModel())
            {
                var norm = new Norm { Code = "08-02-001-01", Name = "Кладка" };
                SetElement(host, 2, new Element { EstimateNo = "02-01", Norms = new List<Norm> { norm } });
                SetElement(host, 3, new Element { EstimateNo = "02-01", Norms = new List<Norm> { norm } });
                // A blank estimate number on object 4 must not break the common number shared by
                // the other two.
                SetElement(host, 4, new Element { EstimateNo = " ", Norms = new List<Norm> { norm } });
                var panel = new NormsPanelViewModel();
                // A single element is shown first, so the multi-selection below has to clear it.
                Select(host, panel, 2);
                Assert.True(panel.HasElementNorms);

                // Object 5 has no element, which gives 3 with norms out of 4 selected.
                Select(host, panel, 2, 3, 4, 5);

                Assert.Equal("Выбрано элементов с нормами: 3 из 4", panel.ElementDescription);
                Assert.Equal("02-01", panel.EstimateNo);
                // With several elements selected, neither the norm lists nor the layer entries are
                // filled.
                Assert.False(panel.HasNorms);
                Assert.Empty(panel.ElementNorms.Norms);
                Assert.Empty(panel.LayersNorms);

                // Object 6 gets a different estimate number, 02-02.
                SetElement(host, 6, new Element { EstimateNo = "02-02", Norms = new List<Norm> { norm } });
                Select(host, panel, 2, 6);

                // When every selected object has norms, the count is written without the "out of"
                // part. Differing estimate numbers leave EstimateNo empty.
                Assert.Equal("Выбрано элементов с нормами: 2", panel.ElementDescription);
                Assert.Equal(string.Empty, panel.EstimateNo);
            }
        }

        [Fact]
        public void SelectionWithoutNorms_SaysSoAndShowsNothing()
        {
            using (var host = new HostModel())
            {
                SetElement(host, 3, new Element { EstimateNo = "02-01", Norms = new List<Norm> { new Norm { Code = "08-02-001-01", Name = "Кладка" } } });
                var panel = new NormsPanelViewModel();
                // A normed element is shown first, so every field checked below must be reset by
                // the next selection.
                Select(host, panel, 3);

                // Neither 5 nor 6 has an element linked in this test.
                Select(host, panel, 5, 6);

                Assert.Equal("Не выбрано элементов с нормами", panel.ElementDescription);
                Assert.Equal(string.Empty, panel.EstimateNo);
                Assert.Equal(string.Empty, panel.ClassificationParameterValue);
                Assert.False(panel.HasNorms);
                Assert.False(panel.HasReinforcementNorms);
            }
        }

        [Fact]
        public void ModelStudioNorms_TheElementsNormsChildIsShownOnlyWithTheSettingOn()
        {
            using (var host = new HostModel())
            {
                // The norms child sits under object 5 and carries the element directly through
                // Set5dInfo, not through a linked 5D object.
                var normsChild = new CLibObjectInfo(Constants.NormsName) { idParentObject = 5, idObjectCategory = 5 };
                host.Library.CreateObjectByTemplate(normsChild, false);
                normsChild.Set5dInfo(new Element { EstimateNo = "03-01", Norms = new List<Norm> { new Norm { Code = "16-02-005-01", Name = "Прокладка" } } }, host.Library);
                var panel = new NormsPanelViewModel();
                // XmlSettings.Settings is shared state, so the setting is saved here and put back
                // in finally even if an assertion throws.
                var modelStudioNorms = XmlSettings.Settings.ModelStudioNorms;
                try
                {
                    XmlSettings.Settings.ModelStudioNorms = false;
                    // With the setting off, the child's norms do not count for object 5.
                    Select(host, panel, 5);
                    Assert.Equal("Не выбрано элементов с нормами", panel.ElementDescription);

                    XmlSettings.Settings.ModelStudioNorms = true;
                    // With the setting on, object 5 shows the child's estimate number and norm as
                    // its own.
                    Select(host, panel, 5);
                    Assert.Equal("Выбран 1 элемент с нормами", panel.ElementDescription);
                    Assert.Equal("03-01", panel.EstimateNo);
                    Assert.Equal("16-02-005-01 Прокладка", Assert.Single(panel.ElementNorms.Norms).FullName);
                }
                finally
                {
                    XmlSettings.Settings.ModelStudioNorms = modelStudioNorms;
                }
            }
        }
    }
}
