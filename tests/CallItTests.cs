using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Timers;
using Decal.Adapter.Wrappers;
using Xunit;

// The tests share the one Quests.xml that the plug-in reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Call_It.Tests
{
  /// <summary>
  /// Each test starts the plug-in through the stand-in host, with the shipped Quests.xml where the
  /// plug-in reads it; what was there is put back afterwards.
  /// </summary>
  public class CallItTests : IDisposable
  {
    static readonly string QuestFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelleRex", "CallIt", "Quests.xml");
    readonly string savedQuests;
    readonly StringWriter output = new StringWriter();
    PluginHost host;

    public CallItTests()
    {
      this.savedQuests = File.Exists(QuestFile) ? File.ReadAllText(QuestFile) : null;
      Directory.CreateDirectory(Path.GetDirectoryName(QuestFile));
      File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Quests.xml"), QuestFile, true);
    }

    public void Dispose()
    {
      if (this.savedQuests == null) File.Delete(QuestFile);
      else File.WriteAllText(QuestFile, this.savedQuests);
    }

    void Start()
    {
      this.host = new PluginHost(typeof(CallIt));
      this.host.Actions.Output = this.output;
      this.host.Core.CharacterFilter.RaiseLoginComplete();
    }

    T Control<T>(string name)
    {
      return (T)this.host.Controls[name];
    }

    FieldInfo Field(string name)
    {
      return typeof(CallIt).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
    }

    /// <summary>
    /// Runs the timer's Elapsed handler as if the timer had been started the given seconds ago.
    /// </summary>
    Timer Elapse(int seconds)
    {
      Field("TimerStarted").SetValue(this.host.Plugin, DateTime.Now.AddSeconds(-seconds));
      typeof(CallIt).GetMethod("tmrAnnounce_Elapsed", BindingFlags.Instance | BindingFlags.NonPublic)
          .Invoke(this.host.Plugin, new object[] { null, null });
      return (Timer)Field("tmrAnnounce").GetValue(this.host.Plugin);
    }

    [Fact]
    public void StartListsEveryQuestAndSurvivesAMalformedFile()
    {
      Start();
      Assert.Equal(new[] { "Crypt Run", "Tower Climb" }, Control<ChoiceWrapper>("chQuest").Text);

      File.WriteAllText(QuestFile, "<Quests><Quest name=");
      Start();
      Assert.Empty(Control<ChoiceWrapper>("chQuest").Text);
    }

    [Fact]
    public void TimerTicksEvery600sThenEvery60sFrom3000sAndStopsPast3540s()
    {
      Start();
      Timer timer = Elapse(600);
      Assert.True(timer.Enabled);
      Assert.Equal(600000, timer.Interval);
      Elapse(3000);
      Assert.True(timer.Enabled);
      Assert.Equal(60000, timer.Interval);
      Elapse(3541);
      Assert.False(timer.Enabled);
    }
  }
}
