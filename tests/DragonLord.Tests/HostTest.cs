using System;
using System.IO;
using DragonLordHost;
using Xunit;

// The stand-ins hold global state (the engine's objects, Harmony patches): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DragonLord.Tests
{
    /// <summary>Each test starts the example host on a fresh config folder, as `dotnet run --project host` does,
    /// and reads what it prints.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string ConfigPath;
        protected HostSession Session;
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter savedOut;

        protected HostTest()
        {
            ConfigPath = Path.Combine(Path.GetTempPath(), "dragonlord-tests", Guid.NewGuid().ToString("N"));
            savedOut = System.Console.Out;
            System.Console.SetOut(output);
            Session = HostSession.Start(ConfigPath);
        }

        /// <summary>Everything printed so far.</summary>
        protected string Printed => output.ToString();

        protected void Run(params string[] lines)
        {
            foreach (string line in lines)
            {
                Session.Run(line);
            }
        }

        /// <summary>Ends the game, changes entries of the main .cfg file ("Section.Key=value") and starts again.</summary>
        protected void Restart(params string[] settings)
        {
            Session.End();
            string path = Path.Combine(ConfigPath, "com.bellarex.dragonlord.cfg");
            string[] lines = File.ReadAllLines(path);
            foreach (string setting in settings)
            {
                string name = setting.Substring(0, setting.IndexOf('='));
                string section = "[" + name.Substring(0, name.LastIndexOf('.')) + "]";
                string key = name.Substring(name.LastIndexOf('.') + 1);
                bool inSection = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith("["))
                    {
                        inSection = lines[i].Trim() == section;
                    }
                    else if (inSection && lines[i].StartsWith(key + " ="))
                    {
                        lines[i] = key + " = " + setting.Substring(setting.IndexOf('=') + 1);
                    }
                }
            }
            File.WriteAllLines(path, lines);
            Session = HostSession.Start(ConfigPath);
        }

        /// <summary>Summons the dragon by shout and waits until it has landed.</summary>
        protected void Summon()
        {
            Run("say /s dragon", "wait 12");
            Assert.Contains("Summon: descent complete, transitioning to Grounded", Printed);
        }

        public void Dispose()
        {
            // The window's open flag is the plug-in's own static state, which outlives the game in one process.
            if (DragonLordGUI.IsOpen)
            {
                DragonLordGUI.Instance?.Toggle();
            }
            Session.End();
            System.Console.SetOut(savedOut);
            try
            {
                Directory.Delete(ConfigPath, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
