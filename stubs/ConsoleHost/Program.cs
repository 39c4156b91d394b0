// Stand-in for Decal and the game client: a console host that loads the plug-in, raises the
// login, a server message about every 100 ms and the typed commands, all on one thread, and
// prints what the plug-in sends.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Decal.Adapter.Wrappers;

namespace ConsoleHost
{
  class Program
  {
    static void Main()
    {
      PluginHost host = new PluginHost(typeof(Call_It.CallIt));
      host.Core.CharacterFilter.RaiseLoginComplete();
      BlockingCollection<string> input = new BlockingCollection<string>();
      Thread reader = new Thread(() =>
      {
        string line;
        while ((line = Console.ReadLine()) != null) input.Add(line);
        input.CompleteAdding();
      });
      reader.IsBackground = true;
      reader.Start();
      while (!input.IsCompleted)
      {
        string line;
        try
        {
          if (input.TryTake(out line, 100) && !Run(host, line.Trim())) break;
          host.RaiseServerDispatch();
        }
        catch (Exception ex)
        {
          Console.WriteLine("error: " + ex.Message);
        }
      }
      host.Unload();
    }

    /// <summary>
    /// Runs one typed command; false for quit.
    /// </summary>
    static bool Run(PluginHost host, string line)
    {
      string[] words = line.Split(new char[] { ' ' }, 2);
      string rest = words.Length > 1 ? words[1] : "";
      string[] nameValue = rest.Split(new char[] { ' ' }, 2);
      string value = nameValue.Length > 1 ? nameValue[1] : "";
      switch (words[0])
      {
        case "click": host.Click(rest); break;
        case "type": ((TextBoxWrapper)host.Controls[nameValue[0]]).Text = value; break;
        case "select": ((ChoiceWrapper)host.Controls[nameValue[0]]).Selected = int.Parse(value); break;
        case "check": ((CheckBoxWrapper)host.Controls[nameValue[0]]).Checked = value == "on"; break;
        case "hotkey":
          if (!host.Core.HotkeySystem.RaiseHotkey(rest)) Console.WriteLine("hotkey left uneaten: " + rest);
          break;
        case "chat": host.RaiseChatBoxMessage(rest); break;
        case "show":
          foreach (var control in host.Controls) Console.WriteLine(control.Key + ": " + Show(control.Value));
          break;
        case "quit": return false;
        case "": break;
        default:
          Console.WriteLine("commands: click NAME, type NAME TEXT, select NAME INDEX, check NAME on|off, "
              + "hotkey TITLE, chat TEXT, show, quit");
          break;
      }
      return true;
    }

    static string Show(object control)
    {
      switch (control)
      {
        case PushButtonWrapper button: return button.Text;
        case TextBoxWrapper text: return text.Text;
        case StaticWrapper label: return label.Text;
        case CheckBoxWrapper box: return box.Checked ? "on" : "off";
        case ChoiceWrapper choice: return choice.Selected + " of [" + string.Join(", ", choice.Text) + "]";
        case ListWrapper list:
          return string.Join("; ", list.Rows.Select(row => string.Join(", ", row.Cells.Select(cell => cell[0]))));
      }
      return "";
    }
  }
}
