/// <summary>
/// Values are resource indices; renumbering or reordering breaks the lookup of every existing
/// caption, so new entries go at the end. Numbering is contiguous from 0 to 39 with no gaps.
/// </summary>
internal enum ResIds
{

				    // 		Panel1
    IDS_SEARCHTEXTCAPTION		= 0,
    IDS_SEARCHCOMBOCAPTION		= 1,
    IDS_SEARCHBUTTONCAPTION		= 2,
    IDS_VIEWSTYLECAPTION		= 3,
    IDS_VIEWSTYLELISTOPTION	    = 4,
    IDS_VIEWSTYLEDETAILSOPTION	= 5,
    IDS_VIEWSTYLETHUMBNAILSOPTION = 6,
    IDS_SEARCHCOMBONAMEOPTION	= 7,
    IDS_SEARCHCOMBOCOMMENTSOPTION	= 8,
    IDS_SEARCHCOMBODESCRIPTIONOPTION = 9,
    IDS_SEARCHCOMBOALLOPTION		= 10,
    IDS_ADMINBUTTONCAPTION			= 11,

    IDS_CONTEXTMENUARRANGEICONS	    = 12,
    IDS_CONTEXTMENUSHOWGROUPS		= 13,

    IDS_DETAILSCOLUMNNAME		= 14,
    IDS_DETAILSCOLUMNSIZE		= 15,
    IDS_DETAILSCOLUMNTYPE		= 16,
    IDS_DETAILSCOLUMNMODIFIED	= 17,
    IDS_DETAILSCOLUMNCREATED	= 18,
    IDS_DETAILSCOLUMNATTRIBUTES	= 19,
    IDS_VIEWSTYLEICONOPTION		= 20,
    IDS_VIEWSTYLETILESOPTION	= 21,

    IDS_BACKTEXTCAPTION			= 22,	// back button caption

    IDS_SEARCHFINISHED			= 23,
    IDS_NOSEARCHRESULTS			= 24,	
    IDS_CUSTOMFIELDSTAB         = 25,
    IDS_COLUMN_ITEM             = 26,    // caption text for list item column  - "name"
    IDS_COLUMN_INFORMATION      = 27,   // caption text for list information column - "comments" 
    IDS_COLUMN_ITEM_TOOLTIP     = 28,
    IDS_COLUMN_INFORMATION_TOOLTIP = 29,
    IDS_CUSTOMFIELDS_CAPTION   = 30,
    IDS_LIBRARY_LABEL               = 31,
    IDS_SEARCH_LABEL                = 32,
    IDS_FINDTEXT_TOOLTIP            = 33,
    IDS_FINDCOMBO_TOOLTIP           = 34,
    IDS_CLEAR_BUTTON_TOOLTIP        = 35,
    IDS_FIND_BUTTON_TOOLTIP         = 36,
    IDS_VIEW_POPUP_TOOLTIP          = 37,
    IDS_ADMIN_BUTTON_TOOLTIP        = 38,
    IDS_CUSTOMFIELDS_BUTTON_TOOLTIP  = 39,        
};
