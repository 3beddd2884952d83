/*
 * Keeps the game running through faults by wrapping game, network and rendering methods with
 * Harmony prefixes, postfixes and finalizers. Most finalizers pass the exception to a logger and
 * return null, so the patched method returns normally. The SendData and ReceiveData finalizers
 * instead rethrow anything outside the cases they recognize. Two focus-tracking helpers share a
 * pattern: while the game is fullscreen and inactive, their prefixes skip vertex-buffer commits or
 * kick and session-end handling and set a pending flag, and Update postfixes replay that work on
 * the first frame focus returns. A lighting helper appends an extra face for self-illuminating
 * opaque fancy blocks after MakeFace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using DNA;
using DNA.CastleMinerZ;
using DNA.CastleMinerZ.AI;
using DNA.CastleMinerZ.Net;
using DNA.CastleMinerZ.Terrain;
using DNA.Drawing.UI;
using ModLoader;

namespace ModLoaderExt
{
    internal partial class GamePatches
    {
        internal static partial class PlayerStatsGamertagMismatchGuard
        {
            /// <summary>
            /// Returns the first non-empty gamertag from Screen.CurrentGamer, then from the local
            /// network gamer, or an empty string when neither has one. Each source sits in its own
            /// try, so a throw while reading the first source still lets the second be tried.
            /// </summary>
            private static string GetCurrentGamerTag()
            {
                try
                {
                    if (Screen.CurrentGamer != null && !string.IsNullOrEmpty(Screen.CurrentGamer.Gamertag))
                    {
                        return Screen.CurrentGamer.Gamertag;
                    }
                }
                catch
                {
                }

                try
                {
                    if (CastleMinerZGame.Instance?.MyNetworkGamer != null && !string.IsNullOrEmpty(CastleMinerZGame.Instance.MyNetworkGamer.Gamertag))
                    {
                        return CastleMinerZGame.Instance.MyNetworkGamer.Gamertag;
                    }
                }
                catch
                {
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Replaces the game's LoadPlayerData entirely. The prefix hands the instance to
        /// PlayerStatsGamertagMismatchGuard.SafeLoad and returns false, so the original body never
        /// runs.
        /// </summary>
        [HarmonyPatch(typeof(CastleMinerZGame), nameof(CastleMinerZGame.LoadPlayerData))]
        internal static class CastleMinerZGame_LoadPlayerData_NameSpoofSafe
        {
            [HarmonyPrefix]
            private static bool Prefix(CastleMinerZGame __instance)
            {
                PlayerStatsGamertagMismatchGuard.SafeLoad(__instance);
                return false;
            }
        }

        /// <summary>
        /// Intercepts every ReportCrash overload whose first parameter accepts an Exception, so
        /// reported crashes are logged and can optionally be kept from reaching the game's own
        /// reporter.
        /// </summary>
        [HarmonyPatch]
        internal static class BacktraceIssueReporter_ReportCrash_Tap
        {
            /// <summary>
            /// Scans every loaded assembly for the reporter type. It tries the namespaced name
            /// first, then the global name, then a scan by simple name. If several assemblies
            /// contain a matching type, matching methods from each are yielded.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                // Find the type across assemblies by name (robust to namespace differences)
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = asm.GetType("DNA.Text.BacktraceIssueReporter")
                         ?? asm.GetType("BacktraceIssueReporter")
                         ?? FindTypeBySimpleName(asm, "BacktraceIssueReporter");

                    if (t == null) continue;

                    var methods = AccessTools.GetDeclaredMethods(t)
                                             .Where(m => m.Name == "ReportCrash");

                    foreach (var m in methods)
                    {
                        var ps = m.GetParameters();
                        // The first-parameter check guarantees that __0 in Prefix binds to an
                        // Exception-compatible argument. Overloads taking something else first are
                        // not patched.
                        if (ps.Length >= 1 && typeof(Exception).IsAssignableFrom(ps[0].ParameterType))
                            yield return m;
                    }
                }
            }

            /// <summary>
            /// Logging runs before the decision and inside its own try, so a logging failure cannot
            /// stop the SuppressUpstreamCrashReporting check. Returning true lets the original
            /// ReportCrash run as usual.
            /// </summary>
            static bool Prefix(Exception __0)
            {
                try { ExceptionTap.LogReported(__0); } catch { }
                if (ExceptionTap.SuppressUpstreamCrashReporting)
                {
                    return false; // skip original ReportCrash -> no exit after this
                }
                return true;
            }

            /// <summary>
            /// Assembly.GetTypes can throw when some types fail to load. The catch turns that into
            /// null, so the caller just moves on to the next assembly.
            /// </summary>
            internal static Type FindTypeBySimpleName(Assembly asm, string simpleName)
            {
                try
                {
                    return asm.GetTypes().FirstOrDefault(x => x.Name == simpleName);
                }
                catch
                {
                    return null;
                }
            }
        }

        [HarmonyPatch]
        internal static class Program_Main_Patch
        {
            /// <summary>
            /// The Program type is resolved by full name at patch time, and Main is matched on its
            /// single string[] parameter.
            /// </summary>
            static MethodBase TargetMethod()
                => AccessTools.Method(AccessTools.TypeByName("DNA.CastleMinerZ.Program"), "Main", new[] { typeof(string[]) });

            [HarmonyFinalizer]
            static Exception Finalizer(Exception __exception)
            {
                if (__exception == null) return null;
                try
                {
                    ExceptionTap.LogReported(__exception);
                }
                catch
                {
                    // logging must never break game flow
                }
                // swallow exception so the game does NOT terminate
                return null;
            }
        }

        [HarmonyPatch]
        internal static class LocalNetworkGamer_SendData_SafeFinalizer
        {
            /// <summary>
            /// Binds to the exact overload taking (byte[], int, int, SendDataOptions). Other
            /// SendData overloads are left unpatched.
            /// </summary>
            static MethodBase TargetMethod()
                => AccessTools.Method(
                    typeof(DNA.Net.GamerServices.LocalNetworkGamer),
                    "SendData",
                    new[] { typeof(byte[]), typeof(int), typeof(int), typeof(DNA.Net.GamerServices.SendDataOptions) });

            /// <summary>
            /// Harmony matches these parameters by name to the original's arguments. Only
            /// __exception is read here; the others must keep names that match the original.
            /// </summary>
            static Exception Finalizer(
                DNA.Net.GamerServices.LocalNetworkGamer __instance,
                byte[] data,
                int offset,
                int count,
                DNA.Net.GamerServices.SendDataOptions options,
                Exception __exception)
            {
                if (__exception == null)
                    return null;

                try
                {
                    var exTypeName = __exception?.GetType()?.Name ?? "<unknown>";
                    GamePatches.LogException(__exception, "LocalNetworkGamer.SendData:" + exTypeName);
                }
                catch
                {
                    // logging must never break game flow
                }

                // Swallow known network-lifecycle/race exceptions that occur
                // while the local session object is transitioning or disposed.
                bool suppress =
                    __exception is NullReferenceException ||
                    __exception is ObjectDisposedException ||
                    (__exception is InvalidOperationException && IsLikelyLifecycleInvalidOperation(__exception.Message));

                // Example: an InvalidOperationException with message "Session closed" lowercases
                // to "session closed", matches the session check and is swallowed. An
                // ArgumentException is never in the suppressed set, so it is rethrown unchanged.
                if (!suppress)
                    return __exception;

                return null;
            }

            /// <summary>
            /// Matches lifecycle wording by substring, without regard to case. A null or empty
            /// message never counts as lifecycle.
            /// </summary>
            static bool IsLikelyLifecycleInvalidOperation(string message)
            {
                if (string.IsNullOrEmpty(message))
                    return false;

                // Lowercasing with the invariant culture lets every check below be a plain ordinal
                // Contains on lowercase text.
                var m = message.ToLowerInvariant();

                // Be intentionally narrow; this is for lifecycle transitions.
                if (m.Contains("disposed")) return true;
                if (m.Contains("not initialized")) return true;
                if (m.Contains("not ready")) return true;
                // Example: "Not connected to host" becomes "not connected to host" and matches
                // here, returning true.
                if (m.Contains("not connected")) return true;
                if (m.Contains("no session")) return true;
                if (m.Contains("session")) return true;
                if (m.Contains("sign-in") || m.Contains("signin") || m.Contains("signed")) return true;
                return false;
            }
        }

        [HarmonyPatch]
        static class LocalNetworkGamer_ReceiveData_SafeFinalizer
        {
            /// <summary>
            /// MakeByRefType matches the NetworkGamer parameter whether the original declares it as
            /// ref or out.
            /// </summary>
            static MethodBase TargetMethod()
                => AccessTools.Method(
                    typeof(DNA.Net.GamerServices.LocalNetworkGamer),
                    "ReceiveData",
                    new[]
                    {
                        typeof(byte[]),
                        typeof(DNA.Net.GamerServices.NetworkGamer).MakeByRefType()
                    });

            /// <summary>
            /// __result is ReceiveData's int return value. The suppression path sets it to 0, so
            /// callers see it as if no data was read.
            /// </summary>
            static Exception Finalizer(
                DNA.Net.GamerServices.LocalNetworkGamer __instance,
                ref int __result,
                ref DNA.Net.GamerServices.NetworkGamer sender,
                Exception __exception)
            {
                if (__exception == null)
                    return null;

                try
                {
                    var exTypeName = __exception?.GetType()?.Name ?? "<unknown>";
                    GamePatches.LogException(__exception, exTypeName);
                }
                catch
                {
                    // logging must never break game flow
                }

                // Suppresses two cases: an ArgumentException whose message contains "Data buffer
                // is too small" in any case, and any NullReferenceException. When Message is null,
                // the lifted comparison null >= 0 is false, so such an ArgumentException is
                // rethrown.
                bool suppress =
                    (__exception is ArgumentException &&
                    __exception.Message?.IndexOf("Data buffer is too small", StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (__exception is NullReferenceException);

                if (!suppress)
                    return __exception;

                // Best-effort cleanup only for known null-state lifecycle exceptions.
                // Remove one malformed pending packet so mod code does not immediately retry
                // with the unchanged queue state.
                if (__exception is NullReferenceException)
                {
                    // The private queue field is looked up by name on each failure. If it is
                    // missing or not an IList, the cleanup is skipped, but the exception is still
                    // swallowed below.
                    var pendingField = AccessTools.Field(typeof(DNA.Net.GamerServices.LocalNetworkGamer), "_pendingData");
                    if (pendingField?.GetValue(__instance) is System.Collections.IList pending)
                    {
                        // Locking on the list object itself only serializes with other code that
                        // locks the same instance.
                        lock (pending)
                        {
                            if (pending.Count > 0)
                            {
                                // Only the head entry is dropped, one per failure. A queue with
                                // several bad entries is therefore drained over several failed
                                // receives.
                                var item = pending[0];
                                pending.RemoveAt(0);

                                // If this is the ref-counted packet wrapper, release it to avoid
                                // accumulating bad owner/reference state across retries.
                                if (item != null)
                                {
                                    // Release is looked up by name on the removed item's runtime
                                    // type and invoked with no arguments. Items without such a
                                    // method are simply dropped.
                                    var releaseMethod = AccessTools.Method(item.GetType(), "Release");
                                    if (releaseMethod != null)
                                        releaseMethod.Invoke(item, null);
                                }
                            }
                        }
                    }
                }

                // Both out values are reset before returning null, so the caller gets no sender
                // and a zero byte count instead of partial state.
                sender = null;
                __result = 0;
                return null;
            }
        }

        [HarmonyPatch]
        [HarmonySilent]
        internal static class SafeReceivePatch
        {
            /// <summary>
            /// Yields every instance method named RecieveData or ReceiveData that takes exactly one
            /// BinaryReader, on every concrete class in every loaded assembly. Both spellings are
            /// searched. DeclaredOnly keeps an inherited method from being yielded again for each
            /// subclass. Assemblies whose types can't be enumerated are skipped.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch { continue; }

                    foreach (var t in types)
                    {
                        if (!t.IsClass || t.IsAbstract) continue;

                        var m1 = t.GetMethod("RecieveData", F, null, new[] { typeof(BinaryReader) }, null);
                        if (IsPatchable(m1)) yield return m1;

                        var m2 = t.GetMethod("ReceiveData", F, null, new[] { typeof(BinaryReader) }, null);
                        if (IsPatchable(m2)) yield return m2;
                    }
                }
            }

            /// <summary>
            /// Captures the reader's stream and its current position into __state, which Harmony
            /// passes to the Finalizer of the same call. A null reader or a non-seekable stream
            /// records (null, -1).
            /// </summary>
            static void Prefix(BinaryReader __0, out (Stream s, long start) __state)
            {
                Stream s = __0?.BaseStream;
                __state = (s != null && s.CanSeek) ? (s, s.Position) : (null, -1);
            }

            /// <summary>
            /// On failure, moves the stream to its end, logs with the runtime class name, and
            /// swallows the exception. Example: a 40-byte message that throws at position 12 is
            /// left at position 40, so later reads on that stream find nothing left.
            /// </summary>
            static Exception Finalizer(object __instance, BinaryReader __0, (Stream s, long start) __state, Exception __exception)
            {
                if (__exception == null) return null;

                try
                {
                    // Advance the stream to the end so outer parsers detect a partial packet
                    // instead of misinterpreting garbage.
                    var s = __state.s ?? __0?.BaseStream;
                    // Only seekable streams are moved. When neither the captured stream nor the
                    // reader's stream is seekable, the position is left where the exception
                    // occurred.
                    if (s != null && s.CanSeek)
                        s.Position = s.Length;

                    var cls = __instance?.GetType()?.Name ?? "<unknown>";

                    GamePatches.LogException(__exception, cls);
                }
                catch
                {
                    // Swallow logging errors
                }

                // Swallow so host/client don't tear down on bad/partial messages
                return null;
            }


            /// <summary>
            /// Abstract methods have no body to patch, and open generic methods can't be patched
            /// without concrete type arguments, so both are filtered out.
            /// </summary>
            static bool IsPatchable(MethodInfo mi)
            => mi != null && !mi.IsAbstract && !mi.ContainsGenericParameters;
        }

        [HarmonyPatch(typeof(EnemyManager), "HandleMessage", new Type[] { typeof(DNA.CastleMinerZ.Net.CastleMinerZMessage) })]
        internal static class SafeHandleMessagePatch
        {
            // Swallow host crashes when a client sends a bogus/partial packet
            static Exception Finalizer(CastleMinerZMessage __0, Exception __exception)
            {
                // Logs only the message's runtime type name and the exception message through
                // LogSystem.Log, not the full exception. The exception is then always swallowed.
                if (__exception == null) return null;

                try
                {
                    string msgType = __0?.GetType()?.Name ?? "<unknown>";
                    LogSystem.Log($"[Exception] HandleMessage {msgType}: {__exception.Message}");
                }
                catch { }

                return null; // prevents terminating the game
            }
        }
        [HarmonyPatch(typeof(CastleMinerZGame), "Update", new Type[] { typeof(Microsoft.Xna.Framework.GameTime) })]
        internal static class SafeGameUpdatePatch
        {
            static Exception Finalizer(Exception __exception)
            {
                // Swallowing here keeps a single failed frame from ending the game loop. A fault
                // that repeats every frame reaches LogException once per frame.
                if (__exception == null)
                    return null;

                try
                {
                    GamePatches.LogException(__exception);
                }
                catch
                {
                    // never let logging crash the game's loop
                }

                return null; // swallow the exception so Update() continues next tick
            }
        }

        [HarmonyPatch(typeof(DNA.CastleMinerZ.UI.InGameHUD), "OnDraw", new Type[] { typeof(Microsoft.Xna.Framework.Graphics.GraphicsDevice), typeof(Microsoft.Xna.Framework.Graphics.SpriteBatch), typeof(Microsoft.Xna.Framework.GameTime) })]
        internal static class SafeGameOnDrawPatch_InGameHUD
        {
            // Swallows any exception from the HUD's OnDraw after logging it, so one failed frame
            // does not end drawing for later frames.
            static Exception Finalizer(Exception __exception)
            {
                if (__exception == null) return null;
                try { GamePatches.LogException(__exception); } catch { }
                return null; // swallow so OnDraw keeps running
            }
        }

        [HarmonyPatch(typeof(BlockTerrain), "Draw", new Type[] { typeof(Microsoft.Xna.Framework.Graphics.GraphicsDevice), typeof(Microsoft.Xna.Framework.GameTime), typeof(Microsoft.Xna.Framework.Matrix), typeof(Microsoft.Xna.Framework.Matrix) })]
        internal static class SafeGameDrawPatch_BlockTerrain
        {
            // Same log-and-swallow handling as the HUD finalizer, applied to terrain Draw with its
            // (GraphicsDevice, GameTime, Matrix, Matrix) overload.
            static Exception Finalizer(Exception __exception)
            {
                if (__exception == null) return null;
                try { GamePatches.LogException(__exception); } catch { }
                return null; // swallow so Draw keeps running
            }
        }

        /// <summary>
        /// Rebuilds the terrain around the viewer after a fullscreen window regains focus, but only
        /// if vertex commits were skipped while it was inactive.
        /// </summary>
        internal static class FullscreenTerrainRecovery
        {
            /// <summary>
            /// Chunks form a 24 by 24 grid of 576 slots, with a slot index of x + z * 24. For
            /// example, index 50 maps to x = 2 and z = 2.
            /// </summary>
            private const int ChunksPerXZ = 24;

            /// <summary>
            /// Resolved once by name. If the field is absent, the static constructor leaves both
            /// pool methods null, and recovery stops after the first BuildPendingVertexBuffers
            /// call.
            /// </summary>
            private static readonly FieldInfo F_ComputeGeometryPool =
                AccessTools.Field(typeof(BlockTerrain), "_computeGeometryPool");

            private static readonly MethodInfo MI_ComputeGeometryPool_Add;
            private static readonly MethodInfo MI_ComputeGeometryPool_Drain;

            private static bool _focusStateInitialized;
            private static bool _lastIsActive;
            private static bool _deferredInactiveVertexCommit;

            /// <summary>
            /// Looks up Add(int) and Drain() on the pool field's declared type. Any reflection
            /// failure leaves both null rather than letting the type initializer throw.
            /// </summary>
            static FullscreenTerrainRecovery()
            {
                try
                {
                    var poolType = F_ComputeGeometryPool?.FieldType;
                    MI_ComputeGeometryPool_Add = poolType != null
                        ? AccessTools.Method(poolType, "Add", new Type[] { typeof(int) })
                        : null;
                    MI_ComputeGeometryPool_Drain = poolType != null
                        ? AccessTools.Method(poolType, "Drain", Type.EmptyTypes)
                        : null;
                }
                catch
                {
                    MI_ComputeGeometryPool_Add = null;
                    MI_ComputeGeometryPool_Drain = null;
                }
            }

            /// <summary>
            /// Returns true only while the game exists, is fullscreen and lacks focus. Each true
            /// result also marks that a commit was skipped. It is called from the
            /// BuildPendingVertexBuffers prefix, so every skipped call sets the flag.
            /// </summary>
            public static bool ShouldDeferPendingVertexCommit()
            {
                var game = CastleMinerZGame.Instance;
                if (game == null) return false;
                if (!game.IsFullScreen) return false;
                if (game.IsActive) return false;

                _deferredInactiveVertexCommit = true;
                return true;
            }

            /// <summary>
            /// The first call only records focus. After that, recovery runs only on an
            /// inactive-to-active transition, and only if a commit was deferred. Recovery's own
            /// BuildPendingVertexBuffers calls pass the prefix, because the game is active by then.
            /// </summary>
            public static void OnGameUpdate(CastleMinerZGame game)
            {
                if (game == null) return;

                bool active = game.IsActive;
                if (!_focusStateInitialized)
                {
                    _focusStateInitialized = true;
                    _lastIsActive = active;
                    return;
                }

                bool regainedFocus = !_lastIsActive && active;
                _lastIsActive = active;
                if (!regainedFocus)
                    return;

                // Only recover terrain that the borderless path intentionally deferred.
                // Normal alt-tab / taskbar focus bounces must leave world rendering alone.
                if (!_deferredInactiveVertexCommit)
                    return;

                try
                {
                    TryRecoverVisibleTerrain(game._terrain);
                }
                catch (Exception ex)
                {
                    GamePatches.LogException(ex, "FullscreenTerrainRecovery");
                }
                finally
                {
                    // Cleared in finally, so a failed recovery is not retried on later frames. It
                    // waits for the next deferral instead.
                    _deferredInactiveVertexCommit = false;
                }
            }

            /// <summary>
            /// First commits whatever was pending. It then queues every valid chunk around the eye
            /// in radius order, drains the pool, and commits again so the rebuilt geometry reaches
            /// the vertex buffers.
            /// </summary>
            private static void TryRecoverVisibleTerrain(BlockTerrain terrain)
            {
                if (terrain == null || !terrain.IsReady)
                    return;

                terrain.BuildPendingVertexBuffers();

                object pool = F_ComputeGeometryPool?.GetValue(terrain);
                if (pool == null || MI_ComputeGeometryPool_Add == null || MI_ComputeGeometryPool_Drain == null)
                    return;

                var offsets = terrain._radiusOrderOffsets;
                if (offsets == null || offsets.Length == 0)
                    return;

                int eyeIdx = terrain._currentEyeChunkIndex;
                // Converts the eye's slot index back into grid coordinates, using the inverse of x
                // + z * ChunksPerXZ.
                var eyeCoord = new IntVector3(eyeIdx % ChunksPerXZ, 0, eyeIdx / ChunksPerXZ);
                var seen = new bool[ChunksPerXZ * ChunksPerXZ];

                for (int i = 0; i < offsets.Length; i++)
                {
                    var c = new IntVector3(eyeCoord.X + offsets[i].X, 0, eyeCoord.Z + offsets[i].Z);
                    // Offsets that land outside the 24 by 24 grid are skipped rather than wrapped.
                    if (c.X < 0 || c.X >= ChunksPerXZ || c.Z < 0 || c.Z >= ChunksPerXZ)
                        continue;

                    int idx = c.X + c.Z * ChunksPerXZ;
                    // Different offsets can land on the same slot after clamping to the grid. The
                    // seen array ensures each slot is queued at most once.
                    if (seen[idx])
                        continue;

                    seen[idx] = true;
                    QueueOne(terrain, pool, idx);
                }

                MI_ComputeGeometryPool_Drain.Invoke(pool, null);
                terrain.BuildPendingVertexBuffers();
            }


            private static void QueueOne(BlockTerrain terrain, object pool, int idx)
            {
                // Chunks whose _action equals the enum's default value are not queued. They are
                // still marked seen by the caller, so they are not checked again.
                if (terrain._chunks[idx]._action == default(BlockTerrain.NextChunkAction))
                    return;

                // The chunk's user count is raised before its index is handed to the pool, the
                // same order TryRebuildVisibleTerrain uses.
                terrain._chunks[idx]._numUsers.Increment();
                MI_ComputeGeometryPool_Add.Invoke(pool, new object[] { idx });
            }
        }

        [HarmonyPatch(typeof(BlockTerrain), nameof(BlockTerrain.BuildPendingVertexBuffers))]
        internal static class BlockTerrain_BuildPendingVertexBuffers_DeferDuringInactiveFullscreen
        {
            [HarmonyPrefix]
            private static bool Prefix()
            {
                // Skips the original when the game is fullscreen and unfocused, leaving pending
                // buffers for the recovery pass.
                return !FullscreenTerrainRecovery.ShouldDeferPendingVertexCommit();
            }
        }

        [HarmonyPatch(typeof(CastleMinerZGame), "Update", new Type[] { typeof(Microsoft.Xna.Framework.GameTime) })]
        internal static class CastleMinerZGame_Update_FullscreenTerrainRecovery
        {
            [HarmonyPostfix]
            private static void Postfix(CastleMinerZGame __instance)
            {
                // Runs after every Update so focus transitions are seen on the first frame they
                // happen.
                FullscreenTerrainRecovery.OnGameUpdate(__instance);
            }
        }

        /// <summary>
        /// Holds back kick and session-end handling while a fullscreen game is unfocused. It
        /// detaches from the network at once, then runs EndGame and shows the dialog on the first
        /// frame focus returns.
        /// </summary>
        internal static class FullscreenSessionEndRecovery
        {
            private static readonly FieldInfo F_WaitForWorldInfo =
                AccessTools.Field(typeof(CastleMinerZGame), "_waitForWorldInfo");

            /// <summary>
            /// Focus tracking, separate from FullscreenTerrainRecovery's, with the same first-call
            /// and edge-detection rules.
            /// </summary>
            private static bool _focusStateInitialized;
            private static bool _lastIsActive;

            /// <summary>
            /// Pending-finalize state, filled by Queue and cleared together at the start of
            /// FinalizeDeferred.
            /// </summary>
            private static bool _hasPendingFinalize;
            private static bool _pendingSaveData;
            private static bool _networkDetached;
            private static string _pendingDialogTitle;
            private static string _pendingDialogMessage;

            /// <summary>
            /// Deferral applies only while a game screen exists, the window is fullscreen, and it
            /// is not focused.
            /// </summary>
            private static bool ShouldDefer(CastleMinerZGame game)
            {
                if (game == null) return false;
                if (!game.IsFullScreen) return false;
                if (game.IsActive) return false;
                if (game.GameScreen == null) return false;
                return true;
            }

            /// <summary>
            /// Handles only a KickMessage aimed at the local gamer's Id. Once a finalize is
            /// pending, later kicks are deferred even if the window has regained focus, so one
            /// deferred finalization collects them. Returning true makes the prefix skip the game's
            /// own kick handler.
            /// </summary>
            public static bool TryDeferKick(CastleMinerZGame game, DNA.Net.Message message)
            {
                if (game?.MyNetworkGamer == null) return false;
                if (!(message is KickMessage km)) return false;
                if (km.PlayerID != game.MyNetworkGamer.Id) return false;
                if (!ShouldDefer(game) && !_hasPendingFinalize) return false;

                var title = CMZStrings.Get("Session_Ended");
                // A ban and a kick share the same title and differ only in body text.
                var body = km.Banned
                    ? CMZStrings.Get("You_have_been_banned_by_the_host_of_this_session_")
                    : CMZStrings.Get("You_have_been_kicked_by_the_host_of_the_session_");

                Queue(game, saveData: true, title, body);
                // Order matters: the dialog is queued first, then the world-info wait is cleared,
                // then the network is left.
                TryClearPendingWorldInfo(game);
                TryDetachNetwork(game);
                return true;
            }

            /// <summary>
            /// Same deferral rule as TryDeferKick. The body says kicked for RemovedByHost and
            /// disconnected for every other reason. It does not clear the world-info wait.
            /// </summary>
            public static bool TryDeferSessionEnded(CastleMinerZGame game, DNA.Net.GamerServices.NetworkSessionEndReason reason)
            {
                if (!ShouldDefer(game) && !_hasPendingFinalize) return false;

                var title = CMZStrings.Get("Session_Ended");
                var body = reason == DNA.Net.GamerServices.NetworkSessionEndReason.RemovedByHost
                    ? CMZStrings.Get("You_have_been_kicked_by_the_host_of_the_session_")
                    : CMZStrings.Get("You_have_been_disconnected_from_the_network_session_");

                Queue(game, saveData: true, title, body);
                TryDetachNetwork(game);
                return true;
            }

            /// <summary>
            /// Focus is tracked on every frame, even when nothing is pending, so a later deferral
            /// compares against the current state. Finalization runs only on the frame focus is
            /// regained.
            /// </summary>
            public static void OnGameUpdate(CastleMinerZGame game)
            {
                if (game == null) return;

                bool active = game.IsActive;
                if (!_focusStateInitialized)
                {
                    _focusStateInitialized = true;
                    _lastIsActive = active;
                    return;
                }

                bool regainedFocus = !_lastIsActive && active;
                _lastIsActive = active;

                if (!_hasPendingFinalize)
                    return;

                if (!regainedFocus)
                    return;

                FinalizeDeferred(game);
            }

            /// <summary>
            /// The first signal sets every pending value. A later signal keeps saveData as it was
            /// and only replaces the dialog when the stored body is the generic disconnected text.
            /// Example: a session end for a non-host reason queues "disconnected"; a ban that
            /// follows replaces it with the ban text.
            /// </summary>
            private static void Queue(CastleMinerZGame game, bool saveData, string title, string message)
            {
                if (!_hasPendingFinalize)
                {
                    _hasPendingFinalize = true;
                    _pendingSaveData = saveData;
                    _pendingDialogTitle = title;
                    _pendingDialogMessage = message;
                    return;
                }

                // Prefer the more specific end-reason dialog if a second signal arrives.
                if (!string.IsNullOrEmpty(message) &&
                    string.Equals(_pendingDialogMessage, CMZStrings.Get("You_have_been_disconnected_from_the_network_session_"), StringComparison.Ordinal))
                {
                    _pendingDialogTitle = title;
                    _pendingDialogMessage = message;
                }
            }

            /// <summary>
            /// Calls LeaveGame at most once per pending finalization. The flag is set in finally,
            /// so a throwing LeaveGame is not retried, and FinalizeDeferred resets it.
            /// </summary>
            private static void TryDetachNetwork(CastleMinerZGame game)
            {
                if (_networkDetached || game == null)
                    return;

                try
                {
                    // This is the smallest part of the game's normal network-end path that
                    // conflicts with the slow-resume borderless case.
                    game.LeaveGame();
                }
                catch (Exception ex)
                {
                    GamePatches.LogException(ex, "FullscreenSessionEndRecovery.LeaveGame");
                }
                finally
                {
                    _networkDetached = true;
                }
            }

            /// <summary>
            /// Nulls the private _waitForWorldInfo field by reflection. If the field wasn't found,
            /// the null-conditional makes this a no-op.
            /// </summary>
            private static void TryClearPendingWorldInfo(CastleMinerZGame game)
            {
                try
                {
                    // Clearing this removes the game's internal world-info busy gate while the kick is deferred.
                    F_WaitForWorldInfo?.SetValue(game, null);
                }
                catch (Exception ex)
                {
                    GamePatches.LogException(ex, "FullscreenSessionEndRecovery.ClearWaitForWorldInfo");
                }
            }

            /// <summary>
            /// Copies the pending values, then resets every flag before calling EndGame. An end
            /// signal arriving afterwards is handled from a clean state. Null title or body fall
            /// back to the generic session-ended strings.
            /// </summary>
            private static void FinalizeDeferred(CastleMinerZGame game)
            {
                bool saveData = _pendingSaveData;
                string title = _pendingDialogTitle ?? CMZStrings.Get("Session_Ended");
                string message = _pendingDialogMessage ?? CMZStrings.Get("You_have_been_disconnected_from_the_network_session_");

                _hasPendingFinalize = false;
                _pendingSaveData = false;
                _pendingDialogTitle = null;
                _pendingDialogMessage = null;
                _networkDetached = false;

                try
                {
                    game.EndGame(saveData);
                }
                catch (Exception ex)
                {
                    GamePatches.LogException(ex, "FullscreenSessionEndRecovery.EndGame");
                }

                // Kept in its own try, so the dialog still appears even when EndGame throws.
                try
                {
                    game.FrontEnd?.ShowUIDialog(title, message, false);
                }
                catch (Exception ex)
                {
                    GamePatches.LogException(ex, "FullscreenSessionEndRecovery.ShowUIDialog");
                }
            }
        }

        [HarmonyPatch(typeof(CastleMinerZGame), "_processKickMessage", new Type[] { typeof(DNA.Net.Message), typeof(DNA.Net.GamerServices.LocalNetworkGamer) })]
        internal static class CastleMinerZGame_ProcessKickMessage_DeferDuringInactiveFullscreen
        {
            [HarmonyPrefix]
            private static bool Prefix(CastleMinerZGame __instance, DNA.Net.Message message)
            {
                // Returning false skips the game's kick processing for this message because it has
                // been queued for later.
                return !FullscreenSessionEndRecovery.TryDeferKick(__instance, message);
            }
        }

        [HarmonyPatch(typeof(CastleMinerZGame), nameof(CastleMinerZGame.OnSessionEnded))]
        internal static class CastleMinerZGame_OnSessionEnded_DeferDuringInactiveFullscreen
        {
            [HarmonyPrefix]
            private static bool Prefix(CastleMinerZGame __instance, DNA.Net.GamerServices.NetworkSessionEndReason reason)
            {
                // Skips the game's OnSessionEnded when the end has been deferred; otherwise the
                // original runs unchanged.
                return !FullscreenSessionEndRecovery.TryDeferSessionEnded(__instance, reason);
            }
        }

        [HarmonyPatch(typeof(CastleMinerZGame), "Update", new Type[] { typeof(Microsoft.Xna.Framework.GameTime) })]
        internal static class CastleMinerZGame_Update_FullscreenSessionEndRecovery
        {
            [HarmonyPostfix]
            private static void Postfix(CastleMinerZGame __instance)
            {
                // A separate Update postfix from the terrain one. Each helper tracks focus on its
                // own.
                FullscreenSessionEndRecovery.OnGameUpdate(__instance);
            }
        }

        /// <summary>
        /// Adds an extra normally lit face for self-illuminating opaque fancy blocks when the
        /// config switch is on, and can rebuild visible terrain so a change in the switch shows at
        /// once.
        /// </summary>
        internal static class TerrainLightBlockRenderStability
        {
            private const int ChunksPerXZ = 24;

            private static bool _loggedFallbackError;

            /// <summary>
            /// Writes the config flag before rebuilding, so the rebuilt chunks already see the new
            /// setting through ShouldAddNormalFallback.
            /// </summary>
            public static void Apply(bool enabled)
            {
                TerrainRenderingConfig.StabilizeSelfIlluminatingFancyBlocks = enabled;
                TryRebuildVisibleTerrain();
                LogSystem.Log("Self-illuminating fancy-block fallback is " + (enabled ? "enabled" : "disabled") + ".");
            }

            /// <summary>
            /// Returns true only when the switch is on and the block needs fancy lighting, emits
            /// light, transmits no light and has no alpha. Null types and all other blocks keep the
            /// original path only.
            /// </summary>
            public static bool ShouldAddNormalFallback(BlockType type)
            {
                if (!TerrainRenderingConfig.StabilizeSelfIlluminatingFancyBlocks)
                    return false;

                if (type == null)
                    return false;

                // Keep this intentionally narrow:
                // - only fancy blocks;
                // - only self-illuminating blocks;
                // - only ordinary opaque solids;
                // - leave alpha/translucent blocks on the original translucent path.
                if (!type.NeedsFancyLighting)
                    return false;

                if (type.SelfIllumination <= 0)
                    return false;

                if (type.LightTransmission != 0)
                    return false;

                if (type.HasAlpha)
                    return false;

                return true;
            }

            /// <summary>
            /// Builds one four-vertex face from the face's light table. Faces flagged
            /// LightAsTranslucent also get the block's own light folded in. Any failure drops the
            /// face, and only the first failure is logged, so a repeating error isn't logged every
            /// time.
            /// </summary>
            public static void AddNormalFallbackFace(
                RenderChunk chunk,
                IntVector3 chunkLocal,
                IntVector3 local,
                BlockFace face,
                BlockType type,
                BlockBuildData buildData,
                int block)
            {
                try
                {
                    int readyFaceMask = 0;

                    BlockTerrain.Instance.FillFaceLightTable(local, face, ref buildData._sun, ref buildData._torch);

                    if (type.LightAsTranslucent)
                    {
                        // LightAsTranslucent faces also receive the light level of the block itself.
                        float sun = Block.GetSunLightLevel(block);
                        float torch = Block.GetTorchLightLevel(block);
                        // Raises each of the nine table entries to at least the block's own sun
                        // and torch levels, so the face is never darker than the block itself.
                        for (int i = 0; i < 9; i++)
                        {
                            buildData._sun[i] = Math.Max(buildData._sun[i], sun);
                            buildData._torch[i] = Math.Max(buildData._torch[i], torch);
                        }
                    }

                    // Entry 4 is skipped. Entries 0 to 3 map to bits 0 to 3, and entries 5 to 8
                    // map to bits 4 to 7. Example: a negative _sun[5] sets bit 4, adding 16 to the
                    // mask.
                    for (int i = 0; i < 9; i++)
                    {
                        if (buildData._sun[i] < 0f)
                        {
                            if (i < 4)
                                readyFaceMask |= 1 << i;
                            else if (i > 4)
                                readyFaceMask |= 1 << (i - 1);
                        }
                    }

                    // Turns the nine-entry tables into per-vertex sun and torch values, read as
                    // _vxsun[i] and _vxtorch[i] for the four vertices below.
                    chunk.FillFaceColors(ref buildData._vxsun, ref buildData._vxtorch, ref buildData._sun, ref buildData._torch);

                    for (int i = 0; i < 4; i++)
                    {
                        buildData.AddVertex(new BlockVertex(
                            chunkLocal,
                            face,
                            i,
                            type,
                            buildData._vxsun[i],
                            buildData._vxtorch[i],
                            readyFaceMask), false);
                    }
                }
                catch (Exception ex)
                {
                    if (!_loggedFallbackError)
                    {
                        _loggedFallbackError = true;
                        GamePatches.LogException(ex, "TerrainLightBlockRenderStability.AddNormalFallbackFace");
                    }
                }
            }

            /// <summary>
            /// Uses the same radius-ordered walk as FullscreenTerrainRecovery, but resolves the
            /// pool methods on each call and does not commit vertex buffers before or after
            /// draining. Chunks with a default _action are checked before being marked seen. Any
            /// failure is logged and abandons the rebuild.
            /// </summary>
            private static void TryRebuildVisibleTerrain()
            {
                try
                {
                    var terrain = BlockTerrain.Instance;
                    if (terrain == null || !terrain.IsReady)
                        return;

                    var poolField = AccessTools.Field(typeof(BlockTerrain), "_computeGeometryPool");
                    var pool = poolField?.GetValue(terrain);
                    if (pool == null)
                        return;

                    var poolType = pool.GetType();
                    var addMethod = AccessTools.Method(poolType, "Add", new[] { typeof(int) });
                    var drainMethod = AccessTools.Method(poolType, "Drain", Type.EmptyTypes);
                    if (addMethod == null || drainMethod == null)
                        return;

                    var offsets = terrain._radiusOrderOffsets;
                    if (offsets == null || offsets.Length == 0)
                        return;

                    int eyeIdx = terrain._currentEyeChunkIndex;
                    var eyeCoord = new IntVector3(eyeIdx % ChunksPerXZ, 0, eyeIdx / ChunksPerXZ);
                    var seen = new bool[ChunksPerXZ * ChunksPerXZ];

                    for (int i = 0; i < offsets.Length; i++)
                    {
                        var c = new IntVector3(eyeCoord.X + offsets[i].X, 0, eyeCoord.Z + offsets[i].Z);
                        if (c.X < 0 || c.X >= ChunksPerXZ || c.Z < 0 || c.Z >= ChunksPerXZ)
                            continue;

                        int idx = c.X + c.Z * ChunksPerXZ;
                        if (seen[idx])
                            continue;

                        if (terrain._chunks[idx]._action == default(BlockTerrain.NextChunkAction))
                            continue;

                        seen[idx] = true;
                        terrain._chunks[idx]._numUsers.Increment();
                        addMethod.Invoke(pool, new object[] { idx });
                    }

                    drainMethod.Invoke(pool, null);
                }
                catch (Exception ex)
                {
                    GamePatches.LogException(ex, "TerrainLightBlockRenderStability.TryRebuildVisibleTerrain");
                }
            }
        }

        [HarmonyPatch(typeof(RenderChunk), nameof(RenderChunk.MakeFace))]
        [HarmonySilent]
        internal static class RenderChunk_MakeFace_SelfIlluminatingFancyFallback
        {
            /// <summary>
            /// Runs after the game's MakeFace, so the fallback face is added alongside whatever
            /// MakeFace produced. Parameter names must match the original's for Harmony to bind
            /// them.
            /// </summary>
            private static void Postfix(
                RenderChunk __instance,
                IntVector3 iv,
                IntVector3 chunkLocal,
                IntVector3 local,
                BlockFace face,
                BlockType t,
                BlockBuildData bd,
                int block)
            {
                if (!TerrainLightBlockRenderStability.ShouldAddNormalFallback(t))
                    return;

                TerrainLightBlockRenderStability.AddNormalFallbackFace(
                    __instance,
                    chunkLocal,
                    local,
                    face,
                    t,
                    bd,
                    block);
            }
        }

        [HarmonyPatch]
        internal static partial class Player_ProfileCallback_SafePrefix
        {
            /// <summary>
            /// Looks up the Player type by full name, then the method with the exact name
            /// &lt;.ctor&gt;b__0 taking a single IAsyncResult.
            /// </summary>
            static MethodBase TargetMethod()
            {
                return AccessTools.Method(AccessTools.TypeByName("DNA.CastleMinerZ.Player"), "<.ctor>b__0", new[] { typeof(IAsyncResult) });
            }
        }
    }
}
