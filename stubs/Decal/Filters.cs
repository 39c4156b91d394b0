// Stand-in for Decal's filters and its hotkey system; Decal itself can't be had here. The hotkey
// system keeps the registered titles, and the host raises a hotkey with RaiseHotkey.
using System;
using System.Collections.Generic;

namespace Decal.Filters
{
  public class FileService
  {
  }

  public class HotkeyEventArgs : EventArgs
  {
    public readonly string Title;
    public bool Eat;

    public HotkeyEventArgs(string title)
    {
      this.Title = title;
    }
  }

  public class HotkeySystem
  {
    public readonly List<string> Titles = new List<string>();

    public event EventHandler<HotkeyEventArgs> Hotkey;

    public bool Exists(string title)
    {
      return this.Titles.Contains(title);
    }

    public void AddHotkey(string group, string title, string help)
    {
      this.Titles.Add(title);
    }

    /// <summary>
    /// Host side: the player pressed the hotkey. Returns whether a handler ate it.
    /// </summary>
    public bool RaiseHotkey(string title)
    {
      HotkeyEventArgs e = new HotkeyEventArgs(title);
      if (this.Hotkey != null) this.Hotkey(this, e);
      return e.Eat;
    }
  }
}
