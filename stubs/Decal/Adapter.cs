// Stand-in for Decal, the host program that loads the plug-in; Decal itself can't be had here.
// Only what src/CallIt.cs uses: the attributes it carries, its base class and the event data it
// is handed.
using System;
using Decal.Adapter.Wrappers;
using Decal.Filters;

namespace Decal.Adapter
{
  [AttributeUsage(AttributeTargets.Class)]
  public class FriendlyNameAttribute : Attribute
  {
    public FriendlyNameAttribute(string name)
    {
    }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public class ViewAttribute : Attribute
  {
    public readonly string Resource;

    public ViewAttribute(string resource)
    {
      this.Resource = resource;
    }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public class WireUpBaseEventsAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Class)]
  public class WireUpControlEventsAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Field)]
  public class ControlReferenceArrayAttribute : Attribute
  {
    public readonly string[] Names;

    public ControlReferenceArrayAttribute(params string[] names)
    {
      this.Names = names;
    }
  }

  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public class ControlEventAttribute : Attribute
  {
    public readonly string Control;
    public readonly string Event;

    public ControlEventAttribute(string control, string evt)
    {
      this.Control = control;
      this.Event = evt;
    }
  }

  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public class BaseEventAttribute : Attribute
  {
    public readonly string Event;

    public BaseEventAttribute(string evt)
    {
      this.Event = evt;
    }
  }

  public abstract class PluginBase
  {
    public CoreManager Core { get; internal set; }
    public PluginHost Host { get; internal set; }

    protected internal abstract void Startup();
    protected internal abstract void Shutdown();
  }

  public class CoreManager
  {
    public readonly WorldFilter WorldFilter = new WorldFilter();
    public readonly CharacterFilter CharacterFilter = new CharacterFilter();
    public readonly HotkeySystem HotkeySystem = new HotkeySystem();

    public T Filter<T>() where T : new()
    {
      return new T();
    }
  }

  public class ControlEventArgs : EventArgs
  {
    public readonly int Id;

    public ControlEventArgs(int id)
    {
      this.Id = id;
    }
  }

  public class NetworkMessageEventArgs : EventArgs
  {
  }

  public class ChatTextInterceptEventArgs : EventArgs
  {
    public readonly string Text;

    public ChatTextInterceptEventArgs(string text)
    {
      this.Text = text;
    }
  }
}
