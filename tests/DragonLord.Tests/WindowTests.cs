/*
 * Drives the plug-in's tuning window through the example host's simulated keys and clicks, then
 * checks printed lines, the mount and breath statics, and the flame tuning file in the test's
 * config folder. Each test inherits a running session from HostTest; Restart ends it, edits the
 * main .cfg and starts a new one on the same folder, so files written earlier are read back.
 * SummonAndOpen records the mount's thrust before any click, and the explicit Dispose puts that
 * value back and closes the window before the base Dispose ends the session and deletes the
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace DragonLord.Tests
{
    /// <summary>The tuning window (J25), the flame tuning file (J26) and the diagnostics (J31).</summary>
    public class WindowTests : HostTest, IDisposable
    {
        /// <summary>
        /// Lives beside the main .cfg in ConfigPath and is written by the window, not by Restart.
        /// </summary>
        private const string FlameFile = "com.bellarex.dragonlord.flame.cfg";
        /// <summary>
        /// Compared character for character against the label the window draws when no dragon
        /// exists.
        /// </summary>
        private const string NoDragonHint = "No dragon summoned. Shout /s dragon in chat to summon it first.";
        /// <summary>
        /// NaN means no summon happened, so Dispose leaves the mount's thrust alone.
        /// </summary>
        private float thrustBefore = float.NaN;

        /// <summary>
        /// Runs after the base constructor has already started the session, so the flag it checks
        /// may come from an earlier test.
        /// </summary>
        public WindowTests()
        {
            // The window flag is a static of the process: a test before this one may have left it open.
            if (DragonLordGUI.IsOpen)
            {
                DragonLordGUI.Instance.Toggle();
            }
        }

        /// <summary>Ctrl+Shift+Y, as the player presses it.</summary>
        private void ToggleWindow()
        {
            // Both modifiers go down before Y is tapped and come up in reverse order, so the chord
            // is complete on the frame Y arrives.
            Run("press LeftControl", "press LeftShift", "tap Y", "release LeftShift", "release LeftControl");
        }

        /// <summary>
        /// Each click is a separate host command, so repeated step buttons apply once per call.
        /// </summary>
        private void Click(string text, int times = 1)
        {
            for (int i = 0; i < times; i++)
            {
                Run("click " + text);
            }
        }

        /// <summary>
        /// Reads the file on every access, so a check after closing the window sees what the close
        /// wrote.
        /// </summary>
        private string[] FlameFileLines => File.ReadAllLines(Path.Combine(ConfigPath, FlameFile));

        /// <summary>
        /// Read fresh each time; the camera test compares two reads taken before and after waits.
        /// </summary>
        private static Vector3 Camera => GameCamera.instance.transform.position;

        /// <summary>What was printed from this point on.</summary>
        private string PrintedSince(int mark) => Printed.Substring(mark);

        // The window flag and the mount values the window carries to the next summon are statics of the
        // process: leave them as found, so the tests that run after these do not start with them.
        void IDisposable.Dispose()
        {
            // xUnit calls this interface method; it restores the statics first and then hands over
            // to the base Dispose.
            if (DragonLordGUI.IsOpen)
            {
                DragonLordGUI.Instance?.Toggle();
            }
            // Skips the restore if no summon happened or the mount is already gone.
            if (!float.IsNaN(thrustBefore) && DragonLordMount.Instance != null)
            {
                DragonLordMount.Instance.thrustSpeed = thrustBefore;
            }
            // Resolves to HostTest's public Dispose, which ends the session and removes the config
            // folder.
            Dispose();
        }

        private DragonLordMount SummonAndOpen()
        {
            Summon();
            // Taken before the window opens, so Dispose restores the value the summon produced
            // rather than a clicked one.
            thrustBefore = DragonLordMount.Instance.thrustSpeed;
            ToggleWindow();
            Assert.True(DragonLordGUI.IsOpen);
            return DragonLordMount.Instance;
        }

        // ---- J25: the window ----

        [Fact]
        public void WindowOpensWithTheHintAndEscapeOrItsXClosesIt()
        {
            ToggleWindow();
            Run("screen");
            Assert.Contains("[Screen] Label: DragonLord Adjustments", Printed);
            Assert.Contains("[Screen] Label: " + NoDragonHint, Printed);
            Run("tap Escape");
            Assert.False(DragonLordGUI.IsOpen);
            // Closing stops the window from drawing, so the recorder holds no controls.
            Assert.Empty(GUIRecorder.Controls);

            ToggleWindow();
            Assert.True(DragonLordGUI.IsOpen);
            Click("X");
            Assert.False(DragonLordGUI.IsOpen);
        }

        [Fact]
        public void WhileTheWindowIsOpenCameraPlayerAndSummonKeyAreHeld()
        {
            // Binds summoning to J, so a tap of J would summon if the open window let it through.
            Restart("Controls.SummonKey=J");
            Vector3 start = Session.Player.transform.position;
            ToggleWindow();
            Run("hold W 1", "tap J", "wait 1");
            // A one-second W hold would move the player; staying within 0.01 shows movement is
            // held.
            Assert.True(Vector3.Distance(start, Session.Player.transform.position) < 0.01f);
            Assert.Null(DragonLordPlugin.currentMount);

            // The camera no longer follows the player.
            Vector3 camera = Camera;
            // Moves the player directly, past the input, to see whether the camera tracks it.
            Session.Player.transform.position = start + new Vector3(6f, 0f, 0f);
            Run("wait 0.5");
            Assert.Equal(camera, Camera);

            Run("tap Escape", "wait 0.5");
            // Once the window closes the camera catches up with most of the 6-unit move.
            Assert.True(Camera.x > camera.x + 5f);
            Run("hold W 1");
            Assert.True(Session.Player.transform.position.z > start.z + 1f);
        }

        [Fact]
        public void WindowControlsChangeWhatTheyName()
        {
            DragonLordMount mount = SummonAndOpen();
            float thrust = mount.thrustSpeed;
            Click("Flight Speed > ++");
            // One ++ adds 5 and clamps at 80, e.g. a thrust of 78 becomes 80.
            Assert.Equal(Mathf.Min(thrust + 5f, 80f), mount.thrustSpeed);

            Click("Guard: attack threats on its own");
            // The guard toggle writes the main .cfg at once, not on closing.
            Assert.Contains("AutoEngage = false", File.ReadAllText(Path.Combine(ConfigPath, "com.bellarex.dragonlord.cfg")));

            Click("Sky");
            Assert.Equal(DragonOrder.Sky, mount.brain.Order);
            Click("Stay");
            Assert.Equal(DragonOrder.Stay, mount.brain.Order);
            // From Stay, this button switches the order to Follow, as the logged line shows.
            Click("Land by me");
            Assert.Contains("[DragonLord][Brain] come here: order Stay -> Follow", Printed);
            Click("Sky");
            Click("Follow");
            Assert.Equal(DragonOrder.Follow, mount.brain.Order);

            Click("Lava");
            // The preset stores HDR values above 1 in the static start colour.
            Assert.Equal(new Color(3f, 0.99f, 0f, 1f), DragonBreath.flameAStart);
            // The flame effect takes the colours when it runs: the test stream shows them.
            Click("Hold test stream (visual only, no damage)");
            Run("wait 0.3");
            Click("Log diagnostics");
            // The gradient the running effect holds differs from the stored start colour, so this
            // line shows the colours reached the effect.
            Assert.Contains("custom2=Color Gradient {(2.00,0.11,0.00,1.00)", Printed);

            Click("Log All Values to Console");
            Assert.Contains("[DragonLord] ═══ CURRENT VALUES ═══", Printed);
            Assert.Contains("[Center] Values logged to BepInEx console", Printed);
        }

        [Fact]
        public void StepButtonsStayInsideTheRowRange()
        {
            DragonLordMount mount = SummonAndOpen();
            // Sixteen clicks pass the end of the range from the starting value, so the value stops
            // at the bound of 10 and, below, of 80.
            Click("Flight Speed > --", 16);
            Assert.Equal(10f, mount.thrustSpeed);
            Click("Flight Speed > ++", 16);
            Assert.Equal(80f, mount.thrustSpeed);
        }

        [Fact]
        public void MountValuesCarryOverToTheNextSummon()
        {
            DragonLordMount mount = SummonAndOpen();
            Click("Flight Speed > ++");
            float thrust = mount.thrustSpeed;
            // Escape closes the window first; the wait gives the dragon time to leave and clear
            // the current mount.
            Run("tap Escape", "say /s dragon leave", "wait 3");
            Assert.Null(DragonLordPlugin.currentMount);

            // Marks the output so only lines from the second summon count.
            int mark = Printed.Length;
            Run("say /s dragon", "wait 12");
            // The second summon reapplies the values set in the window before the dismiss.
            Assert.Contains("Applied saved GUI values from previous summon", PrintedSince(mark));
            Assert.Equal(thrust, DragonLordMount.Instance.thrustSpeed);
        }

        // ---- J26: the flame tuning file ----

        [Fact]
        public void FlameTuningIsKeptInItsFileAndResetRestoresTheDefaults()
        {
            // The first session already read the file at startup and wrote it with the defaults.
            Assert.Contains("[DragonLord][Breath] flame tuning read from " + FlameFile + " (63 values; delete the file to restore the defaults)", Printed);
            Assert.Contains("Range = 60", FlameFileLines);
            SummonAndOpen();
            Click("Range (m) > ++");
            Run("tap Escape");
            // Values are saved when the window closes; one ++ moves the range from 60 to 65.
            Assert.Contains("Range = 65", FlameFileLines);

            // The next run of the game reads the value back.
            Restart();
            // The new session reads the saved 65 back from the file.
            Assert.Equal(65f, DragonBreath.baseRange);
            SummonAndOpen();
            Click("Reset flame tuning");
            // Reset changes the static at once; the file only changes on the following close.
            Assert.Equal(60f, DragonBreath.baseRange);
            Run("tap Escape");
            Assert.Contains("Range = 60", FlameFileLines);
        }

        [Fact]
        public void ClosingTheWindowWritesOnlyChangedFlameValues()
        {
            SummonAndOpen();
            Run("tap Escape");
            // Closing with nothing changed writes nothing.
            Assert.DoesNotContain("flame tuning saved", Printed);

            ToggleWindow();
            Click("Range (m) > ++");
            Click("Fire dmg / s > +");
            Run("tap Escape");
            // Two edits: Range 60 to 65 and fire damage 1400 to 1420, each counted once.
            Assert.Contains("[DragonLord][Breath] flame tuning saved to " + FlameFile + " (2 value(s) changed)", Printed);
            Assert.Contains("FireDamagePerSecond = 1420", FlameFileLines);
            Assert.Contains("Range = 65", FlameFileLines);
        }

        [Fact]
        public void AnOlderFlameFileIsBroughtUpToTheCurrentDefaults()
        {
            string path = Path.Combine(ConfigPath, FlameFile);
            // Version 4: values still at an older default move, a value the player chose stays, and
            // blocks for versions below 4 do not run (1.5 was the old density only before version 4).
            File.WriteAllText(path, "[Flame Tuning]\n\nTuningVersion = 4\nFireDamagePerSecond = 400\nRange = 26\nConeHalfAngle = 12\nFlameDensity = 1.5\n");
            Restart();
            // Fire damage 400 and range 26 were old defaults and move to 1400 and 60; the cone
            // angle of 12 and the density of 1.5 stay.
            Assert.Contains("[DragonLord][Breath] flame tuning file brought up to defaults version 8 (was 4): 2 value(s) that were still at an old default were updated", Printed);
            string[] text = FlameFileLines;
            Assert.Contains("TuningVersion = 8", text);
            Assert.Contains("FireDamagePerSecond = 1400", text);
            Assert.Contains("Range = 60", text);
            Assert.Contains("ConeHalfAngle = 12", text);
            Assert.Contains("FlameDensity = 1.5", text);

            // Only a version 6 file turns the focused jet off; a version 7 file keeps it.
            File.WriteAllText(path, "[Flame Tuning]\n\nTuningVersion = 6\nJetFocus = true\nJetSwell = 4\n");
            Restart();
            // A version 6 file gets two changes: JetFocus to false and JetSwell from 4 to 3.
            Assert.Contains("(was 6): 2 value(s)", Printed);
            Assert.False(DragonBreath.jetFocus);
            Assert.Equal(3f, DragonBreath.jetSwell);
            File.WriteAllText(path, "[Flame Tuning]\n\nTuningVersion = 7\nJetFocus = true\nJetSwell = 4\n");
            Restart();
            // A version 7 file gets no changes, so JetFocus stays true.
            Assert.Contains("(was 7): 0 value(s)", Printed);
            Assert.True(DragonBreath.jetFocus);
        }

        // ---- J31: diagnostics ----

        [Fact]
        public void DiagnosticsWriteTheirDumpsWatchesAndButtonLines()
        {
            // A game process loads the plug-in once and its preflight runs once; the tests load it
            // again for every session, so the flag is put back as a new process has it.
            typeof(DragonDiagnostics).GetField("preflightScheduled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // With the flag cleared, this new session schedules the preflight again with
            // diagnostics on.
            Restart("General.DiagnosticsEnabled=true");
            // A game version without one of the prefabs the mod uses.
            UnityEngine.Object.DestroyImmediate(ZNetScene.instance.GetPrefab("sfx_fader_taunt"));
            // Long enough for the scheduled preflight to print its environment dump and prefab
            // checks.
            Run("wait 5.5");
            Assert.Contains("[DragonLord][Diag] ENV#", Printed);
            Assert.Contains("prefab-check sfx_fader_taunt found=False !!MISSING (ZNetScene.GetPrefab returned null)", Printed);
            Assert.Contains("prefab-check fx_fader_firebreath found=True", Printed);
            Assert.Contains("[DragonLord][Diag] QUAT-WATCH installed", Printed);

            Summon();
            Assert.Contains("[DragonLord] ============ V3 SPAWN DIAGNOSTICS ============", Printed);
            Assert.Contains("[DragonLord][Diag] LIFECYCLE dragon appeared uid=", Printed);

            // Game code hands the engine a rotation that is not unit length.
            Session.Player.transform.rotation = new Quaternion(0f, 0f, 0f, 0f);
            // Gives the watch time to catch the zero rotation and print a sample.
            Run("wait 0.6");
            string sample = Printed.Split('\n').First(l => l.Contains("[DragonLord][Diag] QUAT-ERROR sample"));
            // The sample carries the call stack, which includes this test method's name.
            Assert.Contains(nameof(DiagnosticsWriteTheirDumpsWatchesAndButtonLines), sample);

            ToggleWindow();
            Click("Dump Dragon State");
            Assert.Contains("[DragonLord][Diag] STATE#", Printed);
            Click("Dump Prefab");
            Assert.Contains("[DragonLord][Diag] PREFAB#", Printed);
            // Marks the output so the MISSING check counts only what this button prints.
            int mark = Printed.Length;
            Click("Dump Environment + Prefab Check");
            Assert.Contains("!!MISSING", PrintedSince(mark));
            Click("Re-arm Quaternion Watch");
            Assert.Contains("[DragonLord][Diag] QUAT-WATCH re-armed (errors seen so far: ", Printed);
            Click("Threat Report (log)");
            Assert.Contains("[DragonLord][Combat] threat report: ", Printed);
            Click("Flight Telemetry (logs to BepInEx)");
            // The telemetry button sets the mount's flag, which the test reads directly.
            Assert.True(DragonLordMount.Instance.flightTelemetry);
            Run("tap Escape");

            Run("say /s dragon leave", "wait 3");
            // Dismissing through chat logs the lifecycle line for removal by the mod.
            Assert.Contains("[DragonLord][Diag] LIFECYCLE dragon gone, removed by the mod (dismiss, respawn or logout)", Printed);
        }
    }
}
