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
            using (var host = new HostModel())
            {
                host.SetNorms(3, new Norm { Code = "08-02-001-01", Name = "Кладка" });

                host.Click("Выбрать элементы с нормами");

                Assert.Equal(new[] { 3 }, host.MainForm.GetSelectedObjectIds());
            }
        }
    }
}
