/*
 * Declares the add-in contract, called through the vtable only: ConnectToSW receives the
 * application object as IDispatch plus an int cookie, and DisconnectFromSW ends the connection.
 */
using System;
using System.Runtime.InteropServices;

namespace SolidWorks.Interop.swpublished
{
    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("DA306A0D-EAC5-4406-8610-B1DA805D9270")]
    public interface ISwAddin
    {
        bool ConnectToSW([In][MarshalAs(UnmanagedType.IDispatch)] object ThisSW, [In] int Cookie);

        bool DisconnectFromSW();
    }
}
