/*
 * Registers one session-wide Carbon hotkey and routes its presses to a managed callback. Register
 * stores the callback in a static field, installs a native handler for hotkey-pressed keyboard
 * events on the application event target, and then registers the key with that same target. Carbon
 * calls HotKeyHandler, which runs whatever callback is stored.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Fenrilia.Client.WebKit;

/// <summary>
/// Global hotkey via Carbon RegisterEventHotKey. Fires from
/// outside the app and doesn't require Accessibility permission.
///
/// Uses UnmanagedCallersOnly rather than Marshal.GetFunctionPointerForDelegate
/// since the latter doesn't accept generic delegates on every runtime.
/// </summary>
internal static class GlobalHotkey
{
    /// <summary>
    /// Layout matches Carbon's EventHotKeyID, which is passed by value: two 32-bit fields in this
    /// order.
    /// </summary>
    private struct EventHotKeyID
    {
        public uint Signature;
        public uint Id;
    }

    /// <summary>
    /// The handler receives only the event class and kind pairs given in an array of these.
    /// </summary>
    private struct EventTypeSpec
    {
        public uint EventClass;
        public uint EventKind;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int HotKeyHandler(nint callRef, nint evt, nint userData)
    {
        // Exceptions are swallowed so that none unwinds into native code; returning 0 (noErr)
        // reports the event as handled.
        try { s_onPressed?.Invoke(); } catch { }
        return 0;
    }

    private const uint kEventClassKeyboard = 0x6B657962; // 'keyb'
    private const uint kEventHotKeyPressed = 5;

    /// <summary>Registers one hotkey (Carbon key code and modifiers) for the whole session.</summary>
    public static unsafe void Register(uint keyCode, uint modifiers, Action onPressed)
    {
        // This is set before the handler is installed, so an early press already finds the
        // callback.
        s_onPressed = onPressed;
        var target = GetApplicationEventTarget();
        EventTypeSpec[] types = [new() { EventClass = kEventClassKeyboard, EventKind = kEventHotKeyPressed }];
        // numTypes is 1 to match the length of types, and userData is 0 because the state lives in
        // static fields.
        InstallEventHandler(target, (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, int>)&HotKeyHandler, 1, types, 0, out s_handlerRef);
        // The handler never reads the ID, so every press of this key combination runs the
        // callback.
        RegisterEventHotKey(keyCode, modifiers, new EventHotKeyID { Signature = 0x464E524C /* 'FNRL' */, Id = 1 }, target, 0, out s_hotKeyRef);
    }

    private static Action? s_onPressed;
    /// <summary>
    /// Carbon references returned for the registered hotkey and the installed handler.
    /// </summary>
    private static nint s_hotKeyRef;
    private static nint s_handlerRef;

    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "GetApplicationEventTarget")]
    private static extern nint GetApplicationEventTarget();

    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "InstallEventHandler")]
    private static extern int InstallEventHandler(
        nint target,
        nint handler,
        uint numTypes,
        EventTypeSpec[] typeList,
        nint userData,
        out nint handlerRef);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "RegisterEventHotKey")]
    private static extern int RegisterEventHotKey(
        uint keyCode,
        uint modifiers,
        EventHotKeyID hotKeyID,
        nint target,
        uint options,
        out nint hotKeyRef);
}
