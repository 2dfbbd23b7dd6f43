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
}
