// Stand-in for Decal, the host program that loads the plug-in; Decal itself can't be had here.
// PluginHost does the host's part that the plug-in's attributes rely on: it builds the view from
// the [View] resource, fills the [ControlReferenceArray] fields, wires the [ControlEvent] and
// [BaseEvent] methods, then calls Startup. The controls only hold their state; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Decal.Adapter;

namespace Decal.Adapter.Wrappers
{
  public class PluginHost
  {
    public readonly HooksWrapper Actions = new HooksWrapper();
    public readonly CoreManager Core = new CoreManager();
    public readonly PluginBase Plugin;
    /// <summary>
    /// The view's controls by name.
    /// </summary>
    public readonly Dictionary<string, object> Controls = new Dictionary<string, object>();

    public event EventHandler<NetworkMessageEventArgs> ServerDispatch;
    public event EventHandler<ChatTextInterceptEventArgs> ChatBoxMessage;

    public PluginHost(Type type)
    {
      this.Plugin = (PluginBase)Activator.CreateInstance(type);
      this.Plugin.Core = this.Core;
      this.Plugin.Host = this;

      ViewAttribute view = (ViewAttribute)Attribute.GetCustomAttribute(type, typeof(ViewAttribute));
      XmlDocument xml = new XmlDocument();
      xml.Load(type.Assembly.GetManifestResourceStream(view.Resource));
      foreach (XmlElement control in xml.SelectNodes("//control[@name]"))
      {
        this.Controls.Add(control.GetAttribute("name"), CreateControl(control));
      }

      BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
      foreach (FieldInfo field in type.GetFields(members))
      {
        ControlReferenceArrayAttribute names = (ControlReferenceArrayAttribute)Attribute.GetCustomAttribute(
            field, typeof(ControlReferenceArrayAttribute));
        if (names == null) continue;
        Array controls = Array.CreateInstance(field.FieldType.GetElementType(), names.Names.Length);
        for (int i = 0; i < names.Names.Length; i++) controls.SetValue(this.Controls[names.Names[i]], i);
        field.SetValue(this.Plugin, controls);
      }

      bool wireControls = Attribute.IsDefined(type, typeof(WireUpControlEventsAttribute));
      bool wireBase = Attribute.IsDefined(type, typeof(WireUpBaseEventsAttribute));
      foreach (MethodInfo method in type.GetMethods(members))
      {
        foreach (ControlEventAttribute e in method.GetCustomAttributes(typeof(ControlEventAttribute), true))
        {
          if (wireControls) Wire(this.Controls[e.Control], e.Event, method);
        }
        foreach (BaseEventAttribute e in method.GetCustomAttributes(typeof(BaseEventAttribute), true))
        {
          if (wireBase) Wire(this, e.Event, method);
        }
      }

      this.Plugin.Startup();
    }

    static object CreateControl(XmlElement control)
    {
      string text = control.GetAttribute("text");
      switch (control.GetAttribute("progid"))
      {
        case "DecalControls.PushButton":
          return new PushButtonWrapper { Id = int.Parse(control.GetAttribute("id")), Text = text };
        case "DecalControls.Edit": return new TextBoxWrapper { Text = text };
        case "DecalControls.StaticText": return new StaticWrapper { Text = text };
        case "DecalControls.Checkbox": return new CheckBoxWrapper();
        case "DecalControls.Choice": return new ChoiceWrapper();
        case "DecalControls.List": return new ListWrapper(control.SelectNodes("control").Count);
      }
      throw new NotSupportedException(control.GetAttribute("progid"));
    }

    void Wire(object source, string eventName, MethodInfo method)
    {
      EventInfo e = source.GetType().GetEvent(eventName);
      e.AddEventHandler(source, Delegate.CreateDelegate(e.EventHandlerType, this.Plugin, method));
    }

    public void Click(string button)
    {
      ((PushButtonWrapper)this.Controls[button]).RaiseClick();
    }

    public void RaiseServerDispatch()
    {
      if (this.ServerDispatch != null) this.ServerDispatch(this, new NetworkMessageEventArgs());
    }

    public void RaiseChatBoxMessage(string text)
    {
      if (this.ChatBoxMessage != null) this.ChatBoxMessage(this, new ChatTextInterceptEventArgs(text));
    }

    public void Unload()
    {
      this.Plugin.Shutdown();
    }
  }

  /// <summary>
  /// Writes what the plug-in sends: "chat: " for a line run as if typed, "local: " for text shown
  /// in the chat window.
  /// </summary>
  public class HooksWrapper
  {
    public TextWriter Output = Console.Out;

    public void AddChatText(string text, int color, int window)
    {
      this.Output.WriteLine("local: " + text);
    }

    public void InvokeChatParser(string text)
    {
      this.Output.WriteLine("chat: " + text);
    }
  }

  public class WorldFilter
  {
  }

  public class CharacterFilter
  {
    public event EventHandler LoginComplete;

    public void RaiseLoginComplete()
    {
      if (this.LoginComplete != null) this.LoginComplete(this, EventArgs.Empty);
    }
  }

  public class PushButtonWrapper
  {
    internal int Id;
    public string Text { get; set; }

    public event EventHandler<ControlEventArgs> Click;

    internal void RaiseClick()
    {
      if (this.Click != null) this.Click(this, new ControlEventArgs(this.Id));
    }
  }

  public class TextBoxWrapper
  {
    public string Text { get; set; }
  }

  public class StaticWrapper
  {
    public string Text { get; set; }
  }

  public class CheckBoxWrapper
  {
    public bool Checked { get; set; }
  }

  public class ChoiceWrapper
  {
    public readonly List<string> Text = new List<string>();
    public int Selected { get; set; } = -1;

    public int Count
    {
      get { return this.Text.Count; }
    }

    public void Clear()
    {
      this.Text.Clear();
      this.Selected = -1;
    }

    public void Add(string text, object data)
    {
      this.Text.Add(text);
    }
  }

  public class ListWrapper
  {
    readonly int columns;
    public readonly List<ListRow> Rows = new List<ListRow>();

    public ListWrapper(int columns)
    {
      this.columns = columns;
    }

    public void Clear()
    {
      this.Rows.Clear();
    }

    public ListRow Add()
    {
      ListRow row = new ListRow(this.columns);
      this.Rows.Add(row);
      return row;
    }
  }

  /// <summary>
  /// A list row: each column holds its sub-items, of which a text column has one.
  /// </summary>
  public class ListRow
  {
    public readonly string[][] Cells;

    public ListRow(int columns)
    {
      this.Cells = new string[columns][];
      for (int i = 0; i < columns; i++) this.Cells[i] = new string[1];
    }

    public string[] this[int column]
    {
      get { return this.Cells[column]; }
    }
  }
}
