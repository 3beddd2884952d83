// Stand-in of the game's main classes (DNA.CastleMinerZ) and of its start, which plays the part of
// the game with ModLoader: it loads the mods of <game folder>/!Mods, runs a few frames with the
// keys a run names held on one frame, and stops the mods at shutdown.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using DNA.CastleMinerZ.AI;
using DNA.CastleMinerZ.Net;
using DNA.CastleMinerZ.Terrain;
using DNA.CastleMinerZ.UI;
using DNA.Drawing;
using DNA.IO;
using DNA.Net;
using DNA.Net.GamerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using NI = System.Runtime.CompilerServices.MethodImplAttribute;

namespace DNA.CastleMinerZ
{
    public class GlobalSettings
    {
        /// <summary>The folder of user.settings and the saves; the run chooses it.</summary>
        public static string AppDataDirectory;

        public bool FullScreen;
        public bool AskForFacebook = true;
        public Size ScreenSize = new Size(1280, 720);
        public int TextureQualityLevel = 1;

        public static string GetAppDataDirectory() =>
            AppDataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CastleMinerZ");

        private static string FilePath => Path.Combine(GetAppDataDirectory(), "user.settings");

        [NI(MethodImplOptions.NoInlining)]
        public void Load() { if (File.Exists(FilePath)) JsonConvert.PopulateObject(File.ReadAllText(FilePath), this); }

