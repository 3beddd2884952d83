/*
 * Tests the Harmony patches of ModLoaderExt against the CastleMinerZ game types loaded in the test
 * process. GameFixture starts the mod once per test run, and every test constructor makes a new
 * game with fresh AppData and Logs folders. Tests that write MLEConfig restart the mods so that
 * the new config is read. The checks read ModLoader.log and Caught_Exceptions.log to see what the
 * patches reported, swallowed or passed on.
 */
using System;
using System.IO;
using System.Linq;
using DNA;
using DNA.CastleMinerZ;
using DNA.CastleMinerZ.Terrain;
using DNA.Net.GamerServices;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ModLoaderExt;
using Xunit;

// Mono's WinForms is not safe with several UI threads, and the game stand-in's statics are shared: run tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenderDistancePlus
{
    /// <summary>
    /// The stats test switches snapping on by setting this table and off again by setting it back
    /// to null.
    /// </summary>
    public class GamePatches { public static class RenderSettingSnapper { public static int[] RenderSettingByStep; } }
}

namespace Tests
{
    /// <summary>The game stand-in with ModLoaderExt started by the loader, shared by the tests that patch the game.</summary>
    public sealed class GameFixture
    {
        /// <summary>
        /// Dir and Game are replaced by every NewGame call; StartLog keeps the first start's
        /// ModLoader.log.
        /// </summary>
        public string Dir;
        public CastleMinerZGame Game;
        public readonly string StartLog;

