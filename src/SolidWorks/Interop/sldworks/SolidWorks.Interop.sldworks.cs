/*
 * Declares local COM interfaces for the SOLIDWORKS API members the add-in uses: the application
 * object, documents, drawings and their views, and the main frame. Through [ComImport] with
 * [TypeIdentifier] and a Guid, each interface is matched at run time to the library's interface
 * with the same Guid. Each DispId gives the dispatch id that the call goes through. Results
 * marshaled as IDispatch come back as plain object, so callers cast them to these interfaces.
 */
using System;
using System.Runtime.InteropServices;

namespace SolidWorks.Interop.sldworks
{
    [ComImport]
    [Guid("83A33D33-27C5-11CE-BFD4-00400513BB57")]
    [TypeIdentifier]
    public interface IDrawingDoc
    {
        /// <summary>
        /// Returns the first view as an IDispatch object; cast it to IView and call GetNextView to
        /// move on to the following views.
        /// </summary>
        [DispId(34)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object GetFirstView();
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("83A33D48-27C5-11CE-BFD4-00400513BB57")]
    public interface IFrame
    {
        [DispId(10)]
        void SetStatusBarText([In][MarshalAs(UnmanagedType.BStr)] string MessageString);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("B90793FB-EF3D-4B80-A5C4-99959CDB6CEB")]
    public interface IModelDoc2
    {
        [DispId(65607)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetTitle();

        [DispId(65608)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetPathName();

        [DispId(65609)]
        int GetType();

        [DispId(65986)]
        bool GetSaveFlag();

        /// <summary>
        /// Options goes in by value; Errors and Warnings are passed by reference and receive the
        /// codes the save reports.
        /// </summary>
        [DispId(66297)]
        bool Save3([In] int Options, [In][Out] ref int Errors, [In][Out] ref int Warnings);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("83A33D22-27C5-11CE-BFD4-00400513BB57")]
    public interface ISldWorks
    {
        /// <summary>
        /// Read-only property; the active document arrives as an IDispatch object for the caller to
        /// cast, for example to IModelDoc2.
        /// </summary>
        object ActiveDoc
        {
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }

        [DispId(5)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object Frame();

        [DispId(76)]
        int SendMsgToUser2([In][MarshalAs(UnmanagedType.BStr)] string Message, [In] int Icon, [In] int Buttons);

        [DispId(122)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object GetOpenDocumentByName([In][MarshalAs(UnmanagedType.BStr)] string DocumentName);

        /// <summary>
        /// The opened document comes back through its interface rather than as object, and the
        /// error and warning codes are written back into the ref arguments.
        /// </summary>
        [DispId(167)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ModelDoc2 OpenDoc6([In][MarshalAs(UnmanagedType.BStr)] string FileName, [In] int Type, [In] int Options, [In][MarshalAs(UnmanagedType.BStr)] string Configuration, [In][Out] ref int Errors, [In][Out] ref int Warnings);

        [DispId(220)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CommandManager GetCommandManager([In] int Cookie);

        [DispId(306)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object ActivateDoc3([In][MarshalAs(UnmanagedType.BStr)] string Name, [In] bool UseUserPreferences, [In] int Option, [In][Out] ref int Errors);

        /// <summary>
        /// ModuleHandle is declared as a 64-bit long, and the callback object is passed as
        /// IDispatch.
        /// </summary>
        [DispId(310)]
        bool SetAddinCallbackInfo2([In] long ModuleHandle, [In][MarshalAs(UnmanagedType.IDispatch)] object AddinCallbacks, [In] int Cookie);

        /// <summary>
        /// ImageList is marshaled as a VARIANT, so whatever value or array the caller wraps in
        /// object is passed that way.
        /// </summary>
        [DispId(318)]
        [return: MarshalAs(UnmanagedType.Interface)]
        TaskpaneView CreateTaskpaneView3([In][MarshalAs(UnmanagedType.Struct)] object ImageList, [In][MarshalAs(UnmanagedType.BStr)] string ToolTip);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("83A33D50-27C5-11CE-BFD4-00400513BB57")]
    public interface IView
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object GetNextView();

        [DispId(119)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetReferencedModelName();
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("5C1A8E2D-3B7F-4E60-9A14-6D2F0B8C7E31")]
    public interface CommandGroup
    {
        /// <summary>
        /// Both icon lists take an array of image paths, one per icon size.
        /// </summary>
        object IconList
        {
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [DispId(1)]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }

        object MainIconList
        {
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [DispId(2)]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }

        bool HasToolbar
        {
            [DispId(3)]
            get;
            [DispId(3)]
            set;
        }

        bool HasMenu
        {
            [DispId(4)]
            get;
            [DispId(4)]
            set;
        }

        /// <summary>
        /// Returns the index of the new item; get_CommandID turns it into the command id.
        /// </summary>
        [DispId(5)]
        int AddCommandItem2([In][MarshalAs(UnmanagedType.BStr)] string Name, [In] int Position, [In][MarshalAs(UnmanagedType.BStr)] string HintString, [In][MarshalAs(UnmanagedType.BStr)] string ToolTip, [In] int ImageListIndex, [In][MarshalAs(UnmanagedType.BStr)] string CallbackFunction, [In][MarshalAs(UnmanagedType.BStr)] string EnableMethod, [In] int UserID, [In] int MenuTBOption);

        [DispId(6)]
        bool Activate();

        [DispId(7)]
        int get_CommandID([In] int Index);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("7E4B2A90-1D6C-4F38-B5E2-0A9C3D71F462")]
    public interface CommandManager
    {
        /// <summary>
        /// True when ids saved for the group exist; they arrive in IDs as an int array.
        /// </summary>
        [DispId(1)]
        bool GetGroupDataFromRegistry([In] int UserID, [MarshalAs(UnmanagedType.Struct)] out object IDs);

        [DispId(2)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CommandGroup CreateCommandGroup2([In] int UserID, [In][MarshalAs(UnmanagedType.BStr)] string Title, [In][MarshalAs(UnmanagedType.BStr)] string ToolTip, [In][MarshalAs(UnmanagedType.BStr)] string Hint, [In] int Position, [In] bool IgnorePreviousVersion, [In][Out] ref int Errors);

        [DispId(3)]
        bool RemoveCommandGroup([In] int UserID);

        [DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CommandTab GetCommandTab([In] int DocType, [In][MarshalAs(UnmanagedType.BStr)] string Name);

        [DispId(5)]
        bool RemoveCommandTab([In][MarshalAs(UnmanagedType.Interface)] CommandTab Tab);

        [DispId(6)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CommandTab AddCommandTab([In] int DocType, [In][MarshalAs(UnmanagedType.BStr)] string Name);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("A3D95F17-6C28-4B0E-8E41-2F7B6C0D9A58")]
    public interface CommandTab
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CommandTabBox AddCommandTabBox();
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("B8F03C64-2E9A-4D17-A6B3-5C81E4F0D729")]
    public interface CommandTabBox
    {
        /// <summary>
        /// CommandIDs and TextDisplayStyles run in parallel, one style per command.
        /// </summary>
        [DispId(1)]
        bool AddCommands([In] int[] CommandIDs, [In] int[] TextDisplayStyles);
    }

    /// <summary>
    /// The document type that OpenDoc6 returns, with the members of IModelDoc2.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("D2E6A4B1-9F35-4C82-B07D-3E1A5F8C6B94")]
    public interface ModelDoc2 : IModelDoc2
    {
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("E9C17B3A-4D52-4F06-8B9E-1A6D2C5F0E83")]
    public interface TaskpaneView
    {
        /// <summary>
        /// Shows the window whose handle is given, as a 64-bit value, inside the pane.
        /// </summary>
        [DispId(1)]
        bool DisplayWindowFromHandlex64([In] long Handle);

        [DispId(2)]
        bool ShowView();

        [DispId(3)]
        bool DeleteView();
    }
}
