namespace Valbevel.Common5d.Norms.Extensions
{
    public static class LayerExtensions
    {
        /// <summary>
        /// The layer's name, or "Слой &lt;LayerId&gt;" when it has none.
        /// </summary>
        public static string GetLayerName(this Layer layer)
        {
            return string.IsNullOrWhiteSpace(layer.Name) ? $"Слой {layer.LayerId}" : layer.Name;
        }
    }
}
