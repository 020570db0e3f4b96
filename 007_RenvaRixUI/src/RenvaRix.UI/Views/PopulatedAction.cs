namespace RenvaRix.UI.Views
{
    /// <summary>
    /// User actions on an already-populated structural element (beam, column, wall, slab).
    /// </summary>
    public enum PopulatedAction
    {
        /// <summary>
        /// First member, so an unset value of this enum means Cancel.
        /// </summary>
        Cancel,
        DeleteAndRepropagate,
        SkipPopulatedLifts,
    }
}
