namespace Dralaren.GarmeNex.Support
{
    /// <summary>
    /// How the library list is shown; stored in the layout tables as its int value.
    /// </summary>
    public enum PEViewStyle
    {
        Details = 0,
        Icons = 1,
        List = 2,
        Tiles = 3,
        Thumbnails = 4,
    }

    /// <summary>
    /// Visible: fixed, always shown. HiddenVisible: shown, can be removed. Hidden: not shown, can be
    /// chosen and searched. Invisible: left out. Stored in the layout tables as its int value.
    /// </summary>
    public enum ColumnVisibility
    {
        Visible = 0,
        HiddenVisible = 1,
        Hidden = 2,
        Invisible = 3,
    }

    public enum GlobalStringId
    {
        IDS_SAMPLE_ID = 0,
    }

    public enum HelpIDs
    {
        IDLIBRARYEXPLORERHELP = 0,
    }
}
