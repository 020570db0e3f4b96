namespace RenvaRix.UI.ViewModels
{
    /// <summary>
    /// BBS scope selector — three modes.
    /// </summary>
    public enum BbsScopeMode
    {
        /// <summary>
        /// First member, so an unset value of this enum means WholeModel.
        /// </summary>
        WholeModel,
        CurrentSelection,
        SingleCategory,
    }
}