        public GameFixture()
        {
            // NewGame runs first so that the log and AppData folders point at temp paths before
            // the loader writes anything.
            NewGame();
            // CastleMinerZ.Player.dll is loaded before the mods start, so its Player type exists
            // when patching runs; the profile-callback test depends on that type.
            System.Reflection.Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(new Uri(typeof(CastleMinerZGame).Assembly.CodeBase).LocalPath), "CastleMinerZ.Player.dll"));
            // Without a config file, the first start uses the defaults.
            File.Delete(MLEConfig.ConfigPath);
            ModLoader.Loader.Start(typeof(ModStart).Assembly);
            // The log is read now because later NewGame calls move LogDirectory to new folders.
            StartLog = Log();
        }

        public static void RestartMods()
        {
            // StopAll removes the patches and Start applies them again, reading MLEConfig afresh.
            ModLoader.Loader.StopAll();
            ModLoader.Loader.Start(typeof(ModStart).Assembly);
        }

        /// <summary>A new game with its own save and log folders.</summary>
        public CastleMinerZGame NewGame()
        {
            Dir = Path.Combine(Path.GetTempPath(), "cmz-tests-" + Guid.NewGuid().ToString("N"));
            GlobalSettings.AppDataDirectory = Path.Combine(Dir, "AppData");
            ModLoader.LogSystem.LogDirectory = Path.Combine(Dir, "Logs");
            Game = new CastleMinerZGame();
            DNA.Drawing.UI.Screen.CurrentGamer = new SignedInGamer { Gamertag = "Current" };
            // The signed-in gamer "Current" hosts the game; the stats test expects this gamertag
            // after loading.
            Game.HostGame(DNA.Drawing.UI.Screen.CurrentGamer);
            return Game;
        }

        public string Log(string file = "ModLoader.log")
        {
            var p = Path.Combine(ModLoader.LogSystem.LogDirectory, file);
            // A missing file gives an empty string, so Contains asserts fail with a message
            // instead of throwing.
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    [Collection("Game")]
    public class ModLoaderExtTests
    {
        private readonly GameFixture _f;
        private readonly GameTime _t = new GameTime();
        /// <summary>
        /// Each test gets a new game and folders while sharing the one started loader.
        /// </summary>
        public ModLoaderExtTests(GameFixture f) { _f = f; _f.NewGame(); }

        /// <summary>
        /// Occurrences are counted as pieces minus one: "a x b x" split on "x" gives 3 pieces, so
        /// the count is 2.
        /// </summary>
        private static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

        [Fact]
        public void PatchSummaryLeavesSilentClassesOutAndStopUnpatches()
        {
            string log = _f.StartLog;
            // The start summary counts 21 patched and 0 failed, and lists Update with 2 postfixes,
            // but has no MakeFace or RecieveData lines.
            Assert.Contains("Patching complete. Success=21, Failed=0", log);
            Assert.Contains("Patched method: DNA.CastleMinerZ.CastleMinerZGame.Update(GameTime) [Prefixes=0] [Postfixes=2]", log);
            Assert.DoesNotContain("Patched method: DNA.CastleMinerZ.Terrain.RenderChunk.MakeFace", log);
            Assert.DoesNotContain("RecieveData", log);

            var makeFace = AccessTools.Method(typeof(RenderChunk), nameof(RenderChunk.MakeFace));
            ModLoader.Loader.StopAll();
            // A null patch info counts as no owners; the finally re-applies the patches so that
            // later tests still run patched even if the assert fails.
            try { Assert.DoesNotContain(Harmony.GetPatchInfo(makeFace)?.Owners ?? Enumerable.Empty<string>(), o => o.Contains("ModLoaderExt")); }
            finally { ModLoader.Loader.Start(typeof(ModStart).Assembly); }
            Assert.Contains("Unpatching all (castleminerz.mods.ModLoaderExt.patches)", _f.Log());
        }

        [Fact]
        public void ReloadHotkeyFromConfigFiresOnPressEdgeOnly()
        {
            File.WriteAllText(MLEConfig.ConfigPath, "ReloadHotkey=Ctrl+F5\n");
            GameFixture.RestartMods();
            // The frames are: nothing, Ctrl+Shift+R, F5 alone, RightCtrl+F5 (fires), the same keys
            // held (no repeat), release, LeftCtrl+Alt+F5 (fires). That gives 2 reloads; either
            // Ctrl key counts, and the extra Alt does not block it.
            Keys[][] frames = { new Keys[0], new[] { Keys.LeftControl, Keys.LeftShift, Keys.R }, new[] { Keys.F5 },
                new[] { Keys.RightControl, Keys.F5 }, new[] { Keys.RightControl, Keys.F5 }, new Keys[0], new[] { Keys.LeftControl, Keys.LeftAlt, Keys.F5 } };
            foreach (var keys in frames) { Keyboard.SetState(new KeyboardState(keys)); _f.Game.HUD.Input(_t); }
            Assert.Equal(2, Count(_f.Log(), "Config hot-reloaded"));
        }

        [Fact]
        public void CrashReportIsTappedAndSuppressedBySettingAndMainFinalizerSwallows()
        {
            string crash = Path.Combine(GlobalSettings.GetAppDataDirectory(), "crash.txt");
            File.Delete(crash);
            File.WriteAllText(MLEConfig.ConfigPath, "SuppressUpstreamCrashReporting=true\n");
            GameFixture.RestartMods();
            // With suppression on, the crash is still logged, but no crash.txt is written and the
            // game does not exit.
            DNA.Text.BacktraceIssueReporter.ReportCrash(new InvalidTimeZoneException("tapped one"));
            Assert.False(File.Exists(crash) || _f.Game.ExitRequested);
            File.WriteAllText(MLEConfig.ConfigPath, "SuppressUpstreamCrashReporting=false\n");
            GameFixture.RestartMods();
            // With suppression off, the upstream report runs, writing crash.txt and requesting
            // exit.
            DNA.Text.BacktraceIssueReporter.ReportCrash(new InvalidTimeZoneException("reported one"));
            Assert.True(File.Exists(crash) && _f.Game.ExitRequested);
            string caught = _f.Log("Caught_Exceptions.log");
            Assert.Contains("tapped one", caught);
            Assert.Contains("reported one", caught);

            string logs = ModLoader.LogSystem.LogDirectory, appData = GlobalSettings.AppDataDirectory;
            string noMods = Path.Combine(_f.Dir, "no-mods");
            // Main is given a folder that does not exist; it changes the log and AppData paths, so
            // the finally restores them. The DirectoryNotFoundException ends up in that folder's
            // !Mods/Logs instead of escaping.
            try { DNA.CastleMinerZ.Program.Main(new[] { noMods }); }
            finally { ModLoader.LogSystem.LogDirectory = logs; GlobalSettings.AppDataDirectory = appData; }
            Assert.Contains("DirectoryNotFoundException", File.ReadAllText(Path.Combine(noMods, "!Mods", "Logs", "Caught_Exceptions.log")));
        }

        [Fact]
        public void UserSettingsLoadRecoversQuarantinesAndRecreates()
        {
            string dir = GlobalSettings.GetAppDataDirectory(), path = Path.Combine(dir, "user.settings");
            var s = new GlobalSettings { TextureQualityLevel = 3, ScreenSize = new DNA.Drawing.Size(1920, 1080) };
            s.Save();
            // Save writes a .bak copy with the same content as the main file.
            Assert.Equal(File.ReadAllText(path), File.ReadAllText(path + ".bak"));

            // With the main file corrupted, Load takes 3 and 1920 from the .bak file. It then
            // moves the bad file to a user.settings.bad_* name and rewrites the main file with the
            // recovered values.
            File.WriteAllText(path, "{ not json");
            var loaded = new GlobalSettings();
            loaded.Load();
            Assert.Equal(3, loaded.TextureQualityLevel);
            Assert.Equal(1920, loaded.ScreenSize.Width);
            Assert.Single(Directory.GetFiles(dir, "user.settings.bad_*"));
            Assert.Contains("\"TextureQualityLevel\": 3", File.ReadAllText(path));

            // With an empty file and no backup, Load replaces the preset 7 and 9000 with the
            // defaults 1 and 1280 and creates a new .bak.
            File.WriteAllText(path, "");
            File.Delete(path + ".bak");
            var fresh = new GlobalSettings { TextureQualityLevel = 7, ScreenSize = new DNA.Drawing.Size(9000, 1000) };
            fresh.Load();
            Assert.Equal(1, fresh.TextureQualityLevel);
            Assert.Equal(1280, fresh.ScreenSize.Width);
            Assert.True(File.Exists(path + ".bak"));
        }

        [Fact]
        public void PlayerStatsKeepProgressOnGamertagMismatchAndClampOrSnapDrawDistance()
        {
            var game = _f.Game;
            game.SaveDevice.Save("stats.sav", st => new CastleMinerZPlayerStats { GamerTag = "Old", DrawDistance = 9, GamesPlayed = 5 }.Save(new BinaryWriter(st)));
            // The saved gamertag "Old" differs from "Current": the tag is replaced, the progress
            // (9 and 5) is kept and the mismatch is logged.
            game.LoadPlayerData();
            // The RenderDistancePlus type above is loaded with no step table: a modded 9 is kept, not clamped to 4.
            Assert.Equal(("Current", 9, 5), (game.PlayerStats.GamerTag, game.PlayerStats.DrawDistance, game.PlayerStats.GamesPlayed));
            Assert.Contains("Saved='Old', Current='Current'", _f.Log());

            RenderDistancePlus.GamePatches.RenderSettingSnapper.RenderSettingByStep = new[] { 4, 8, 16 };
            try
            {
                // With steps 4, 8 and 16 set, a saved 11 loads as 8, a value in the table; the
                // "Other" gamertag is again replaced.
                game.PlayerStats.DrawDistance = 11;
                game.PlayerStats.GamerTag = "Other";
                game.SavePlayerStats(game.PlayerStats);
                game.LoadPlayerData();
                Assert.Equal(("Current", 8), (game.PlayerStats.GamerTag, game.PlayerStats.DrawDistance));

                // With no stats file at all, the loaded stats start at 0 games played, with
                // gamertag Current and draw distance 8.
                File.Delete(Path.Combine(game.SaveDevice.Root, "stats.sav"));
                game.LoadPlayerData();
                Assert.Equal(("Current", 8, 0), (game.PlayerStats.GamerTag, game.PlayerStats.DrawDistance, game.PlayerStats.GamesPlayed));
            }
            finally { RenderDistancePlus.GamePatches.RenderSettingSnapper.RenderSettingByStep = null; }
        }

        [Fact]
        public void NetworkFinalizersSwallowLifecycleFaultsAndRethrowOthers()
        {
            var me = _f.Game.MyNetworkGamer;
            // A count of 5 on a 2-byte buffer throws out of SendData, yet the exception is also
            // logged, as the asserts below show.
            Assert.Throws<ArgumentOutOfRangeException>(() => me.SendData(new byte[2], 0, 5, SendDataOptions.Reliable));
            // A null buffer with a zero count returns without throwing.
            me.SendData(null, 0, 0, SendDataOptions.Reliable);
            me.SendData(new byte[] { 1, 2, 3 }, 0, 3, SendDataOptions.Reliable);
            // A 1-byte buffer is too small for the 3-byte message: the call returns 0, logs the
            // ArgumentException and leaves the message pending. The null-buffer call after it also
            // returns 0, and nothing is pending afterwards.
            Assert.Equal(0, me.ReceiveData(new byte[1], out NetworkGamer sender));
            Assert.Equal(1, me.PendingCount);
            Assert.Equal(0, me.ReceiveData(null, out sender));
            Assert.Equal(0, me.PendingCount);
            // Once the session is disposed, the ObjectDisposedException from SendData is logged
            // and not thrown.
            _f.Game.CurrentNetworkSession.Dispose();
            me.SendData(new byte[1], 0, 1, SendDataOptions.None);
            string caught = _f.Log("Caught_Exceptions.log");
            Assert.Contains("LocalNetworkGamer.SendData:ObjectDisposedException", caught);
            Assert.Contains("LocalNetworkGamer.SendData:ArgumentOutOfRangeException", caught);
            Assert.Contains("ArgumentException: Data buffer is too small", caught);
        }

        [Fact]
        public void FrameFinalizersSwallowBadMessagesAndDrawFaults()
        {
            var game = _f.Game;
            game.MyNetworkGamer.SendData(new byte[] { 1, 9 }, 0, 2, SendDataOptions.Reliable);
            game.MyNetworkGamer.SendData(new byte[] { 2, 7, 0, 0, 0 }, 0, 5, SendDataOptions.Reliable);
            // Tick handles both queued messages: one failure is logged to ModLoader.log as a
            // HandleMessage exception, and the KickMessage fault goes to Caught_Exceptions.log.
            game.Tick(_t);
            Assert.Contains("[Exception] HandleMessage KillEnemyMessage", _f.Log());
            Assert.Contains("KickMessage", _f.Log("Caught_Exceptions.log"));

            var device = new GraphicsDevice();
            // The SpriteBatch was never begun, so DrawString fails inside HUD.Draw; the fault is
            // logged and not thrown.
            game.HUD.Draw(device, new SpriteBatch(device), _t);
            device.Dispose();
            // Drawing the terrain on the disposed device raises ObjectDisposedException, which is
            // logged, as is the Tick on the disposed session.
            game._terrain.Draw(device, _t, Matrix.Identity, Matrix.Identity);
            game.CurrentNetworkSession.Dispose();
            game.Tick(_t);
            string caught = _f.Log("Caught_Exceptions.log");
            Assert.Contains("Begin must be called before DrawString", caught);
            Assert.Contains("ObjectDisposedException", caught);
        }

        [Fact]
        public void InactiveFullscreenDefersCommitsAndKickUntilFocusReturns()
        {
            var game = _f.Game;
            var terrain = game._terrain;
            // Chunk 75 is made ready for geometry with the eye at chunk 50. While the game is
            // fullscreen and inactive, neither Tick nor BuildPendingVertexBuffers commits
            // anything.
            terrain.IsReady = true;
            terrain._currentEyeChunkIndex = 50;
            terrain._chunks[75]._action = BlockTerrain.NextChunkAction.COMPUTE_GEOMETRY;
            game.IsFullScreen = true;
            game.IsActive = false;
            game.Tick(_t);
            terrain.QueueGeometry(3);
            terrain.BuildPendingVertexBuffers();
            Assert.Empty(terrain.Committed);

            // A kick arriving while inactive ends the session at once, but its dialog is held
            // back.
            game.MyNetworkGamer.SendData(new byte[] { 1, 1, 0 }, 0, 3, SendDataOptions.Reliable);
            game.Tick(_t);
            Assert.Null(game.CurrentNetworkSession);
            Assert.Empty(game.FrontEnd.Dialogs);

            // The first active Tick commits 3 and then 75, leaves chunk 75 with one user and shows
            // the held kick dialog.
            game.IsActive = true;
            game.Tick(_t);
            Assert.Equal(new[] { 3, 75 }, terrain.Committed);
            Assert.Equal(1, terrain._chunks[75]._numUsers.Value);
            Assert.Equal(new[] { "Session Ended: You have been kicked by the host of the session." }, game.FrontEnd.Dialogs);
        }

        [Fact]
        public void SelfIlluminatingFancyBlockGetsNormalFallbackFace()
        {
            var terrain = _f.Game._terrain;
            terrain.Opaque.Add(new IntVector3(6, 4, 4));
            terrain.Opaque.Add(new IntVector3(4, 4, 6));
            var glow = new BlockType { NeedsFancyLighting = true, SelfIllumination = 8 };
            var glass = new BlockType { NeedsFancyLighting = true, SelfIllumination = 8, HasAlpha = true };
            var at = new IntVector3(5, 4, 5);
            var bd = new BlockBuildData();
            // A self-illuminating fancy block gets 4 fancy vertices and also 4 normal fallback
            // vertices, each with ReadyFaceMask 4|32.
            new RenderChunk().MakeFace(at, at, at, BlockFace.POSY, glow, bd, 0);
            Assert.Equal((4, 4), (bd.Fancy.Count, bd.Normal.Count));
            Assert.All(bd.Normal, v => Assert.Equal(4 | 32, v.ReadyFaceMask));
            var bd2 = new BlockBuildData();
            // With HasAlpha set, no normal fallback face is added.
            new RenderChunk().MakeFace(at, at, at, BlockFace.POSY, glass, bd2, 0);
            Assert.Empty(bd2.Normal);
        }

        [Fact]
        public void FailingProfileCallbackIsLoggedNotThrown()
        {
            var playerType = Type.GetType("DNA.CastleMinerZ.Player, CastleMinerZ.Player", true);
            var ok = Activator.CreateInstance(playerType, new Gamer { Gamertag = "Fine" });
            Assert.Equal("profile of Fine", playerType.GetField("Profile").GetValue(ok));
            // The gamer's ProfileError makes the profile callback throw; the exception is logged
            // with a [NetRx] prefix and the constructor still returns.
            Activator.CreateInstance(playerType, new Gamer { ProfileError = new IOException("profile store offline") });
            Assert.Contains("[NetRx]Player.ProfileCallback: System.IO.IOException: profile store offline", _f.Log("Caught_Exceptions.log"));
        }
    }
}
