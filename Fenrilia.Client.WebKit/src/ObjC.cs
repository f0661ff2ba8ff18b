using System.Runtime.InteropServices;

namespace Fenrilia.Client.WebKit;

/// <summary>
/// Four doubles in order match CGRect on 64-bit macOS, so it passes by value to objc_msgSend.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal record struct CGRect(double X, double Y, double Width, double Height);

/// <summary>
/// The Objective-C runtime (libobjc) for AppKit and WebKit: classes, selectors, objc_msgSend in the
/// shapes the host uses (BOOL passed and returned as a byte), NSString both ways, and runtime
/// NSObject subclasses whose methods are [UnmanagedCallersOnly] static methods.
/// </summary>
internal static class ObjC
{
    private const string Lib = "/usr/lib/libobjc.A.dylib";

    [DllImport(Lib, EntryPoint = "objc_getClass")]
    public static extern nint Cls(string name);

    [DllImport(Lib, EntryPoint = "sel_registerName")]
    public static extern nint Sel(string name);

    [DllImport(Lib)]
    private static extern nint objc_allocateClassPair(nint superclass, string name, nint extraBytes);

    [DllImport(Lib)]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport(Lib)]
    private static extern byte class_addMethod(nint cls, nint sel, nint imp, string types);

    [DllImport(Lib)]
    private static extern nint objc_getProtocol(string name);

    [DllImport(Lib)]
    private static extern byte class_addProtocol(nint cls, nint protocol);

    /// <summary>
    /// objc_msgSend must be called with the target method's exact prototype, so each argument shape
    /// gets its own import.
    /// </summary>
    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    public static extern nint Send(nint receiver, nint sel);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    public static extern nint Send(nint receiver, nint sel, nint a);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    public static extern nint Send(nint receiver, nint sel, nint a, nint b);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    public static extern nint Send(nint receiver, nint sel, nint a, nint b, nint c);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    public static extern nint SendV(nint receiver, nint sel, nint a, nint b, nint c, nint d);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    public static extern byte SendBool(nint receiver, nint sel, nint a);

    // -[NSWindow initWithContentRect:styleMask:backing:defer:]
    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    public static extern nint Send(nint receiver, nint sel, CGRect rect, nuint styleMask, nuint backing, byte defer);

    // -[WKWebView initWithFrame:configuration:]
    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    public static extern nint Send(nint receiver, nint sel, CGRect frame, nint configuration);

    /// <summary>
    /// initWithUTF8String: reads a C string, so text after an embedded NUL is lost.
    /// </summary>
    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    private static extern nint SendUtf8(nint receiver, nint sel, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    /// <summary>Loads AppKit and WebKit so that their classes resolve.</summary>
    public static void LoadFrameworks()
    {
        // Must run before Cls looks up AppKit or WebKit classes; objc_getClass returns 0 for
        // classes not yet loaded.
        NativeLibrary.Load("/System/Library/Frameworks/AppKit.framework/AppKit");
        NativeLibrary.Load("/System/Library/Frameworks/WebKit.framework/WebKit");
    }

    public static nint Msg(nint receiver, string selector) => Send(receiver, Sel(selector));

    /// <summary>[[cls alloc] init]</summary>
    public static nint New(nint cls) => Msg(Msg(cls, "alloc"), "init");

    /// <summary>A retained NSString.</summary>
    public static nint Str(string text) => SendUtf8(Msg(Cls("NSString"), "alloc"), Sel("initWithUTF8String:"), text);

    /// <summary>An NSString's text, or null when it is nil or not an NSString.</summary>
    public static string? ToManaged(nint nsString) =>
        nsString == 0 || SendBool(nsString, Sel("isKindOfClass:"), Cls("NSString")) == 0
            ? null : Marshal.PtrToStringUTF8(Msg(nsString, "UTF8String"));

    /// <summary>Registers an NSObject subclass with the given methods (selector, IMP, type encoding).</summary>
    public static nint DefineClass(string name, string? protocol, params (string Selector, nint Imp, string Types)[] methods)
    {
        // objc_allocateClassPair returns 0 if the name is taken, so each name can be defined only
        // once per process.
        var cls = objc_allocateClassPair(Cls("NSObject"), name, 0);
        foreach (var (selector, imp, types) in methods) class_addMethod(cls, Sel(selector), imp, types);
        var proto = protocol == null ? 0 : objc_getProtocol(protocol);
        // An unknown protocol name is skipped, leaving the class without that conformance.
        if (proto != 0) class_addProtocol(cls, proto);
        // Methods and protocols are added before registration, which fixes the class.
        objc_registerClassPair(cls);
        return cls;
    }
}
