/*
 * These tests exercise the toolbar select buttons and the mediator queries behind them on a sample
 * model. They cover elements with norms, without norms and excluded ones, model-studio norms held
 * in child objects, a file of unique ids, and the extension of a chosen set with its children.
 * Settings are captured in field initializers and restored in Dispose, since xUnit builds a new
 * instance for every test. Norms are attached either by linking a 5D object, as SetNorms does, or
 * by storing an element on a child named as a norms object, as AddModelStudioNorms does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CadLib5dPlugin;
using CadLib5dPlugin.CadLibUtils;
using CadLib5dPlugin.Extensions;
using CadLib5dPlugin.Settings;
using CADLibKernel;
using Valbevel.Common5d.Norms;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>
    /// The select jobs of the toolbar on the sample model: 2 normed, 3 excluded, 4 bare with a plain
    /// child; 5 carries model-studio norms in a child, 6 ignored ones.
    /// </summary>
    public class SelectionTests : IDisposable
    {
        private readonly bool _modelStudioNorms = XmlSettings.Settings.ModelStudioNorms;
        private readonly bool _currentViewOnly = XmlSettings.Settings.CurrentViewOnly;
        private readonly bool _topLevelOnly = XmlSettings.Settings.TopLevelOnly;

        public SelectionTests()
        {
            // Both filters are switched off so that the whole sample model is searched.
            XmlSettings.Settings.CurrentViewOnly = false;
            XmlSettings.Settings.TopLevelOnly = false;
        }

        public void Dispose()
        {
            XmlSettings.Settings.ModelStudioNorms = _modelStudioNorms;
            XmlSettings.Settings.CurrentViewOnly = _currentViewOnly;
            XmlSettings.Settings.TopLevelOnly = _topLevelOnly;
        }

        /// <summary>A child holding norms as the model studio stores them.</summary>
        private static CLibObjectInfo AddModelStudioNorms(HostModel host, int parentId, Norm norm, string estimateNo = null)
        {
            // The child carries the norms name both as its template and as SYS_OBJECT_NAME. The
            // element is stored on the child under the child's own UID.
            var child = host.AddChild(parentId, Constants.NormsName);
            host.Library.SetParameter(child, "SYS_OBJECT_NAME", Constants.NormsName);
            child.Set5dInfo(new Element { Id = child.UID.ToString(), EstimateNo = estimateNo, Norms = new List<Norm> { norm } }, host.Library);
            return child;
        }

        private static void SetNorms(HostModel host, int objectId, string estimateNo, Norm norm)
        {
            var element = host.Object(objectId);
            // This is the same link-based storage that a regular element with norms uses.
            var obj5d = new Element { Id = element.UID.ToString(), EstimateNo = estimateNo, Norms = new List<Norm> { norm } }.CreateObject5d(host.Library);
            host.Library.LinkObjects(objectId, obj5d.idObject, host.Mediator.ObjectTo5dRelType);
        }

        private static int[] SelectedAfterClick(HostModel host, string buttonText)
        {
            // The selection is cleared first, so the returned ids are only the ones the button
            // selected.
            host.MainForm.SetSelectedObjectIds(new int[0]);
            host.Click(buttonText);
            // The ids are sorted so the comparisons do not depend on selection order.
            return host.MainForm.GetSelectedObjectIds().OrderBy(id => id).ToArray();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SelectButtons_SelectNormedBareAndExcludedElements(bool modelStudioNorms)
        {
            using (var host = new HostModel())
            {
                SetNorms(host, 2, "ЛС-1", new Norm { Code = "08-02-001-01", Name = "Кладка" });
                // Norm.CreateIgnored makes object 3 excluded rather than normed.
                SetNorms(host, 3, "ЛС-1", Norm.CreateIgnored());
                var plainChild = host.AddChild(4, "Закладная").idObject;
                var msNorms = AddModelStudioNorms(host, 5, new Norm { Code = "16-02-001-01", Name = "Прокладка" }).idObject;
                var msIgnored = AddModelStudioNorms(host, 6, Norm.CreateIgnored()).idObject;
                XmlSettings.Settings.ModelStudioNorms = modelStudioNorms;

                // With the setting on, objects 5 and 6 are judged by their norms children, and
                // those children leave the "without norms" list. With it off, both parents and
                // both children count as bare.
                var without = modelStudioNorms
                    ? new[] { 1, 4, 7, plainChild }
                    : new[] { 1, 4, 5, 6, 7, plainChild, msNorms, msIgnored };
                Assert.Equal(modelStudioNorms ? new[] { 2, 5 } : new[] { 2 }, SelectedAfterClick(host, "Выбрать элементы с нормами"));
                Assert.Equal(without.OrderBy(id => id), SelectedAfterClick(host, "Выбрать элементы без норм"));
                // Object 6 counts as excluded only when its child's ignored norm is read, that is,
                // with the setting on.
                Assert.Equal(modelStudioNorms ? new[] { 3, 6 } : new[] { 3 }, SelectedAfterClick(host, "Выбрать исключённые"));
            }
        }

        [Fact]
        public void Excluded_OnAModelWhereTheIgnoreParameterWasNeverDefined_IsEmpty()
        {
            using (var host = new HostModel())
            {
                // The child has no norms and nothing ignored, so the model never gets the ignore
                // parameter.
                host.AddChild(2, "Закладная");
                XmlSettings.Settings.ModelStudioNorms = true;

                // SelectExcludedCommand's queries; empty leads it to the information message.
                Assert.Empty(host.Mediator.GetExcludedObjects());
                Assert.Empty(host.Mediator.GetExcludedModelStudioRootObjectIds());
            }
        }

        [Fact]
        public void UidFile_BlankBrokenAndRepeatedLinesAreSkipped()
        {
            // The temporary file is removed in finally, whatever the assertions do.
            var file = Path.GetTempFileName();
            try
            {
                // The lines are: a valid id, blank and whitespace lines, a non-id, a truncated id,
                // a braced and padded upper-case id, and an upper-case repeat of the first.
                File.WriteAllLines(file, new[]
                {
                    "cbcc45a9-27c8-4bb3-bc45-2a42d7ffcbb7", "", "   ", "не идентификатор", "5ae56bba-2106-479a-b639",
                    " {5AE56BBA-2106-479A-B639-88EB1DD12074} ", "CBCC45A9-27C8-4BB3-BC45-2A42D7FFCBB7",
                });

                // Two ids come back, in first-seen order. The padded braced form is accepted, and
                // the case-differing repeat is dropped.
                Assert.Equal(new[] { new Guid("cbcc45a9-27c8-4bb3-bc45-2a42d7ffcbb7"), new Guid("5ae56bba-2106-479a-b639-88eb1dd12074") },
                    SelectionUtils.GetUniqueIdsFromFile(file));
                File.WriteAllLines(file, new[] { "", "abc" });
                // A file with no valid ids gives an empty result, not an error.
                Assert.Empty(SelectionUtils.GetUniqueIdsFromFile(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// What the norms selection window (SelectNormsViewModel) counts for each mode on all
        /// elements, and the estimate numbers its filter groups the normed ones by.
        /// </summary>
        [Fact]
        public void NormsSelection_ModesAndEstimateNumbers()
        {
            using (var host = new HostModel())
            {
                SetNorms(host, 2, "ЛС-1", new Norm { Code = "08-02-001-01", Name = "Кладка" });
                SetNorms(host, 3, null, new Norm { Code = "08-02-001-02", Name = "Кладка" });
                // Object 4 has only an ignored norm.
                SetNorms(host, 4, "ЛС-1", Norm.CreateIgnored());
                SetNorms(host, 5, "ЛС-2", new Norm { Code = "16-02-001-01", Name = "Прокладка" });
                XmlSettings.Settings.ModelStudioNorms = false;
                var mediator = host.Mediator;
                var all = mediator.GetAllPhysicalObjects(true);

                // Object 4 appears in neither list, so an ignored norm makes an object count
                // neither as normed nor as bare.
                Assert.Equal(new[] { 2, 3, 5 }, mediator.GetObjectsWithNorms(all).Select(o => o.idObject));
                Assert.Equal(new[] { 1, 6, 7 }, mediator.GetObjectsWithoutNorms(all).Select(o => o.idObject));
                // Every object with a linked element is listed, including the ignored object 4. A
                // null estimate number comes back as an empty string.
                Assert.Equal(new Dictionary<int, string> { [2] = "ЛС-1", [3] = "", [4] = "ЛС-1", [5] = "ЛС-2" },
                    mediator.GetEstimateNoByObjectId().OrderBy(kv => kv.Key).ToDictionary(kv => kv.Key, kv => kv.Value));
            }
        }

        /// <summary>
        /// The chosen elements, extended as SelectionUtils.GetObjectsToSetNorms extends them: resource
        /// children join, model-studio norms and parametric chains come apart, works are dropped.
        /// </summary>
        [Fact]
        public void ChosenElements_ExtendedWithTheirChildren()
        {
            using (var host = new HostModel())
            {
                // A resource child with its own child, a works child, and a parametric child with
                // its own child all sit under object 2.
                var resource = host.AddChild(2, "Закладная").idObject;
                var resourceChild = host.AddChild(resource, "Анкер").idObject;
                host.AddChild(2, Constants.WORKS_ENTITY_NAME);
                var parametric = host.AddChild(2, Constants.PARAMETRIC_ENTITY_NAME).idObject;
                var parametricChild = host.AddChild(parametric, "Профиль").idObject;
                var msNorms = AddModelStudioNorms(host, 5, new Norm { Code = "16-02-001-01", Name = "Прокладка" }).idObject;

                var objects = host.Mediator.ExtendSelectionWithChildren(new[] { host.Object(2), host.Object(5) },
                    out var parametricObjects, out var msNormObjects);

                // The chosen objects come first, followed by the resource and its child. The works
                // child is absent.
                Assert.Equal(new[] { 2, 5, resource, resourceChild }, objects.Select(o => o.idObject));
                // The parametric child and its descendant are grouped under the parametric
                // object's id.
                Assert.Equal(new[] { parametric, parametricChild }, parametricObjects[parametric].Select(o => o.idObject));
                // The model-studio norms child is keyed separately and does not appear in the main
                // list.
                Assert.Equal(new[] { msNorms }, msNormObjects.Keys);
            }
        }
    }
}
