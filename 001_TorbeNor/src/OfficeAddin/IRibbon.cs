using System.Runtime.InteropServices;

namespace TorbeNor.OfficeAddin;

/// <summary>The hook Office calls as it loads and unloads the add-in.</summary>
[ComImport, Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IDTExtensibility2
{
    /// <summary>
    /// Called as the host loads the add-in. The application argument is the host's own application
    /// object.
    /// </summary>
    [DispId(1)]
    void OnConnection(
        [In, MarshalAs(UnmanagedType.IDispatch)] object application,
        [In] int connectMode,
        [In, MarshalAs(UnmanagedType.IDispatch)] object addInInst,
        [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref System.Array custom);

    /// <summary>
    /// Called as the add-in is unloaded, with the reason in removeMode.
    /// </summary>
    [DispId(2)]
    void OnDisconnection([In] int removeMode, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref System.Array custom);

    /// <summary>
    /// Called when the set of loaded add-ins changes.
    /// </summary>
    [DispId(3)]
    void OnAddInsUpdate([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref System.Array custom);

    /// <summary>
    /// Called once the host has finished starting.
    /// </summary>
    [DispId(4)]
    void OnStartupComplete([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref System.Array custom);

    /// <summary>
    /// Called as the host begins to close, before OnDisconnection.
    /// </summary>
    [DispId(5)]
    void OnBeginShutdown([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref System.Array custom);
}

/// <summary>What Office hands each callback describing the control it fired on.</summary>
[ComImport, Guid("000C0395-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IRibbonControl
{
    /// <summary>
    /// The id given to the control in the ribbon XML. Callbacks shared by several controls use it
    /// to tell them apart.
    /// </summary>
    [DispId(1)]
    string Id { get; }

    /// <summary>
    /// The window or object the control sits in.
    /// </summary>
    [DispId(2)]
    object Context { [return: MarshalAs(UnmanagedType.IDispatch)] get; }

    /// <summary>
    /// The free text set as the control's tag in the ribbon XML.
    /// </summary>
    [DispId(3)]
    string Tag { get; }
}

/// <summary>The hook Office calls to ask an add-in for its ribbon.</summary>
[ComImport, Guid("000C0396-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IRibbonExtensibility
{
    /// <summary>
    /// Returns the ribbon XML for the given ribbon id. Office asks with a different id for each
    /// kind of window, such as an Outlook reading or compose window.
    /// </summary>
    [DispId(1)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetCustomUI([In, MarshalAs(UnmanagedType.BStr)] string ribbonId);
}

/// <summary>Held so the add-in can ask Office to draw again once its state changes.</summary>
[ComImport, Guid("000C03A7-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IRibbonUI
{
    /// <summary>
    /// Makes Office ask again through every getter callback for all of the add-in's controls.
    /// </summary>
    [DispId(1)]
    void Invalidate();

    /// <summary>
    /// Same as Invalidate, limited to the control with this id.
    /// </summary>
    [DispId(2)]
    void InvalidateControl(string controlId);
}