        [NI(MethodImplOptions.NoInlining)]
        public void Save()
        {
            Directory.CreateDirectory(GetAppDataDirectory());
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this));
        }
    }

    public class CastleMinerZPlayerStats
    {
        public string GamerTag = "";
        public int DrawDistance = 1;
        public int GamesPlayed;

        public void Load(BinaryReader reader)
        {
            GamerTag = reader.ReadString();
            DrawDistance = reader.ReadInt32();
            GamesPlayed = reader.ReadInt32();
        }

        public void Save(BinaryWriter writer)
        {
            writer.Write(GamerTag);
            writer.Write(DrawDistance);
            writer.Write(GamesPlayed);
        }
    }

    public class CastleMinerZGame
    {
        public static CastleMinerZGame Instance;

        public GlobalSettings Settings = new GlobalSettings();
        public CastleMinerZPlayerStats PlayerStats;
        public SaveDevice SaveDevice = new SaveDevice(GlobalSettings.GetAppDataDirectory());
        public NetworkSession CurrentNetworkSession;
        public LocalNetworkGamer MyNetworkGamer;
        public BlockTerrain _terrain = new BlockTerrain();
        public EnemyManager Enemies = new EnemyManager();
        public InGameHUD HUD = new InGameHUD();
        public FrontEndScreen FrontEnd = new FrontEndScreen();
        public object GameScreen;
        public bool IsFullScreen, IsActive = true, ExitRequested;
        private object _waitForWorldInfo;

        public CastleMinerZGame() { Instance = this; }

        public void Exit() { ExitRequested = true; }

        [NI(MethodImplOptions.NoInlining)]
        public void LoadPlayerData()
        {
            var stats = new CastleMinerZPlayerStats();
            SaveDevice.Load("stats.sav", s => stats.Load(new BinaryReader(s)));
            PlayerStats = stats;
        }

        [NI(MethodImplOptions.NoInlining)]
        public void SavePlayerStats(CastleMinerZPlayerStats playerStats)
        {
            SaveDevice.Save("stats.sav", s => playerStats.Save(new BinaryWriter(s)));
        }

        /// <summary>Joins a session of its own, with the signed-in gamer as the local gamer.</summary>
        public void HostGame(SignedInGamer gamer)
        {
            CurrentNetworkSession = new NetworkSession();
            MyNetworkGamer = new LocalNetworkGamer { Gamertag = gamer.Gamertag, Id = 1, Session = CurrentNetworkSession };
            CurrentNetworkSession.LocalGamers.Add(MyNetworkGamer);
            GameScreen = new object();
            _waitForWorldInfo = new object();
        }

        public void LeaveGame()
        {
            CurrentNetworkSession?.Dispose();
            CurrentNetworkSession = null;
        }

        public void EndGame(bool saveData)
        {
            if (saveData && PlayerStats != null) SavePlayerStats(PlayerStats);
            LeaveGame();
            GameScreen = null;
        }

        [NI(MethodImplOptions.NoInlining)]
        private void _processKickMessage(Message message, LocalNetworkGamer sender)
        {
            var kick = (KickMessage)message;
            if (MyNetworkGamer == null || kick.PlayerID != MyNetworkGamer.Id) return;
            EndGame(true);
            FrontEnd.ShowUIDialog("Session Ended", kick.Banned ? "You have been banned." : "You have been kicked.", false);
        }

        [NI(MethodImplOptions.NoInlining)]
        public void OnSessionEnded(NetworkSessionEndReason reason)
        {
            EndGame(true);
            FrontEnd.ShowUIDialog("Session Ended", "The session ended: " + reason + ".", false);
        }

        /// <summary>One frame: the session, then every message waiting for the local gamer.</summary>
        [NI(MethodImplOptions.NoInlining)]
        protected virtual void Update(GameTime gameTime)
        {
            CurrentNetworkSession?.Update();
            var buffer = new byte[1024];
            int n;
            while (MyNetworkGamer != null && (n = MyNetworkGamer.ReceiveData(buffer, out NetworkGamer sender)) > 0)
            {
                var msg = Message.Read(new BinaryReader(new MemoryStream(buffer, 0, n)));
                if (msg is KickMessage) _processKickMessage(msg, MyNetworkGamer);
                else Enemies.HandleMessage((CastleMinerZMessage)msg);
            }
        }

        public void Tick(GameTime gameTime) { Update(gameTime); }
    }

    public static class Program
    {
        /// <summary>args: the game folder (default: the current one), then the keys held on frame 3, comma-separated.</summary>
        [STAThread]
        [NI(MethodImplOptions.NoInlining)]
        public static void Main(string[] args)
        {
            string dir = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
            string mods = Path.Combine(dir, "!Mods");
            GlobalSettings.AppDataDirectory = Path.Combine(dir, "AppData");
            ModLoader.LogSystem.LogDirectory = Path.Combine(mods, "Logs");
            var held = args.Length > 1 ? Array.ConvertAll(args[1].Split(','), k => (Keys)Enum.Parse(typeof(Keys), k)) : new Keys[0];
            Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CastleMinerZ.Player.dll"));

            var game = new CastleMinerZGame();
            ModLoader.Loader.LoadAll(mods);
            Console.WriteLine("Loaded " + ModLoader.Loader.Mods.Count + " mod(s).");

            game.Settings.Load();
            game.Settings.Save();
            var gamer = new SignedInGamer { Gamertag = Environment.UserName };
            DNA.Drawing.UI.Screen.CurrentGamer = gamer;
            game.LoadPlayerData();
            Activator.CreateInstance(Type.GetType("DNA.CastleMinerZ.Player, CastleMinerZ.Player", true), gamer);
            game.HostGame(gamer);
            game._terrain.IsReady = true;

            var device = new GraphicsDevice();
            var batch = new SpriteBatch(device);
            var time = new GameTime();
            for (int frame = 0; frame < 6 && !game.ExitRequested; frame++)
            {
                Keyboard.SetState(frame == 3 ? new KeyboardState(held) : new KeyboardState());
                time.TotalGameTime += time.ElapsedGameTime;
                game.Tick(time);
                game.HUD.Input(time);
                batch.Begin();
                game.HUD.Draw(device, batch, time);
                batch.End();
                game._terrain.Draw(device, time, Matrix.Identity, Matrix.Identity);
            }
            game.SavePlayerStats(game.PlayerStats);
            ModLoader.Loader.StopAll();
            Console.WriteLine("Game closed after " + time.TotalGameTime.TotalMilliseconds + " ms of frames.");
        }
    }
}
