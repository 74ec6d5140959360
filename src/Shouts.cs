using System;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DragonLord
{
   // Shout your orders into the chat: /s or /shout plus a command word. The dragon's name
   // (or the word "dragon") on its own summons it or calls it to you; with a word after or
   // before it, the word is the order ("/s burn", "/s dracarys", "/s lykiri", "/s rampage",
   // "/s tail", "/s dive", "/s code red", "/s stop" and the others listed in ShowCommands).
   // Only the local player's own chat lines reach this code, through the Chat.SendText
   // postfix below.
   public static class DragonShouts
   {
      private const string Tag = "[DragonLord][Shout] ";
      private const string DefaultName = "Dragon";

      // Longer lines are chatter, not orders.
      private const int MaxOrderWords = 3;

      // Seconds between the ask and the confirming yes.
      private const float CodeRedAnswerSeconds = 15f;

      private static ConfigEntry<string> nameEntry;

      /// <summary>
      /// Orders shouted to the dragon. None is what Lookup returns for an unknown word, and then
      /// the line is ignored.
      /// </summary>
      private enum Order
      {
         None, Follow, Sky, Land, Stay, Attack, Stop, Dismiss, Dracarys, Lykiri, Rampage,
         Roar, Burn, Tail, Dive, CodeRed
      }

      // Time of the ask while a Code Red confirmation is pending; -100 = settled/cancelled.
      private static float codeRedAsked = -100f;
      /// <summary>
      /// Looked up by reflection only once, on the first chat line; null when the field cannot be
      /// found, and then the hide timer is left as it is.
      /// </summary>
      private static FieldInfo chatHideTimer;
      private static bool chatHideTimerLooked;
      private static readonly StringBuilder scratch = new StringBuilder(64);
      private static bool summonHintShown;

      /// <summary>
      /// Reads true for 15 seconds after AskCodeRed stores Time.time, and only while a dragon is
      /// out. The -100 sentinel keeps it false from the start of the game.
      /// </summary>
      internal static bool AwaitingAnswer => Time.time - codeRedAsked < CodeRedAnswerSeconds &&
                                             DragonLordPlugin.currentMount != null &&
                                             DragonLordMount.Instance != null;

      public static bool Enabled =>
         DragonLordPlugin.ShoutCommandsEnabled != null && DragonLordPlugin.ShoutCommandsEnabled.Value;

      // Empty means "no custom name"; the word "dragon" works either way.
      public static string DragonName
      {
         get
         {
            // The config can hold null or whitespace. Both become "" here, so callers can simply
            // test Length == 0.
            string value = nameEntry != null ? nameEntry.Value : null;
            return string.IsNullOrEmpty(value) ? "" : value.Trim();
         }
      }

      public static string DisplayName => DragonName.Length > 0 ? DragonName : DefaultName;

      public static void BindConfig(ConfigFile config)
      {
         nameEntry = config.Bind("Shouts", "DragonName", "",
            "The dragon's name. Shout it in chat (/s <name>) to summon the dragon or call it to you; the word " +
            "\"dragon\" always works too. Set it here, or rename the dragon in the game (Shift+E on its " +
            "body). Kept between game sessions.");
         // The alias is registered only here, so BindConfig should run once; a second call would
         // try to add the same command again.
         RegisterShoutAlias();
      }

      // /s is Valheim's built-in shout command; /shout is added here as another spelling for it.
      private static void RegisterShoutAlias()
      {
         try
         {
            new Terminal.ConsoleCommand("shout", "shout message (same as /s)", args =>
            {
               // A bare "/shout" with no text does nothing, instead of sending an empty shout.
               if (string.IsNullOrEmpty(args.ArgsAll) || Chat.instance == null)
               {
                  return;
               }

               Chat.instance.SendText(Talker.Type.Shout, args.ArgsAll);
            });
         }
         catch (Exception ex)
         {
            Debug.LogWarning(Tag + "could not add the /shout chat command (use /s): " + ex.Message);
         }
      }

      public static string HowToSummon()
      {
         KeyCode summonKey = DragonLordPlugin.EffectiveSummonKey;
         if (!Enabled)
         {
            return "Press " + summonKey;
         }

         string word = DragonName;
         // With no custom name the hint falls back to the word that always works.
         string shout = "Shout /s " + (word.Length > 0 ? word : "dragon") + " in chat";
         return summonKey != KeyCode.None ? shout + " (or press " + summonKey + ")" : shout;
      }

      internal static void ShowSummonHintOnce()
      {
         if (summonHintShown || !Enabled)
         {
            return;
         }

         // No hint once a dragon is already out, and the flag stays unset, so the hint can still
         // show later.
         if (DragonLordPlugin.currentMount != null)
         {
            return;
         }

         summonHintShown = true;
         string word = DragonName;
         if (word.Length == 0)
         {
            // "dragon" in lower case matches what the player would type; Normalize lower-cases the
            // shout in any case.
            word = DefaultName.ToLowerInvariant();
         }

         ChatLine("Shout \"" + word + "\" to call your dragon:  /s " + word);
      }

      // The name given when the player renames the dragon in the game. An empty name, or
      // the default word, clears the stored name.
      public static void SetName(string name)
      {
         if (nameEntry == null)
         {
            return;
         }

         string trimmed = (name ?? "").Trim();
         // Typing the default word (in any case) as the name counts as clearing it. Otherwise
         // "dragon" would end up stored as a custom name.
         if (string.Equals(trimmed, DefaultName, StringComparison.OrdinalIgnoreCase))
         {
            trimmed = "";
         }

         if (nameEntry.Value != trimmed)
         {
            nameEntry.Value = trimmed;
            Debug.Log(Tag + (trimmed.Length > 0
                          ? "the dragon is now called '" + trimmed + "' (kept in the config)"
                          : "the dragon's name was cleared"));
         }

         // Called even when the value did not change, so any text that depends on the name is
         // rebuilt anyway.
         DragonCommands.InvalidateTexts();
      }

      // ---- receiving a shout (local player only) ----

      internal static void OnLocalShout(string raw)
      {
         if (!Enabled || string.IsNullOrEmpty(raw))
         {
            return;
         }

         Player player = Player.m_localPlayer;
         if (player == null)
         {
            return;
         }

         // Normalize turns "Dragon, FOLLOW!" into "dragon follow". All the word matching below
         // relies on this form.
         string heard = Normalize(raw);
         if (heard.Length == 0)
         {
            return;
         }

         // The dragon's word may start or end the line; what is left is the order. The
         // matching word leaves an empty rest on a bare call.
         bool named = false;
         string rest = heard;
         // The name goes through the same Normalize, so a name such as "Sky-Fire" matches the
         // shout "sky fire".
         string word = Normalize(DragonName);
         // The custom name is checked before the default word, and the front before the end. For
         // "dragon smaug", with the name "smaug", "dragon" at the front wins and leaves the rest
         // "smaug".
         if (word.Length > 0 && StartsWithWords(rest, word))
         {
            named = true;
            // The name is a prefix followed by a space or the end of the line, so cutting
            // word.Length characters and trimming leaves the order words. Example: "smaug follow"
            // cut by 5 gives "follow".
            rest = rest.Substring(word.Length).Trim();
         }
         else if (StartsWithWords(rest, DefaultName.ToLowerInvariant()))
         {
            named = true;
            rest = rest.Substring(DefaultName.ToLowerInvariant().Length).Trim();
         }
         else if (word.Length > 0 && EndsWithWords(rest, word))
         {
            named = true;
            // For a name at the end: "follow smaug" is 12 characters, minus 5 leaves "follow " and
            // the trim removes the space.
            rest = rest.Substring(0, rest.Length - word.Length).Trim();
         }
         else if (EndsWithWords(rest, DefaultName.ToLowerInvariant()))
         {
            named = true;
            rest = rest.Substring(0, rest.Length - DefaultName.ToLowerInvariant().Length).Trim();
         }

         bool mounted = DragonLordPlugin.currentMount != null && DragonLordMount.Instance != null;

         // A pending Code Red confirmation is open: a yes or no answer counts.
         if (AwaitingAnswer && Answer(rest))
         {
            return;
         }

         if (rest.Length == 0)
         {
            // Just the name calls the dragon.
            if (named)
            {
               Call(player, mounted);
            }

            return;
         }

         // "commands" works without the name; "help" and the like need it, so that ordinary chat
         // does not open the list.
         if (rest == "commands" || rest == "command list" ||
             (named && (rest == "help" || rest == "command" || rest == "orders")))
         {
            ShowCommands();
            return;
         }

         // Lines over three words are ignored before the lookup. Example: "please dragon follow me
         // now" leaves a rest of 4 words and does nothing.
         if (CountWords(rest) > MaxOrderWords)
         {
            return;
         }

         // The phrase checks come first, because the first word alone would miss them: "good boy"
         // starts with "good" and "code red" with "code", and Lookup knows neither.
         Order order = IsPraise(rest) ? Order.Roar : IsCodeRed(rest) ? Order.CodeRed : Lookup(FirstWord(rest));
         if (order == Order.None)
         {
            return;
         }

         // Any other order cancels a pending Code Red question.
         if (order != Order.CodeRed && AwaitingAnswer)
         {
            // A cancelled question is not re-asked. A later "yes" then falls through to the normal
            // order handling.
            codeRedAsked = -100f;
            Debug.Log(Tag + "Code Red not confirmed: another order came (" + order + ")");
         }

         // Without a dragon out, only a named land, follow or dismiss does anything; everything
         // else is dropped quietly.
         if (!mounted)
         {
            // No dragon out: a named land or follow calls it, a named dismiss cancels a
            // pending return.
            if (named && (order == Order.Land || order == Order.Follow))
            {
               Call(player, false);
            }
            else if (named && order == Order.Dismiss && DragonBrain.CancelPendingResummon())
            {
               Say(DisplayName + " stays away until you call it");
               Debug.Log(Tag + "pending return cancelled by shout");
            }

            return;
         }

         // Dismissing only counts when the dragon is named.
         if (order == Order.Dismiss && !named)
         {
            return;
         }

         Execute(order, player, DragonLordMount.Instance);
      }

      /// <summary>
      /// The word must already be normalized (lower case, no punctuation). More than one word can
      /// map to the same order.
      /// </summary>
      private static Order Lookup(string word)
      {
         switch (word)
         {
            case "follow":
            case "heel":
               return Order.Follow;
            case "hover":
            case "sky":
            case "guard":
            case "fly":
            case "circle":
               return Order.Sky;
            case "land":
            case "come":
            case "here":
            case "down":
               return Order.Land;
            case "stay":
            case "wait":
            case "hold":
               return Order.Stay;
            case "attack":
            case "kill":
               return Order.Attack;
            case "burn":
               return Order.Burn;
            case "stop":
            case "peace":
            case "enough":
            case "cease":
               return Order.Stop;
            case "leave":
            case "begone":
            case "dismiss":
               return Order.Dismiss;
            case "dracarys":
               return Order.Dracarys;
            case "lykiri":
               return Order.Lykiri;
            case "rampage":
               return Order.Rampage;
            case "tail":
            case "sweep":
               return Order.Tail;
            case "dive":
            case "divebomb":
            case "bomb":
               return Order.Dive;
            default:
               return Order.None;
         }
      }

      private static bool IsPraise(string rest)
      {
         // Checked against the rest after the name is stripped, so "good boy dragon" and "dragon
         // good girl" both count.
         return StartsWithWords(rest, "good boy") || StartsWithWords(rest, "good girl") ||
                StartsWithWords(rest, "goodboy") || StartsWithWords(rest, "goodgirl");
      }

      private static bool IsCodeRed(string rest)
      {
         return StartsWithWords(rest, "code red") || StartsWithWords(rest, "codered");
      }

      private static void ShowCommands()
      {
         string word = DragonName.Length > 0 ? DragonName : "dragon";
         ChatLine("--- " + DisplayName + ": shout with /s ---");
         ChatLine(word + "  = summon / come to me");
         ChatLine("follow | stay | land | sky (circle, guard)");
         ChatLine("attack (what you look at) | stop");
         ChatLine("burn / burn them all = fly-by fire where you point");
         ChatLine("dracarys = fire show | lykiri = end it");
         ChatLine("rampage = burn every enemy nearby");
         ChatLine("tail / sweep = tail sweep");
         ChatLine("dive = dive bomb where you point");
         ChatLine("code red = the big one (on foot only)");
         ChatLine("good boy / good girl = roar");
         ChatLine(word + " leave  = send it away");
         ChatLine("Keys: " + DragonCommands.SkyLandKey + " sky/land, " + DragonCommands.AttackKey +
                  " attack, E on it follow/stay");
         ChatLine("Riding: W fly where you look, Shift faster,");
         ChatLine("S brake, Space/Ctrl up/down, A or D twice roll,");
         ChatLine("Space twice land, LMB fire, RMB roar,");
         ChatLine("middle mouse tail sweep, Shift + it dive bomb");
         Debug.Log(Tag + "command list shown in the chat window");
      }

      // ---- feedback ----

      internal static void OnShowEnded(bool ridden, bool burnRun = false)
      {
         Say(ridden ? DisplayName + ": the reins are yours" : burnRun ? DisplayName + ": done" : DisplayName + " calms down");
      }

      internal static void OnRampageEnded(bool ridden)
      {
         Say(ridden ? "The dragon heeds you again" : DisplayName + " calms down");
         ChatLine(ridden ? "The dragon is calm. The reins are yours again." : "The dragon is calm again.");
      }

      // Short message in the middle of the screen.
      private static void Say(string text)
      {
         Player player = Player.m_localPlayer;
         if (player != null)
         {
            player.Message(MessageHud.MessageType.Center, text);
         }
      }

      // Own line in the chat window, colored so it is told apart from player chat. The
      // window's hide timer is reset so the lines stay visible for a while.
      internal static void ChatLine(string text)
      {
         try
         {
            Chat chat = Chat.instance;
            if (chat == null)
            {
               return;
            }

            // The color tag is Unity rich text; the chat window has to render it for the lines to
            // show up colored.
            chat.AddString("<color=#FF9A3C>" + text + "</color>");
            if (!chatHideTimerLooked)
            {
               chatHideTimerLooked = true;
               chatHideTimer = AccessTools.Field(typeof(Chat), "m_hideTimer");
            }

            if (chatHideTimer != null)
            {
               // Setting the hide timer to 0 restarts the fade-out countdown, so a list of several
               // lines stays readable.
               chatHideTimer.SetValue(chat, 0f);
            }
         }
         catch (Exception ex)
         {
            Debug.LogWarning(Tag + "could not write the chat line: " + ex.Message);
         }
      }

      // ---- text handling ----

      // Lower-cases and keeps only letters, digits and single spaces, so punctuation and
      // capitals never matter.
      private static string Normalize(string text)
      {
         // Returns "" for null or empty text, and also when the text holds no letters or digits.
         // Callers treat "" as nothing said.
         if (string.IsNullOrEmpty(text))
         {
            return "";
         }

         // Shares one builder with every call. This works only because calls run one after another
         // on the Unity main thread.
         scratch.Length = 0;
         bool pendingSpace = false;
         for (int i = 0; i < text.Length; i++)
         {
            char ch = text[i];
            if (char.IsLetterOrDigit(ch))
            {
               // A run of separators gives one space, and separators before the first letter give
               // none. Example: "  Hi,  there!" becomes "hi there".
               if (pendingSpace && scratch.Length > 0)
               {
                  scratch.Append(' ');
               }

               pendingSpace = false;
               scratch.Append(char.ToLowerInvariant(ch));
            }
            else
            {
               pendingSpace = true;
            }
         }

         return scratch.ToString();
      }

      // True when text starts with words as its own words: "follow me" starts with
      // "follow", "following" does not.
      private static bool StartsWithWords(string text, string words)
      {
         if (!text.StartsWith(words, StringComparison.Ordinal))
         {
            return false;
         }

         // The ordinal compare relies on both sides being normalized. The index check is within
         // bounds, because the text is longer than the words here.
         return text.Length == words.Length || text[words.Length] == ' ';
      }

      // True when text ends with words as its own words (normalized text has single
      // spaces): "time dragon" ends with "dragon", "earthdragon" does not.
      private static bool EndsWithWords(string text, string words)
      {
         if (!text.EndsWith(words, StringComparison.Ordinal))
         {
            return false;
         }

         // The character just before the match has to be a space. For "earthdragon" it is 'h', so
         // the match fails.
         return text.Length == words.Length || text[text.Length - words.Length - 1] == ' ';
      }

      private static string FirstWord(string text)
      {
         int index = text.IndexOf(' ');
         return index < 0 ? text : text.Substring(0, index);
      }

      /// <summary>
      /// Counts spaces plus one. This is exact only for normalized text, which has single spaces
      /// and none at the ends.
      /// </summary>
      private static int CountWords(string text)
      {
         if (text.Length == 0)
         {
            return 0;
         }

         int count = 1;
         for (int i = 0; i < text.Length; i++)
         {
            if (text[i] == ' ')
            {
               count++;
            }
         }

         return count;
      }

      // ---- the orders ----

      // Call: the "/s <word>" summon. Without a dragon out it is summoned (unless it is
      // already on its way back). With the dragon out and no rider, it stands down and lands
      // near the player; otherwise it just roars.
      private static void Call(Player player, bool dragonOut)
      {
         if (!dragonOut)
         {
            DragonLordSpawner spawner = DragonLordSpawner.Instance;
            if (spawner == null)
            {
               return;
            }

            // While a return is pending, calling again does not summon a second time;
            // SummonOrRecall would also toggle a recall.
            if (DragonBrain.ReturnPending)
            {
               Say(DisplayName + " is on its way back to you");
            }
            else
            {
               Debug.Log(Tag + "summon by shout");
               spawner.SummonOrRecall();
            }

            return;
         }

         DragonLordMount mount = DragonLordMount.Instance;
         // Call runs only with dragonOut true, which OnLocalShout sets only when Instance is not
         // null, so mount is not null here.
         if (!mount.summonFinished)
         {
            Say(DisplayName + ": still arriving");
         }
         else if (!mount.HasRider && DragonBrain.Enabled && mount.brain != null)
         {
            if (mount.combat != null)
            {
               mount.combat.StandDown("called by name");
            }

            mount.brain.LandNearPlayer();
            mount.Roar();
            Say(DisplayName + ": coming to you");
            Debug.Log(Tag + "called by name: land near the player");
         }
         else
         {
            mount.Roar();
         }
      }

      private static void Execute(Order order, Player player, DragonLordMount mount)
      {
         // Dismiss is handled before any AI or summon-state check, so it works even with the
         // companion AI switched off.
         if (order == Order.Dismiss)
         {
            // The same recall the summon key uses.
            DragonLordSpawner spawner = DragonLordSpawner.Instance;
            if (spawner != null)
            {
               Debug.Log(Tag + "dismiss by shout");
               spawner.SummonOrRecall();
            }

            return;
         }

         DragonBrain brain = mount.brain;
         DragonCombat combat = mount.combat;

         // Praise: the dragon roars once it has arrived; on the ground it holds still for it.
         if (order == Order.Roar)
         {
            if (!mount.summonFinished)
            {
               Say(DisplayName + ": still arriving");
            }
            else
            {
               // The hold is asked for only on the ground with no rider. In the air, or when
               // ridden, the roar plays with no hold.
               bool hold = !mount.HasRider && !mount.IsAirborne;
               if (hold && brain != null && DragonBrain.Enabled)
               {
                  brain.HoldStill(4.5f);
               }

               mount.GrandRoar();
               Debug.Log(Tag + "praised by shout: it roars (" + (mount.IsAirborne ? "in the air" : "on the ground") + ")");
            }

            return;
         }

         // Code Red: with Ask on the dragon asks for a yes first, otherwise it starts at once.
         if (order == Order.CodeRed)
         {
            // Code Red, tail and dive are dealt with before the AI check, so they do not need the
            // companion AI.
            if (DragonLordMount.CodeRedAsk)
            {
               AskCodeRed(mount);
            }
            else
            {
               StartCodeRed(mount, "shouted");
            }

            return;
         }

         // "/s tail" (same as T on the ground or on its back).
         if (order == Order.Tail)
         {
            string blocked;
            if (mount.RequestTailSweep(0, mount.HasRider ? "shouted by the rider" : "shouted", true, out blocked))
            {
               Debug.Log(Tag + "tail sweep by shout (" + (mount.HasRider ? "riding" : "on foot") + ")");
            }
            else if (blocked != null)
            {
               Say(DisplayName + ": " + blocked);
            }

            return;
         }

         // "/s dive" (same as the middle mouse button on the ground or on its back).
         if (order == Order.Dive)
         {
            string blocked;
            if (mount.RequestDiveBomb(mount.HasRider ? "shouted by the rider" : "shouted", out blocked))
            {
               Debug.Log(Tag + "dive bomb by shout (" + (mount.HasRider ? "riding" : "on foot") + ")");
            }
            else if (blocked != null)
            {
               Say(DisplayName + ": " + blocked);
            }

            return;
         }

         // While a dive bomb is running, "/s stop" and "/s lykiri" cancel it; every other
         // order is ignored.
         if (mount.DiveBombActive)
         {
            if (order == Order.Stop || order == Order.Lykiri)
            {
               if (mount.CancelDiveBomb("shout: " + order))
               {
                  Say(mount.HasRider ? DisplayName + ": the reins are yours" : DisplayName + ": dive called off");
               }
            }
            else
            {
               Say(DisplayName + ": in the middle of a dive");
            }

            return;
         }

         if (!DragonBrain.Enabled || brain == null || combat == null)
         {
            Say(DisplayName + ": the companion AI is switched off");
            return;
         }

         // The remaining orders wait for the summon to finish.
         if (!mount.summonFinished)
         {
            Say(DisplayName + ": still arriving");
            return;
         }

         bool ridden = mount.HasRider;

         // Burn: one strafe run toward the crosshair, right away.
         if (order == Order.Burn)
         {
            // A ridden rampage blocks burn runs; an unridden one is ended to make way for the run.
            if (combat.RampageRidden)
            {
               Say("The dragon does not heed you");
               return;
            }

            if (combat.RampageActive)
            {
               combat.EndRampage("a burn run was shouted");
            }

            string prepareReason;
            float distance;
            if (brain.BeginBurnRun(out prepareReason, out distance))
            {
               Say(DisplayName + ": burning it");
               Debug.Log(Tag + "burn run by shout (" + (ridden ? "riding" : "on foot") + "), the spot " + distance.ToString("F0") + " m away");
            }
            else
            {
               Say(DisplayName + ": " + prepareReason);
            }

            return;
         }

         // Any order but Dracarys ends a running show; Lykiri and stop do nothing more.
         if (brain.ShowActive && order != Order.Dracarys)
         {
            brain.EndShow("shout: " + order);
            if (order == Order.Lykiri || order == Order.Stop)
            {
               return;
            }
         }

         // During a ridden rampage only Lykiri gets through. A repeated "rampage" is dropped
         // without a message.
         if (combat.RampageRidden && order != Order.Lykiri)
         {
            if (order != Order.Rampage)
            {
               Say("The dragon does not heed you");
               ChatLine("The dragon no longer heeds you. Shout \"Lykiri\" to calm it.");
            }

            return;
         }

         // Any order except rampage, lykiri and stop ends an ongoing rampage first.
         if (combat.RampageActive && order != Order.Rampage && order != Order.Lykiri && order != Order.Stop)
         {
            combat.EndRampage("a new order was shouted: " + order);
         }

         switch (order)
         {
            case Order.Follow:
               brain.SetOrder(DragonOrder.Follow);
               Say(ridden
                                  ? DisplayName + ": follow order set - it waits by you when you dismount"
                                  : DisplayName + ": following you");
               break;
            case Order.Sky:
               brain.SetOrder(DragonOrder.Sky);
               Say(ridden
                                  ? DisplayName + ": sky order set - it takes off when you dismount"
                                  : DisplayName + ": taking to the sky");
               break;
            case Order.Land:
               if (ridden)
               {
                  string blocked;
                  if (!mount.RequestRiderLanding("land shout", out blocked))
                  {
                     Say(DisplayName + ": " + blocked);
                     // A refused order returns before the closing roar; only orders that worked
                     // reach the roar below.
                     return;
                  }
               }
               else
               {
                  combat.StandDown("land shout");
                  brain.LandNearPlayer();
                  Say(DisplayName + ": landing beside you");
               }

               break;
            case Order.Stay:
               if (!ridden)
               {
                  combat.StandDown("stay shout");
               }

               brain.SetOrder(DragonOrder.Stay);
               Say(DisplayName + ": staying here");
               break;
            case Order.Attack:
               string refusal = combat.OrderRefusal();
               if (refusal != null)
               {
                  Say(DisplayName + ": " + refusal);
                  return;
               }

               // The creature under the crosshair, else the nearest threat.
               Character crosshairTarget = mount.commands != null ? mount.commands.FindCrosshairCreature() : null;
               string attackResult;
               bool attacking = crosshairTarget != null
                                   ? combat.TryCommandAttack(crosshairTarget, out attackResult)
                                   : combat.TryAttackNearestThreat(out attackResult);
               Say(attacking ? DisplayName + ": attacking " + combat.TargetLabel : DisplayName + ": " + attackResult);
               if (!attacking)
               {
                  return;
               }

               break;
            case Order.Stop:
               if (combat.RampageActive)
               {
                  combat.EndRampage("calmed with a stop shout");
               }
               else if (combat.CurrentTarget != null)
               {
                  string stopped = combat.TargetLabel;
                  combat.CancelAttack();
                  Say(DisplayName + ": attack on " + stopped + " cancelled");
               }
               else
               {
                  // Nothing to stop, so there is no roar and no log.
                  return;
               }

               break;
            case Order.Dracarys:
               if (brain.ShowActive)
               {
                  // Already doing its show.
                  return;
               }

               string showResult;
               if (!brain.BeginShow(out showResult))
               {
                  Say(DisplayName + ": " + showResult);
                  return;
               }

               Say("DRACARYS!");
               ChatLine(ridden
                                  ? "The dragon takes the reins for its show. Any flight key, or \"Lykiri\", gives them back."
                                  : "The dragon shows what it can do. Shout \"Lykiri\" (or stop) to call it off.");
               Debug.Log(Tag + "dracarys: the show (" + (ridden ? "riding" : "on foot") + ")");
               // The cases that return here skip the shared roar and log, because each has its own
               // messages.
               return;
            case Order.Rampage:
               if (combat.RampageActive)
               {
                  return;
               }

               string rampageResult;
               if (!combat.StartRampage(out rampageResult))
               {
                  Say(DisplayName + ": " + rampageResult);
                  return;
               }

               Say("RAMPAGE!");
               ChatLine(combat.RampageRidden
                                  ? "The dragon takes the reins and no longer heeds you. Shout \"Lykiri\" to calm it."
                                  : "The dragon no longer heeds you. Shout \"Lykiri\" to calm it.");
               Debug.Log(Tag + "rampage (" + (ridden ? "riding" : "on foot") + ")");
               return;
            case Order.Lykiri:
               if (!combat.RampageActive)
               {
                  return;
               }

               combat.EndRampage("calmed with Lykiri");
               return;
            default:
               return;
         }

         mount.Roar();
         Debug.Log(Tag + "order by shout: " + order + (ridden ? " (while riding)" : ""));
      }

      // ---- Code Red: the confirmation ----

      // A plain (not shouted) chat line can answer a pending Code Red question too.
      internal static void OnLocalTalk(string raw)
      {
         // Only a pending question counts; other plain chat is ignored here.
         if (!Enabled || string.IsNullOrEmpty(raw) || !AwaitingAnswer)
         {
            return;
         }

         Answer(Normalize(raw));
      }

      // True when the words answered the pending question.
      private static bool Answer(string words)
      {
         // Only exact whole lines count, after normalizing: "yes!" counts, "yes please" does not.
         if (words == "yes" || words == "y" || words == "yes yes" || words == "yeah" ||
             words == "yep" || words == "aye")
         {
            // The question is settled before starting, so a second "yes" cannot start it twice.
            codeRedAsked = -100f;
            DragonLordMount mount = DragonLordMount.Instance;
            if (mount == null)
            {
               return true;
            }

            StartCodeRed(mount, "shouted and confirmed");
            return true;
         }

         if (words == "no" || words == "n" || words == "nope" || words == "cancel" ||
             words == "abort")
         {
            codeRedAsked = -100f;
            Say(DisplayName + ": Code Red called off");
            Debug.Log(Tag + "Code Red not confirmed: the answer was no");
            return true;
         }

         return false;
      }

      private static void StartCodeRed(DragonLordMount mount, string why)
      {
         string problem;
         if (!mount.RequestCodeRed(why, out problem))
         {
            Say(DisplayName + ": " + (problem ?? "can't right now"));
            Debug.Log(Tag + "Code Red (" + why + ") refused: " + (problem ?? "no reason given"));
            return;
         }

         Say(DisplayName + ": CODE RED");
         Debug.Log(Tag + "Code Red (" + why + ")");
      }

      // The dragon refuses on its own when it cannot, otherwise it asks once and waits for a yes.
      private static void AskCodeRed(DragonLordMount mount)
      {
         string problem;
         if (!mount.CodeRedPossible(out problem))
         {
            codeRedAsked = -100f;
            Say(DisplayName + ": " + (problem ?? "can't right now"));
            return;
         }

         // The time of the ask opens the 15-second window that AwaitingAnswer checks.
         codeRedAsked = Time.time;
         Say(DisplayName + ": CODE RED? Shout YES to confirm");
         ChatLine(DisplayName + ": Code Red where you are looking? Nothing within");
         ChatLine((DragonLordMount.DiveBlastOf(true)).ToString("F0") + " m of it is left standing, and the crater stays for good.");
         ChatLine("Shout yes (or y) within " + CodeRedAnswerSeconds.ToString("F0") +
                  " seconds. No, or another order, calls it off.");
         Debug.Log(Tag + "Code Red asked for: waiting for a yes");
      }
   }

   // ---- the chat line ----

   // SendText: shouts are taken as orders, other chat lines can answer a pending question.
   [HarmonyPatch(typeof(Chat), "SendText", typeof(Talker.Type), typeof(string))]
   internal static class DragonShout_Chat_SendText_Patch
   {
      private static void Postfix(Talker.Type type, string text)
      {
         try
         {
            // Every chat type that is not a shout can only answer a pending question, never give
            // an order.
            if (type != Talker.Type.Shout)
            {
               DragonShouts.OnLocalTalk(text);
               return;
            }

            DragonShouts.OnLocalShout(text);
         }
         catch (Exception ex)
         {
            DragonCombat.ReportError("Shout", "Chat.SendText patch", ex);
         }
      }
   }

   // ---- keeping a renamed dragon's name ----

   [HarmonyPatch(typeof(Tameable), "SetText", typeof(string))]
   internal static class DragonShout_Tameable_SetText_Patch
   {
      private static void Postfix(Tameable __instance, string text)
      {
         try
         {
            if (__instance != null && DragonLordPlugin.currentMount != null &&
                __instance.gameObject == DragonLordPlugin.currentMount)
            {
               DragonShouts.SetName(text);
            }
         }
         catch (Exception ex)
         {
            DragonCombat.ReportError("Shout", "Tameable.SetText patch", ex);
         }
      }
   }
}
