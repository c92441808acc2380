/*
 * Registers modifier-free system-wide hot keys against one window's handle and dispatches them
 * back through that window's message hook. The constructor captures the handle and attaches
 * WndProc, so the window must already have a handle when constructed. RegisterHotKey hands out ids
 * from a counter. WndProc matches the id carried by each WM_HOTKEY message to its stored callback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WinCore
{
  /// <summary>
  /// System-wide hot keys without modifiers, registered with Windows on a window's handle. Each
  /// WM_HOTKEY message that reaches the window calls the callback registered under its id.
  /// </summary>
  public class GlobalHotKeys
  {
    private const int WM_HOTKEY = 0x0312;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private IntPtr handle;
    private Dictionary<int, Action> callbacks = new Dictionary<int, Action>();
    private int nextId = 0;

    public GlobalHotKeys(Window window)
    {
      handle = new WindowInteropHelper(window).Handle;
      HwndSource.FromHwnd(handle).AddHook(WndProc);
    }

    public void RegisterHotKey(uint virtualKey, Action callback)
    {
      // Ids count up from 0 and are not reset by UnregisterAll, so each id is used only once per
      // instance.
      int id = nextId++;
      // A modifier mask of 0 makes the bare key the hot key.
      RegisterHotKey(handle, id, 0, virtualKey);
      callbacks.Add(id, callback);
    }

    public void UnregisterAll()
    {
      // The loop only reads the keys, and Clear runs after it, because changing a dictionary while
      // enumerating it throws.
      foreach (int id in callbacks.Keys)
        UnregisterHotKey(handle, id);
      callbacks.Clear();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
      Action callback;
      if (msg == WM_HOTKEY && callbacks.TryGetValue(wParam.ToInt32(), out callback))
      {
        callback();
        // Marks the message as consumed so later hooks on the window skip it.
        handled = true;
      }
      return IntPtr.Zero;
    }
  }
}
