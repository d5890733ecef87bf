namespace Valbevel.Common5d.Costs
{
    /// <summary>
    /// How an import treats the indicators that elements already carry.
    /// </summary>
    public enum CostsUpdateMode
    {
        /// <summary>Indicators in the file overwrite those of the same name; others stay</summary>
        Update,

        /// <summary>All indicators of an element in the file are removed before the file's are written</summary>
        Replace
    }
}
