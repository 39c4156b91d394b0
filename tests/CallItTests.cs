using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    /// <summary>
    /// The same path on every machine under the common application data folder, so a test run
    /// overwrites whatever quest file a real install keeps there until Dispose restores it.
    /// </summary>
    static readonly string QuestFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelleRex", "CallIt", "Quests.xml");
    /// <summary>
    /// The file's text before the test, or null when it did not exist; Dispose uses the null to
    /// choose between deleting and rewriting.
    /// </summary>
    readonly string savedQuests;
    /// <summary>
    /// Collects everything HooksWrapper writes once Start points Actions.Output at it; Output()
    /// drains it line by line.
    /// </summary>
    readonly StringWriter output = new StringWriter();
    /// <summary>
    /// Replaced on each Start, so a test that rewrites the quest file and calls Start again gets a
    /// new plug-in that rereads it.
    /// </summary>
    PluginHost host;

    public CallItTests()
    {
      // Read before the copy below overwrites it, otherwise the original content would be lost.
      this.savedQuests = File.Exists(QuestFile) ? File.ReadAllText(QuestFile) : null;
      // Needed on a machine where the plug-in never ran; it does nothing when the folder already
      // exists.
      Directory.CreateDirectory(Path.GetDirectoryName(QuestFile));
      // Overwrite is true, so a quest file left by an earlier run is replaced by the Quests.xml
      // copied beside the test assembly.
      File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Quests.xml"), QuestFile, true);
    }

    public void Dispose()
    {
      // A test that created the file removes it again instead of leaving the shipped quests
      // behind.
      if (this.savedQuests == null) File.Delete(QuestFile);
      else File.WriteAllText(QuestFile, this.savedQuests);
    }

    void Start()
    {
      // The PluginHost constructor already calls Startup, before the output is redirected on the
      // next line, so anything written during Startup goes to Console.Out and no test sees it.
      this.host = new PluginHost(typeof(CallIt));
      this.host.Actions.Output = this.output;
      // Login is raised only after the redirect, so text the plug-in writes at login is captured.
      this.host.Core.CharacterFilter.RaiseLoginComplete();
    }

    T Control<T>(string name)
    {
      // An unknown name throws KeyNotFoundException, and the wrong T throws InvalidCastException.
      return (T)this.host.Controls[name];
    }

    object Get(string field)
    {
      // Only instance fields that are not public are found; any other name gives a null FieldInfo
      // and a NullReferenceException.
      return typeof(CallIt).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this.host.Plugin);
    }

    void Set(string field, object value)
    {
      typeof(CallIt).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this.host.Plugin, value);
    }

    void StartQuest()
    {
      // Index 0 is the first quest in the file, Crypt Run in the shipped one; the click starts it,
      // and a second click stops it again.
      Control<ChoiceWrapper>("chQuest").Selected = 0;
      this.host.Click("cmdLoadQuest");
    }

    bool Hotkey(string title)
    {
      // True only when a plug-in handler set Eat on the event.
      return this.host.Core.HotkeySystem.RaiseHotkey(title);
    }

    /// <summary>
    /// The lines written since the last call.
    /// </summary>
    string[] Output()
    {
      // Empty entries are dropped, so no output gives an empty array rather than one empty string.
      string[] lines = this.output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
      // Clearing the builder makes the next call return only what was written after this one.
      this.output.GetStringBuilder().Clear();
      return lines;
    }

    /// <summary>
    /// Sends every queued line, each server message made to come more than a second after the
    /// last line, then returns the lines written since the last call.
    /// </summary>
    string[] Sent()
    {
      // The queue length is read once, so three queued lines get exactly three dispatches;
      // resetting LastOutputSent to MinValue before each one makes the last send look far more
      // than a second old.
      for (int i = ((Queue<string>)Get("OutputLines")).Count; i > 0; i--)
      {
        Set("LastOutputSent", DateTime.MinValue);
        this.host.RaiseServerDispatch();
      }
      return Output();
    }

    /// <summary>
    /// Runs the timer's Elapsed handler as if the timer had been started the given seconds ago.
    /// </summary>
    Timer Elapse(int seconds)
    {
      // The handler is invoked directly with a null sender and null args, so the timer never has
      // to fire; the returned timer lets the caller check Enabled and Interval.
      Set("TimerStarted", DateTime.Now.AddSeconds(-seconds));
      typeof(CallIt).GetMethod("tmrAnnounce_Elapsed", BindingFlags.Instance | BindingFlags.NonPublic)
          .Invoke(this.host.Plugin, new object[] { null, null });
      return (Timer)Get("tmrAnnounce");
    }

    [Fact]
    public void StartListsEveryQuestAndSurvivesAMalformedFile()
    {
      Start();
      // The shipped file's quests, in file order.
      Assert.Equal(new[] { "Crypt Run", "Tower Climb" }, Control<ChoiceWrapper>("chQuest").Text);

      // Truncated XML; the second Start shows that the plug-in ends up with an empty choice list
      // and that the host constructor does not throw.
      File.WriteAllText(QuestFile, "<Quests><Quest name=");
      Start();
      Assert.Empty(Control<ChoiceWrapper>("chQuest").Text);
    }

    [Fact]
    public void LoginRegistersEachHotkeyOnce()
    {
      Start();
      this.host.Core.CharacterFilter.RaiseLoginComplete();
      // With two logins, 16 titles means the second login registered none again.
      Assert.Equal(16, this.host.Core.HotkeySystem.Titles.Count);
      Assert.All(this.host.Core.HotkeySystem.Titles, title => Assert.StartsWith("Call!", title));
      Control<TextBoxWrapper>("txtAnnounce1").Text = "one";
      Hotkey("Call!SendAnnounce1ToLFG");
      Assert.Equal(new[] { "chat: /lfg one" }, Sent());
    }

    [Fact]
    public void StartQuestFillsTheAnnouncementsAndTheFirstStep()
    {
      Start();
      StartQuest();
      // The tilde stays in the text box; it only splits the announcement when it is sent.
      Assert.Equal("Crypt Run forming now~Send a tell to join the fellowship", Control<TextBoxWrapper>("txtAnnounce1").Text);
      Assert.Equal("Crypt Run leaves in five minutes", Control<TextBoxWrapper>("txtAnnounce2").Text);
      Assert.True(Control<CheckBoxWrapper>("chkReportTime").Checked);
      Assert.Equal("Gather at the crypt entrance", Control<StaticWrapper>("lblCurrentStep").Text);
      Assert.Equal("Gather at the crypt entrance", Control<TextBoxWrapper>("txtCurrentText").Text);
      Assert.Equal("Stop Quest", Control<PushButtonWrapper>("cmdLoadQuest").Text);
    }

    [Fact]
    public void NoChoiceLoadsNothingAndTheSecondClickStopsAndClears()
    {
      Start();
      // Nothing is selected (Selected starts at -1), so the click starts no quest and fills
      // nothing.
      this.host.Click("cmdLoadQuest");
      Assert.Equal("Start Quest", Control<PushButtonWrapper>("cmdLoadQuest").Text);
      Assert.Equal("", Control<TextBoxWrapper>("txtAnnounce1").Text);

      StartQuest();
      // Adds an empty row, so the Empty check below shows that stopping clears the player list.
      this.host.Click("cmdAddName");
      this.host.Click("cmdLoadQuest");
      Assert.Equal("Start Quest", Control<PushButtonWrapper>("cmdLoadQuest").Text);
      Assert.Equal("", Control<TextBoxWrapper>("txtAnnounce1").Text);
      Assert.Equal("", Control<TextBoxWrapper>("txtAnnounce2").Text);
      Assert.False(Control<CheckBoxWrapper>("chkReportTime").Checked);
      Assert.Empty(Control<ListWrapper>("lstPlayers").Rows);
    }

    [Fact]
    public void StepsMoveOneAtATimeAndStayOnTheFirstAndTheLast()
    {
      Start();
      StartQuest();
      // Going back from the first step leaves it in place.
      this.host.Click("cmdGoToPriorText");
      Assert.Equal("Gather at the crypt entrance", Control<TextBoxWrapper>("txtCurrentText").Text);
      this.host.Click("cmdGoToNextText");
      Assert.Equal("Clear the first hall together", Control<StaticWrapper>("lblCurrentStep").Text);
      Hotkey("Call!SkipToNextText");
      Hotkey("Call!SkipToNextText");
      Assert.Equal("Kill the guardian and loot the chest", Control<TextBoxWrapper>("txtCurrentText").Text);
      Hotkey("Call!SkipToPreviousText");
      Assert.Equal("Clear the first hall together", Control<TextBoxWrapper>("txtCurrentText").Text);
    }

    [Fact]
    public void QuestTextsGoToTheFellowshipOrLocal()
    {
      Start();
      StartQuest();
      Hotkey("Call!SendCurrentToLocal");
      Hotkey("Call!SendNextToLocal");
      this.host.Click("cmdSendCurrentFellow");
      this.host.Click("cmdSendNextFellow");
      Hotkey("Call!SkipToPreviousText");
      Hotkey("Call!SendCurrentToFellow");
      Hotkey("Call!SendNextToFellow");
      // Trace: a Next send sends the following step and moves to it. Local sends Gather and then
      // Clear, so the current step is Clear. The fellow buttons send Clear and then Kill, so the
      // current step is Kill. Skipping back makes Clear current again, and the hotkeys repeat
      // Clear and Kill.
      Assert.Equal(new[] {
        "chat: Gather at the crypt entrance", "chat: Clear the first hall together",
        "chat: /f Clear the first hall together", "chat: /f Kill the guardian and loot the chest",
        "chat: /f Clear the first hall together", "chat: /f Kill the guardian and loot the chest" }, Sent());
    }

    [Fact]
    public void AnnouncementsGoToTheirChannelsAndAllToGeneralLfgAllegianceThenLocal()
    {
      Start();
      Control<TextBoxWrapper>("txtAnnounce1").Text = "one";
      Control<TextBoxWrapper>("txtAnnounce2").Text = "two";
      foreach (string n in new[] { "1", "2" })
      {
        foreach (string channel in new[] { "Lfg", "Gen", "Alg", "All" }) this.host.Click("cmdSend" + channel + n);
        // The hotkey titles spell the channels LFG and General, unlike the button names Lfg and
        // Gen.
        foreach (string channel in new[] { "LFG", "General", "Alg", "All" }) Hotkey("Call!SendAnnounce" + n + "To" + channel);
      }
      // For one announcement, the Lfg, Gen and Alg buttons give one line each and All gives four
      // (general, lfg, allegiance, then local with no prefix), 7 lines in all. The hotkeys repeat
      // the same 7, hence each announcement appears twice in a row.
      string[] prefixes = { "/lfg ", "/general ", "/a ", "/general ", "/lfg ", "/a ", "" };
      IEnumerable<string> one = prefixes.Select(prefix => "chat: " + prefix + "one");
      IEnumerable<string> two = prefixes.Select(prefix => "chat: " + prefix + "two");
      Assert.Equal(one.Concat(one).Concat(two).Concat(two), Sent());
    }

    [Fact]
    public void ATildeSplitsAnAnnouncementEmptyPiecesSendNothingAndBracesGoAsTyped()
    {
      Start();
      // Splits into "", "one", "", "two", ""; only the two non-empty pieces are sent. cmdSendLfg2
      // sends nothing because txtAnnounce2 is empty.
      Control<TextBoxWrapper>("txtAnnounce1").Text = "~one~~two~";
      this.host.Click("cmdSendLfg1");
      this.host.Click("cmdSendLfg2");
      Assert.Equal(new[] { "chat: /lfg one", "chat: /lfg two" }, Sent());
      Control<TextBoxWrapper>("txtAnnounce1").Text = "{one}";
      this.host.Click("cmdSendLfg1");
      Assert.Equal(new[] { "chat: /lfg {one}" }, Sent());
    }

    [Fact]
    public void EachServerMessageSendsOneLineAndOnlyMoreThanASecondAfterTheLast()
    {
      Start();
      Control<TextBoxWrapper>("txtAnnounce1").Text = "one~two";
      this.host.Click("cmdSendGen1");
      // Two seconds back lets the first dispatch send; the immediate second dispatch is inside the
      // gap and sends nothing. Output is used instead of Sent so that the gap is not skipped.
      Set("LastOutputSent", DateTime.Now.AddSeconds(-2));
      this.host.RaiseServerDispatch();
      this.host.RaiseServerDispatch();
      Assert.Equal(new[] { "chat: /general one" }, Output());
      // 1100 ms is just past the one-second gap.
      System.Threading.Thread.Sleep(1100);
      this.host.RaiseServerDispatch();
      Assert.Equal(new[] { "chat: /general two" }, Output());
    }

    [Fact]
    public void AddNameAddsARowOfNameClassAndLevel()
    {
      Start();
      Control<TextBoxWrapper>("txtName").Text = "Ann";
      Control<TextBoxWrapper>("txtClass").Text = "Mage";
      Control<TextBoxWrapper>("txtLevel").Text = "80";
      this.host.Click("cmdAddName");
      // Each column's first sub-item holds its text.
      Assert.Equal(new[] { "Ann", "Mage", "80" }, Control<ListWrapper>("lstPlayers").Rows.Single().Cells.Select(cell => cell[0]));
    }

    [Fact]
    public void StartTimerCountsDownToTheFellowship()
    {
      Start();
      StartQuest();
      Assert.True(Hotkey("Call!StartTimer"));
      Timer timer = (Timer)Get("tmrAnnounce");
      Assert.True(timer.Enabled);
      // 600000 ms, a tick every 600 s.
      Assert.Equal(600000, timer.Interval);
      Elapse(600);
      // 600 s into the hour leaves 3000 s, 50 minutes.
      Assert.Equal(new[] { "chat: /f 50 Minutes Remaining" }, Sent());
    }

    [Fact]
    public void UncheckedReportTimeSilencesEveryTimeAnnouncement()
    {
      Start();
      StartQuest();
      Control<CheckBoxWrapper>("chkReportTime").Checked = false;
      Elapse(600);
      Hotkey("Call!AnnounceTime");
      this.host.RaiseChatBoxMessage("how long");
      Assert.Empty(Sent());
    }

    [Fact]
    public void TheStartTriggerInAnyCaseRestartsTheTimerOnlyWhileAQuestIsStarted()
    {
      Start();
      Set("TimerStarted", DateTime.MinValue);
      // No quest is started, so the trigger leaves TimerStarted untouched.
      this.host.RaiseChatBoxMessage("The crypt gate opens");
      Assert.Equal(DateTime.MinValue, Get("TimerStarted"));
      StartQuest();
      // Matches regardless of case and anywhere inside the line.
      this.host.RaiseChatBoxMessage("Guard says: THE CRYPT GATE OPENS!");
      Assert.InRange((DateTime)Get("TimerStarted"), DateTime.Now.AddSeconds(-5), DateTime.Now);
      Set("TimerStarted", DateTime.MinValue);
      // Braces around the trigger still match, since the trigger text lies inside the line.
      this.host.RaiseChatBoxMessage("Guard says: {the crypt gate opens}");
      Assert.InRange((DateTime)Get("TimerStarted"), DateTime.Now.AddSeconds(-5), DateTime.Now);
    }

    [Fact]
    public void AnnounceTimeSendsTheMinutesLeftToTheFellowship()
    {
      Start();
      StartQuest();
      Hotkey("Call!AnnounceTime");
      Assert.Empty(Sent());
      Set("TimerStarted", DateTime.Now.AddSeconds(-629));
      Hotkey("Call!AnnounceTime");
      // A chat line containing the announce trigger answers the same way the hotkey does: 3600 −
      // 629 = 2971 s, or 49.52 minutes, which gives 50.
      this.host.RaiseChatBoxMessage("Ann tells you, how long is left?");
      Assert.Equal(new[] { "chat: /f 50 Minutes Remaining", "chat: /f 50 Minutes Remaining" }, Sent());

      // A quest with no start trigger still answers its announce triggers.
      File.WriteAllText(QuestFile, "<Quests><Quest name=\"Q\"><AnnounceTrigger text=\"how long\"/></Quest></Quests>");
      Start();
      StartQuest();
      // Set here so the answer is not silenced by an unchecked box.
      Control<CheckBoxWrapper>("chkReportTime").Checked = true;
      Set("TimerStarted", DateTime.Now.AddSeconds(-629));
      this.host.RaiseChatBoxMessage("how long?");
      Assert.Equal(new[] { "chat: /f 50 Minutes Remaining" }, Sent());
    }

    [Fact]
    public void MinutesRoundDownPastTheHalfAndTheStartTriggerIsTestedFirst()
    {
      Start();
      StartQuest();
      Set("TimerStarted", DateTime.Now.AddSeconds(-631));
      Hotkey("Call!AnnounceTime");
      // 3600 − 631 = 2969 s, or 49.48 minutes, which gives 49 from the hotkey. This line holds
      // both triggers, yet only one line is sent: it restarts the timer and announces no time.
      this.host.RaiseChatBoxMessage("the crypt gate opens, how long?");
      Assert.Equal(new[] { "chat: /f 49 Minutes Remaining" }, Sent());
      Assert.InRange((DateTime)Get("TimerStarted"), DateTime.Now.AddSeconds(-5), DateTime.Now);
    }

    [Fact]
    public void ForeignAndUnknownHotkeysAreLeftUneaten()
    {
      Start();
      // Eaten even with no quest started, and it queues nothing.
      Assert.True(Hotkey("Call!SendCurrentToFellow"));
      // A title without the Call! prefix is not eaten.
      Assert.False(Hotkey("Other!Thing"));
      Assert.Empty(Sent());
      Assert.False(Hotkey("Call!Unknown"));
      // An unknown Call! title is not eaten, and a notice is written straight to local chat
      // instead of being queued.
      Assert.Equal(new[] { "local: :CI:Not Implemented Call!Unknown" }, Sent());
    }

    [Fact]
    public void AfterShutdownNeitherLoginNorHotkeysReachThePlugin()
    {
      Start();
      this.host.Unload();
      // After Unload, neither login nor the hotkey below reaches the plug-in; nothing is written
      // and nothing is eaten.
      this.host.Core.CharacterFilter.RaiseLoginComplete();
      Assert.False(Hotkey("Call!Unknown"));
      Assert.Empty(Sent());
    }

    [Fact]
    public void TimerTicksEvery600sThenEvery60sFrom3000sAndStopsPast3540s()
    {
      Start();
      // 600 s in, the interval stays 600000 ms.
      Timer timer = Elapse(600);
      Assert.True(timer.Enabled);
      Assert.Equal(600000, timer.Interval);
      // From 3000 s on, it ticks every 60000 ms, once a minute.
      Elapse(3000);
      Assert.True(timer.Enabled);
      Assert.Equal(60000, timer.Interval);
      // One second past 3540 s, the timer is stopped.
      Elapse(3541);
      Assert.False(timer.Enabled);
    }
  }
}
