/*
 * A Decal plugin that loads quests from an XML file and helps a player call them out in chat from
 * a panel or hotkeys. Loading a quest fills the two announcement texts, the ordered list of step
 * texts and the chat triggers; the player then moves through the steps and sends them to
 * fellowship, local or public channels. Every outgoing line goes into a shared queue, and server
 * messages drain it at most one line per second. A one-shot timer, re-armed after each tick,
 * announces the minutes left on the quest to the fellowship, either on its own schedule or when
 * chat lines match the triggers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Diagnostics;

using Decal.Adapter;
using Decal.Adapter.Wrappers;

using Decal.Filters;
using System.Runtime.InteropServices;
using System.Threading;

namespace Call_It
{

  [FriendlyName("Call It!")]
  [Guid("DECA1000-4354-4329-B003-9592F948C1A3")]
  [WireUpBaseEvents]
  [WireUpControlEvents]
  [View("Call_It.CallIt_Panel.xml")]
  public class CallIt : PluginBase
  {
    /// <summary>
    /// Lower values are more severe; dbgOut writes a message only when its level is at or below
    /// CurrentErrorLevel.
    /// </summary>
    enum ErrLevel : int {
      All=0,
      Error=1,
      Warn =2,
      Info =3
    }
    private WorldFilter wf;
    private CharacterFilter cs;
    private FileService fs;        
    /// <summary>
    /// The assembly's folder, ending in a backslash; it is only logged.
    /// </summary>
    private string RunDir = "";
    private string AppDataPath = "";    
    /// <summary>
    /// Holds the full path of the quest file, not its contents.
    /// </summary>
    private string Quests = "";
    /// <summary>
    /// Time of the last line taken from OutputLines; the throttle in CastIt_ServerDispatch compares
    /// against it.
    /// </summary>
    DateTime LastOutputSent;
    /// <summary>
    /// Index into Steps. StepMessage and StepPrior keep it between 0 and the last step.
    /// </summary>
    int CurrentStepIndex = 0;
    ErrLevel CurrentErrorLevel = ErrLevel.Info;
    /// <summary>
    /// Toggled by LoadQuest. While false, chat lines are not checked against the triggers.
    /// </summary>
    bool QuestStarted = false;
    /// <summary>
    /// Step texts of the loaded quest in file order, each trimmed.
    /// </summary>
    List<string> Steps = new List<string>();
    /// <summary>
    /// Runs one shot at a time because StartTimer clears AutoReset, and its Elapsed handler re-arms
    /// it.
    /// </summary>
    System.Timers.Timer tmrAnnounce = new System.Timers.Timer();
    /// <summary>
    /// Filled by SendAnnounce from UI, hotkey and timer code, and emptied by CastIt_ServerDispatch;
    /// both sides lock on the queue itself.
    /// </summary>
    Queue<string> OutputLines = new Queue<string>();
    /// <summary>
    /// Lowercased trigger texts, so they match chat that is lowercased before the search.
    /// </summary>
    List<string> AnnounceTriggers = new List<string>();
    XmlDocument XmlQuests;
    /// <summary>
    /// Lowercased. Empty after ClearQuest, and LoadQuest runs ClearQuest before a quest can start,
    /// so it is set whenever the chat handler reads it.
    /// </summary>
    string TimerStartTrigger;

    /// <summary>
    /// Each value is the position of the same name in the buttons array below, so
    /// buttons[cmdLoadQuest] is that button. onClick also matches control IDs to these values.
    /// </summary>
    const int cmdAddName = 0;
    const int cmdSendLfg1 = 1;
    const int cmdSendGen1 = 2;
    const int cmdSendAlg1 = 3;
    const int cmdSendAll1 = 4;
    const int cmdSendLfg2 = 5;
    const int cmdSendGen2 = 6;
    const int cmdSendAlg2 = 7;
    const int cmdSendAll2 = 8;
    const int cmdSendCurrentFellow = 9;
    const int cmdSendNextFellow = 10;
    const int cmdGoToNextText = 11;
    const int cmdGoToPriorText = 12;
    const int cmdAddTextAfterCurrent = 13;
    const int cmdSaveModifiedText = 14;
    const int cmdCreateQuest = 15;
    const int cmdLoadQuest = 16;

    /// <summary>
    /// Indexes into the texts array, in the order its names are listed.
    /// </summary>
    const int txtName = 0;
    const int txtLevel = 1;
    const int txtClass = 2;
    const int txtAnnounce1 = 3;
    const int txtAnnounce2 = 4;
    const int txtCurrentText = 5;
    const int txtQuestName = 6;

    /// <summary>
    /// Each of these controls is alone in its array, so its index is 0.
    /// </summary>
    const int chQuest = 0;
    const int chkReportTime = 0;
    const int lstPlayers = 0;
    const int lblCurrentStep = 0;

    [ControlReferenceArray(
    "cmdAddName",
    "cmdSendLfg1",
    "cmdSendGen1",
    "cmdSendAlg1",
    "cmdSendAll1",
    "cmdSendLfg2",
    "cmdSendGen2",
    "cmdSendAlg2",
    "cmdSendAll2",
    "cmdSendCurrentFellow",
    "cmdSendNextFellow",
    "cmdGoToNextText",
    "cmdGoToPriorText", 
    "cmdAddTextAfterCurrent",
    "cmdSaveModifiedText",
    "cmdCreateQuest",
    "cmdLoadQuest"
    )]
    private PushButtonWrapper[] buttons;

    [ControlReferenceArray(
    "txtName",
    "txtLevel",
    "txtClass",
    "txtAnnounce1", 
    "txtAnnounce2",
    "txtCurrentText", 
    "txtQuestName"
    )]
    private TextBoxWrapper[] texts;

    [ControlReferenceArray(
    "chQuest"
    )]
    private ChoiceWrapper[] choices;

    [ControlReferenceArray(
    "chkReportTime"
    )]
    private CheckBoxWrapper[] checkboxes;

    [ControlReferenceArray(
    "lstPlayers"
    )]
    private ListWrapper[] lists;

    [ControlReferenceArray(
    "lblCurrentStep"
    )]
    private StaticWrapper[] labels;

    /// <summary>
    /// All timer values are in seconds: a 3600 s total, announcements every 600 s, then every 60 s
    /// from 3000 s on.
    /// </summary>
    int TimerTotal = 3600;
    int StandardInterval = 600;
    int CountdownStartsAt = 3000;
    int CountdownInterval = 60;

    /// <summary>
    /// Stays DateTime.MinValue until StartAnnouncementTimer first runs; AnnounceTimeRemaining
    /// checks for that value.
    /// </summary>
    DateTime TimerStarted;

    /// <summary>
    /// InitGlobalVariables runs first, so the quest choice list is filled before the handlers are
    /// attached.
    /// </summary>
    protected override void Startup()
    {

      InitGlobalVariables();

      wf = Core.WorldFilter;      
      cs = Core.CharacterFilter;
      fs = Core.Filter<FileService>();

      
      dbgWrn("adding CS event handler");
      // Hotkeys are registered only after login completes, in SetupDHS.
      cs.LoginComplete += new EventHandler(cs_LoginComplete);
      this.tmrAnnounce.Elapsed += new System.Timers.ElapsedEventHandler(tmrAnnounce_Elapsed);
    }

    /// <summary>
    /// Elapsed is raised on a thread-pool thread, not the game's thread.
    /// </summary>
    void tmrAnnounce_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      dbgInf("Timer elapsed");
      // Measured from TimerStarted rather than counted in ticks, so the timing of earlier ticks
      // does not change which branch is taken.
      int elapsed_seconds = (int)(DateTime.Now - TimerStarted).TotalSeconds;
      this.AnnounceTimeRemaining();
      // The timer stops once one more countdown tick would pass the total. With 3600 and 60, that
      // is any elapsed time above 3540 s. From 3000 s on the ticks are 60 s apart; before that they
      // are 600 s apart.
      if (elapsed_seconds + CountdownInterval > TimerTotal) {
        this.tmrAnnounce.Enabled = false;
      } else if (elapsed_seconds >= CountdownStartsAt) {
        StartTimer(CountdownInterval);
      } else {
        StartTimer(StandardInterval);
      }
    }

    /// <summary>
    /// Calling this again while a countdown runs resets the start time and the full total. The next
    /// announcement then comes 600 s later.
    /// </summary>
    void StartAnnouncementTimer()
    {
      this.TimerStarted = DateTime.Now;
      StartTimer(StandardInterval);
    }
    /// <summary>
    /// Queues a fellowship message with the whole minutes left. It is called by the timer, the
    /// hotkey and the announce triggers, and the report-time checkbox gates all three.
    /// </summary>
    void AnnounceTimeRemaining()
    {
      dbgInf("Announce Time");
      try {
        if (!checkboxes[chkReportTime].Checked) return;
      } catch (Exception ex) {
        dbgInf("one");
        dbgInf(ex.Message);
      }
      // Before the timer is first started there is no time left to announce.
      if (this.TimerStarted == DateTime.MinValue) return;
      try {
        dbgWrn("now: {0} started: {1}", DateTime.Now, this.TimerStarted);
        TimeSpan span = DateTime.Now - this.TimerStarted;
        dbgWrn("elapsed: {0} total:{1}", (int)span.TotalSeconds, this.TimerTotal);
        int elapsed_seconds = (int)span.TotalSeconds;

        // The added 30 rounds to the nearest minute with integer division. Elapsed 600 gives
        // 3030/60 = 50. Elapsed 631 gives 2999/60 = 49. Elapsed 3600 gives 0.
        int remaining_minutes = (this.TimerTotal + 30 - elapsed_seconds) / 60;
        string reply = String.Format("{0} Minutes Remaining", remaining_minutes);
        SendAnnounce("/f ", reply);
      } catch (Exception ex) {
        dbgInf("two");
        dbgInf(ex.Message);
      }
    }
    /// <summary>
    /// The interval is in milliseconds, so 600 becomes 600000. Setting Enabled to true arms the
    /// timer again.
    /// </summary>
    void StartTimer(int seconds)
    {
      this.tmrAnnounce.Interval = 1000 * seconds;
      this.tmrAnnounce.AutoReset = false;
      this.tmrAnnounce.Enabled = true;
    }
    /// <summary>
    /// Removing the handlers by new delegate instances works because delegates of the same method
    /// and target compare equal.
    /// </summary>
    protected override void Shutdown()
    {
      cs.LoginComplete -= new EventHandler(cs_LoginComplete);
      Core.HotkeySystem.Hotkey -= new EventHandler<HotkeyEventArgs>(this.HotkeySystem_Hotkey);
      XmlQuests = null;
      this.tmrAnnounce.Dispose();
    }

    /// <summary>
    /// Runs at each login, which is why SetupDHS removes its handler before adding it.
    /// </summary>
    private void cs_LoginComplete(object sender, EventArgs e)
    {
      SetupDHS();
    }

    /// <summary>
    /// Builds the quest file path, loads the document and fills the quest choice list with the name
    /// attribute of each Quest element under the root Quests element.
    /// </summary>
    private void InitGlobalVariables()
    {
      
      this.RunDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\";
      dbgWrn(RunDir);

      // The quest file lives in a fixed folder under the machine-wide application data folder, not
      // beside the plugin.
      this.AppDataPath = Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
          @"TelleRex\CallIt");
      dbgWrn("Application data path is: {0}", AppDataPath);

      try
      {
        this.Quests = Path.Combine(AppDataPath, "Quests.xml");
        // Starting the throttle clock here keeps the first dequeue from waiting on an unset time.
        LastOutputSent = DateTime.Now;
        dbgInf("loading xml document {0}", Quests);
        XmlQuests = new XmlDocument();
      }
      catch (Exception ex)
      {
        dbgWrn("Error: {0}", ex.Message);
      }
      try
      {
        dbgWrn("Loading");        
        // A missing or malformed file lands in the catch below. XmlQuests is then left empty, and
        // the choice list is left as it was.
        XmlQuests.Load(Quests);
        dbgWrn("Loaded document");
       
        dbgWrn("quest object: {0}", choices[chQuest].ToString());
        // Names already added stay in the list if a later Quest node fails, for example one
        // without a name attribute.
        choices[chQuest].Clear();
        dbgWrn("cleared quest choices");

        XmlNode quests = XmlQuests.SelectSingleNode("Quests");
        dbgWrn("Got Quests");
        foreach (XmlNode quest in quests.SelectNodes("Quest"))
        {
          dbgWrn("a");
          string name = quest.Attributes["name"].Value;
          dbgWrn("Adding name: {0}", name);
          dbgWrn("b {0}",choices[chQuest].Count);
          // The quest name serves as both the display text and the value. LoadQuest later finds
          // the quest again by that text.
          choices[chQuest].Add(name, name);
        } 
      }
      catch (Exception ex)
      {
        dbgWrn("Failed load of {0}, error: {1}", Quests, ex.Message);
      }

    }

    /// <summary>
    /// Registers each "Call!" hotkey title. HotkeySystem_Hotkey matches those titles by exact
    /// string, so the two lists must be kept in step.
    /// </summary>
    private void SetupDHS()
    {
      dbgWrn("Setting up DHS");
      try
      {
        // Unsubscribing first keeps a second login from running each hotkey twice.
        Core.HotkeySystem.Hotkey -= new EventHandler<HotkeyEventArgs>(this.HotkeySystem_Hotkey);
        Core.HotkeySystem.Hotkey += new EventHandler<HotkeyEventArgs>(this.HotkeySystem_Hotkey);
        dbgWrn("Adding hotkeys");
        AddHotKey("Call!SendCurrentToFellow", "Send Current Text to Fellow");
        AddHotKey("Call!SendNextToFellow", "Send Next Text to Fellow");

        AddHotKey("Call!SendCurrentToLocal", "Send Current Text to Local");
        AddHotKey("Call!SendNextToLocal", "Send Next Text to Local");

        AddHotKey("Call!SkipToNextText", "Skip to Next Text");
        AddHotKey("Call!SkipToPreviousText", "Skip to Previous Text");

        AddHotKey("Call!SendAnnounce1ToGeneral", "Send announcment 1 to General");
        AddHotKey("Call!SendAnnounce1ToLFG", "Send announcment 1 to LFG");
        AddHotKey("Call!SendAnnounce1ToAlg", "Send announcment 1 to Allegiance");
        AddHotKey("Call!SendAnnounce1ToAll", "Send announcment 1 to All");

        AddHotKey("Call!SendAnnounce2ToGeneral", "Send announcment 2 to General");
        AddHotKey("Call!SendAnnounce2ToLFG", "Send announcment 2 to LFG");
        AddHotKey("Call!SendAnnounce2ToAlg", "Send announcment 2 to Allegiance");
        AddHotKey("Call!SendAnnounce2ToAll", "Send announcment 2 to All");

        AddHotKey("Call!AnnounceTime", "Announce Time remaining to all");
        AddHotKey("Call!StartTimer", "Start quest timer");

        dbgWrn("Keys Added");
      }
      catch (Exception ex)
      {
        dbgErr(String.Format("failed DHS setup {0}", ex.Message));
      }
    }
    /// <summary>
    /// The Exists check keeps a hotkey from being registered twice on later logins.
    /// </summary>
    private void AddHotKey(string title, string help)
    {
      if (!Core.HotkeySystem.Exists(title))
      {
        dbgInf("hotkey {0} not found", title);
        Core.HotkeySystem.AddHotkey("Cast It!", title, help);
      }
      else { dbgInf("hotkey {0} already exists", title); }

    }


    /// <summary>
    /// A single handler serves every listed button click.
    /// </summary>
    [ControlEvent("cmdAddName", "Click")]
    [ControlEvent("cmdSendGen2", "Click")]
    [ControlEvent("cmdSendNextFellow", "Click")]
    [ControlEvent("cmdGoToNextText", "Click")]
    [ControlEvent("cmdGoToPriorText", "Click")]
    [ControlEvent("cmdLoadQuest", "Click")]
    [ControlEvent("cmdSendGen1", "Click")]
    [ControlEvent("cmdSendAll1", "Click")]
    [ControlEvent("cmdSendAll2", "Click")]
    [ControlEvent("cmdSendCurrentFellow", "Click")]
    [ControlEvent("cmdSendAlg1", "Click")]
    [ControlEvent("cmdSendAlg2", "Click")]
    [ControlEvent("cmdSendLfg1", "Click")]
    [ControlEvent("cmdSendLfg2", "Click")]

    void onClick(object sender, ControlEventArgs args)
    {
      // Control IDs are taken as 100 plus the matching cmd constant. Buttons with no case here do
      // nothing.
      switch (args.Id - 100)
      {        
        // Announcements go out through SendAnnounce, so the text is split on '~' and queued, not
        // sent at once.
        case cmdSendAlg1: SendAnnounce("/a ", texts[txtAnnounce1].Text); break;
        case cmdSendAlg2: SendAnnounce("/a ", texts[txtAnnounce2].Text); break;

        case cmdSendLfg1: SendAnnounce("/lfg ", texts[txtAnnounce1].Text); break;
        case cmdSendLfg2: SendAnnounce("/lfg ", texts[txtAnnounce2].Text); break;

        case cmdSendGen1: SendAnnounce("/general ", texts[txtAnnounce1].Text); break;
        case cmdSendGen2: SendAnnounce("/general ", texts[txtAnnounce2].Text); break;

        case cmdSendAll1: SendAll(texts[txtAnnounce1].Text); break;
        case cmdSendAll2: SendAll(texts[txtAnnounce2].Text); break;

        case cmdSendCurrentFellow:
          SendAnnounce("/f ", texts[txtCurrentText].Text);
          break;
        // The step is advanced before sending. At the last step the index stays put, and the same
        // text is sent again.
        case cmdSendNextFellow:
          StepMessage();
          SendAnnounce("/f ", texts[txtCurrentText].Text);
          break;
        case cmdGoToNextText:
          StepMessage();
          break;
        case cmdGoToPriorText:
          this.StepPrior();
          break;
        case cmdLoadQuest:
          this.LoadQuest();
          break;
        case cmdAddName:
          this.AddName();
          break;
        
      }
    }

    /// <summary>
    /// Server traffic drives the output clock, so queued lines go out only while server messages
    /// arrive.
    /// </summary>
    [BaseEvent("ServerDispatch")]
    private void CastIt_ServerDispatch(object sender, NetworkMessageEventArgs e)
    {
      // Returns early so an empty queue never reaches Dequeue.
      if (this.OutputLines.Count == 0) return;
        
      // At most one line per call and one per second. Five queued lines need at least five server
      // messages spread over more than four seconds.
      if ((DateTime.Now - this.LastOutputSent).TotalSeconds > 1)
        {
          this.LastOutputSent = DateTime.Now;
          string output_line;
          // The timer's Elapsed handler enqueues on a thread-pool thread.
          lock (this.OutputLines) output_line = OutputLines.Dequeue();
          // Passing the line as an argument to "{0}" keeps braces in user text from being read as
          // format items.
          ChatOut("{0}", output_line);
        }
    }

        /**
        * Respond to chat lines we are interested in.
        */
    [BaseEvent("ChatBoxMessage")]
    void TI_ChatBoxMessage(object Sender, ChatTextInterceptEventArgs e)
    {
      // Triggers apply only while a quest is started.
      if (!QuestStarted) return;
      // Triggers are stored lowercased, so this lowercasing makes the search case-insensitive.
      string text = e.Text.ToLower();
      dbgWrn("{0}", text);
      // The start trigger is tested first, so a line that matches it and an announce trigger only
      // restarts the timer. Among announce triggers, only the first match announces. A quest with
      // no start trigger leaves it empty, and an empty trigger matches no line.
      if (this.TimerStartTrigger != "" && text.Contains(this.TimerStartTrigger))
      {
        dbgWrn("Starting Timer");
        this.StartAnnouncementTimer();
      } else {
        foreach (string trigger in AnnounceTriggers)
        {
          if (text.Contains(trigger))
          {
            this.AnnounceTimeRemaining();
            return;
          }
        }
      }
        
    }
    /// <summary>
    /// Handles every hotkey the system raises, not just this plugin's.
    /// </summary>
    private void HotkeySystem_Hotkey(object sender, HotkeyEventArgs e)
    {
      // Titles without the "Call!" prefix are left uneaten so other handlers can act on them.
      if (!e.Title.StartsWith("Call!"))
      {
        e.Eat = false;
        return;
      }
      bool eat = true;
      dbgInf(String.Format("HKSEvent: {0}", e.Title));
      switch (e.Title)
      {
        case "Call!SendCurrentToFellow": SendAnnounce("/f ", texts[txtCurrentText].Text); break;
        case "Call!SendNextToFellow": 
          StepMessage();
          SendAnnounce("/f ", texts[txtCurrentText].Text);
          break;
        // An empty prefix queues the text with no channel command in front of it.
        case "Call!SendCurrentToLocal": SendAnnounce("", texts[txtCurrentText].Text); break;
        case "Call!SendNextToLocal": 
          StepMessage();
          SendAnnounce("", texts[txtCurrentText].Text);
          break;

        case "Call!SkipToNextText": 
          this.StepMessage();
          break;
        case "Call!SkipToPreviousText": this.StepPrior(); break;
        
        case "Call!SendAnnounce1ToGeneral": SendAnnounce("/general ", texts[txtAnnounce1].Text); break;
        case "Call!SendAnnounce1ToLFG": SendAnnounce("/lfg ", texts[txtAnnounce1].Text); break;
        case "Call!SendAnnounce1ToAlg": SendAnnounce("/a ", texts[txtAnnounce1].Text); break;
        case "Call!SendAnnounce1ToAll": SendAll(texts[txtAnnounce1].Text); break;

        case "Call!SendAnnounce2ToGeneral": SendAnnounce("/general ", texts[txtAnnounce2].Text); break;
        case "Call!SendAnnounce2ToLFG": SendAnnounce("/lfg ", texts[txtAnnounce2].Text); break;
        case "Call!SendAnnounce2ToAlg": SendAnnounce("/a ", texts[txtAnnounce2].Text); break;
        case "Call!SendAnnounce2ToAll": SendAll(texts[txtAnnounce2].Text); break;

        case "Call!AnnounceTime": AnnounceTimeRemaining(); break;
        case "Call!StartTimer": StartAnnouncementTimer(); break;
        // Unknown "Call!" titles are reported in the chat window and left uneaten.
        default: LocalOut("Not Implemented {0}", e.Title); eat = false; break;
      }
      e.Eat = eat;
    }

    /// <summary>
    /// Resets quest state and the panel fields. The loaded steps, the step label and txtCurrentText
    /// are not reset, so the last step stays on screen.
    /// </summary>
    void ClearQuest()
    {
      Steps.Clear();
      this.AnnounceTriggers.Clear();
      this.TimerStartTrigger = "";
      
      this.texts[txtAnnounce1].Text = "";
      this.texts[txtAnnounce2].Text = "";
      lists[lstPlayers].Clear();
      checkboxes[chkReportTime].Checked = false;

    }
    /// <summary>
    /// Toggles between starting the selected quest and stopping the current one. Both paths clear
    /// the previous quest first.
    /// </summary>
    void LoadQuest()
    {
      
      ClearQuest();
      dbgWrn("In Load quest {0}", choices[chQuest].Selected);
      // Stopping clears the quest but does not stop a countdown already running.
      if (QuestStarted)
      {
        buttons[cmdLoadQuest].Text = "Start Quest";
        QuestStarted = false;
      }
      else
      {
        dbgWrn("Loading Quest");
        // Selected is negative when nothing is chosen. Then nothing else happens and the quest
        // stays stopped.
        int i = choices[chQuest].Selected;
        if (i >= 0)
        {
          
          try
          {
            dbgWrn("Set button text");
            buttons[cmdLoadQuest].Text = "Stop Quest";
          }
          catch (Exception ex2)
          {
            dbgWrn(ex2.Message);
          }
          // Set before the quest node is looked up, so the quest counts as started even if no node
          // matches or reading fails.
          QuestStarted = true;
          dbgWrn("Get choice");
          string quest_name = choices[chQuest].Text[i];
          dbgWrn("Quest to Load: {0}", quest_name);
          if (quest_name != "")
          {
            // Looks up the Quest whose name attribute equals the chosen text exactly.
            string xpath = String.Format("/Quests/Quest[@name = \"{0}\"]", quest_name);
            dbgInf("Xml path {0}", xpath);
            XmlElement qNode = (XmlElement)XmlQuests.SelectSingleNode(xpath);
            if (qNode != null)
            {
              try
              {
                dbgWrn("Found quest, reading steps");
                // Direct children are handled by element name. Unknown names are skipped, and
                // repeated StartTrigger elements leave the last one in effect.
                foreach (XmlElement e in qNode.ChildNodes)
                {
                  dbgWrn("cfg: {0} {1}", e.Name, e.InnerText);
                  switch (e.Name)
                  {
                    case "Announce1":
                      texts[txtAnnounce1].Text = e.InnerText.Trim();
                      break;
                    case "Announce2":
                      texts[txtAnnounce2].Text = e.InnerText.Trim();
                      break;
                    case "StartTrigger":
                      // A start trigger also turns on time reporting, which AnnounceTimeRemaining
                      // checks.
                      this.TimerStartTrigger = e.Attributes["text"].Value.ToLower();
                      this.checkboxes[chkReportTime].Checked = true;
                      break;
                    case "AnnounceTrigger":
                        this.AnnounceTriggers.Add(e.Attributes["text"].Value.ToLower());
                      break;
                    case "Steps":
                      dbgWrn("Found Steps");
                      // Only Step elements become steps, kept in document order.
                      foreach (XmlElement step in e.ChildNodes)
                      {
                        dbgWrn("{0} - {1}", step.Name, step.InnerText.Trim());
                        if (step.Name == "Step") Steps.Add(step.InnerText.Trim());
                      }
                      break;
                  }
                }
                // A new quest always opens at its first step.
                CurrentStepIndex = 0;
                SetCurrentMessage();
              }
              catch (Exception ex)
              {
                dbgWrn("Error reading xml: {0}\n{1}", ex.Message, ex.StackTrace);
              }
            }
          }

        }
      }
    }
    /// <summary>
    /// Moves forward but stops at the last step. With three steps, repeated calls leave the index
    /// at 2. With no steps it stays at 0.
    /// </summary>
    void StepMessage()
    {
      if (CurrentStepIndex < Steps.Count - 1) CurrentStepIndex++;
      SetCurrentMessage();
    }
    /// <summary>
    /// Moves back but never below 0.
    /// </summary>
    void StepPrior()
    {
      if (CurrentStepIndex > 0) CurrentStepIndex--;
      SetCurrentMessage();
    }
    /// <summary>
    /// Shows the step both in the label and in the editable text box. The send actions read from
    /// the text box, so edits there are what gets sent.
    /// </summary>
    void SetCurrentMessage()
    {
      // With no steps loaded, as before a quest is started, the shown step is left as it was.
      if (Steps.Count == 0) return;
      labels[lblCurrentStep].Text = Steps[CurrentStepIndex];
      this.texts[txtCurrentText].Text = Steps[CurrentStepIndex];
    }
    /// <summary>
    /// Queues the text in four copies: General, LFG, allegiance, then with no prefix. SendAnnounce
    /// may split it into several lines per copy.
    /// </summary>
    void SendAll(string text)
    {
      SendAnnounce("/general ", text); 
      SendAnnounce("/lfg ", text); 
      SendAnnounce("/a ", text); 
      SendAnnounce("", text); 
    }
    /// <summary>
    /// Splits on '~' and drops empty pieces, so "a~~b" queues the prefix before "a" and before "b".
    /// Empty text queues nothing.
    /// </summary>
    void SendAnnounce(string prefix, string text)
    {
      char[] delim = new char[] { '~' };
      string[] lines = text.Split(delim, StringSplitOptions.RemoveEmptyEntries);
      foreach (string l in lines)
      {
        dbgWrn("Enqueue '{1}{0}'", l, prefix);
        lock (this.OutputLines) OutputLines.Enqueue(prefix + l);
      }
    }

    /// <summary>
    /// Adds a player row with the columns in this order: name, class, then level.
    /// </summary>
    void AddName()
    {
      ListWrapper lw = lists[lstPlayers];
      ListRow rec = lw.Add();
      rec[0][0] = texts[txtName].Text;
      rec[1][0] = texts[txtClass].Text;
      rec[2][0] = texts[txtLevel].Text;
    }
    /// <summary>
    /// Sends the line straight to the chat parser, so it is not throttled by OutputLines.
    /// </summary>
    void Tell(string to, string text)
    {
      dbgInf("in tell");
      string msg = String.Format("/tell {0}, {1}", to, text);
      ChatOut("{0}", msg);
    }


    /// <summary>
    /// Writes a line with the ":CI:" prefix to the chat window.
    /// </summary>
    void MainOut(string format, params object[] args)
    {
      string formatted_message = String.Format(format, args);
      formatted_message = ":CI:" + formatted_message;
      Host.Actions.AddChatText(formatted_message, 9, 0);

    }
    /// <summary>
    /// Same as MainOut except for the last AddChatText argument.
    /// </summary>
    void LocalOut(string format, params object[] args)
    {
      string formatted_message = String.Format(format, args);
      formatted_message = ":CI:" + formatted_message;
      Host.Actions.AddChatText(formatted_message, 9, 2);

    }
    void ErrorOut(string format, params object[] args)
    {
      string formatted_message = String.Format(format, args);
      formatted_message = ":CI:" + formatted_message;
      Host.Actions.AddChatText(formatted_message, 9, 0);

    }
    /// <summary>
    /// Hands the text to the chat parser as if the player had typed it, so a leading command such
    /// as "/f " takes effect.
    /// </summary>
    void ChatOut(string format, params object[] args)
    {
      Host.Actions.InvokeChatParser(String.Format(format, args));
    }

    /// <summary>
    /// Formats the message, tags it with its level and writes it to the trace listeners.
    /// </summary>
    void dbgOut(ErrLevel e, string format, params object[] args)
    {
      // With the default Info level every message passes. Setting Error would keep only All and
      // Error messages.
      if (e <= CurrentErrorLevel)
      {
        string formatted_message = String.Format(format, args);

        switch (e)
        {
          case ErrLevel.Warn: formatted_message = ":Call:WRN:" + formatted_message; break;
          case ErrLevel.All: formatted_message = ":Call:ALW:" + formatted_message; break;
          case ErrLevel.Error: formatted_message = ":Call:ERR:" + formatted_message; break;
          case ErrLevel.Info: formatted_message = ":Call:INF:" + formatted_message; break;
        }
        Trace.WriteLine(formatted_message);
      }
    }
    /// <summary>
    /// These wrappers fix the level so call sites pass only the format and its arguments.
    /// </summary>
    void dbgErr(string format, params object[] args)
    {
      dbgOut(ErrLevel.Error, format, args);
    }
    void dbgInf(string format, params object[] args)
    {
      dbgOut(ErrLevel.Info, format, args);
    }
    void dbgAll(string format, params object[] args)
    {
      dbgOut(ErrLevel.All, format, args);
    }
    void dbgWrn(string format, params object[] args)
    {
      dbgOut(ErrLevel.Warn, format, args);
    }
  }
}
