/*
 * Declares the SOLIDWORKS constants the add-in uses as plain enums: command item placement,
 * document types, tab button text style, message box icons, buttons and answers, and the save,
 * open and activation options. Only the members named in the add-in are listed.
 */
namespace SolidWorks.Interop.swconst
{
    public enum swCommandItemType_e
    {
        swMenuItem = 1,
        swToolbarItem = 2
    }

    public enum swDocumentTypes_e
    {
        swDocPART = 1,
        swDocASSEMBLY = 2,
        swDocDRAWING = 3
    }

    public enum swCommandTabButtonTextDisplayStyle_e
    {
        swCommandTabButton_TextBelow = 2
    }

    public enum swMessageBoxIcon_e
    {
        swMbWarning = 1,
        swMbInformation = 2,
        swMbQuestion = 3
    }

    public enum swMessageBoxBtn_e
    {
        swMbOk = 2,
        swMbYesNo = 4
    }

    public enum swMessageBoxResult_e
    {
        swMbHitYes = 6
    }

    public enum swSaveAsOptions_e
    {
        swSaveAsOptions_Silent = 1
    }

    public enum swOpenDocOptions_e
    {
        swOpenDocOptions_Silent = 1
    }

    public enum swRebuildOnActivation_e
    {
        swDontRebuildActiveDoc = 1
    }
}
