/*
 * Keeps one PlayerEffectTracker per player, keyed by the PlayerInfo object, and keeps that map in
 * step with GameManager's local and remote register and deregister events. Initialize subscribes
 * to those events and then seeds trackers for players that already exist. Dispose unsubscribes and
 * empties the map. The Notify methods route patch signals to the matching tracker and create it on
 * first use. TickAllAuxiliarySignals and PruneDestroyed remove entries whose player object has
 * been destroyed, so stale keys last at most until the next sweep.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EffectTimer.Tracking
{
    public sealed class EffectTrackerRegistry : System.IDisposable
    {
        /// <summary>
        /// Keys are Unity objects, so a destroyed PlayerInfo stays here as a key until a sweep or a
        /// remote deregistration removes it.
        /// </summary>
        private readonly Dictionary<PlayerInfo, PlayerEffectTracker> trackers
            = new Dictionary<PlayerInfo, PlayerEffectTracker>();

        // Reused across prune cycles to avoid per-tick allocation.
        private readonly List<PlayerInfo> pruneBuffer = new List<PlayerInfo>();

        /// <summary>
        /// Makes Initialize and Dispose idempotent, so repeated calls neither subscribe twice nor
        /// unsubscribe handlers that were never added.
        /// </summary>
        private bool initialized;

        public void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;

            GameManager.LocalPlayerRegistered += OnLocalPlayerRegistered;
            GameManager.LocalPlayerDeregistered += OnLocalPlayerDeregistered;
            GameManager.RemotePlayerRegistered += OnRemotePlayerRegistered;
            GameManager.RemotePlayerDeregistered += OnRemotePlayerDeregistered;

            // Players registered before Initialize raised no event here, so they get a tracker now
            // instead of only on their first signal.
            ReconcileExistingPlayers();
        }

        public void Dispose()
        {
            if (!initialized)
            {
                return;
            }

            initialized = false;

            GameManager.LocalPlayerRegistered -= OnLocalPlayerRegistered;
            GameManager.LocalPlayerDeregistered -= OnLocalPlayerDeregistered;
            GameManager.RemotePlayerRegistered -= OnRemotePlayerRegistered;
            GameManager.RemotePlayerDeregistered -= OnRemotePlayerDeregistered;

            // Per-player state is discarded, and a later Initialize builds it again through the
            // reconcile step.
            trackers.Clear();
        }

        /// <summary>
        /// Returns null for a null or destroyed player, because Unity's bool conversion treats both
        /// as false. Otherwise it returns the stored tracker or adds a new one, so repeated calls
        /// for the same player share one tracker and its accumulated state.
        /// </summary>
        public PlayerEffectTracker GetOrCreate(PlayerInfo player)
        {
            if (!player)
            {
                return null;
            }

            if (!trackers.TryGetValue(player, out PlayerEffectTracker tracker))
            {
                tracker = new PlayerEffectTracker(player);
                trackers[player] = tracker;
            }

            return tracker;
        }

        public void NotifySpeedBoostEffectsPlayed(PlayerMovement movement)
        {
            if (!movement || !movement.PlayerInfo)
            {
                return;
            }

            GetOrCreate(movement.PlayerInfo)?.OnSpeedBoostEffectsPlayed();
        }

        public void NotifyFrozenRefreshed(Hittable hittable)
        {
            // Only player entities pass, so a freeze on any other hittable is ignored.
            if (!hittable || !hittable.AsEntity || !hittable.AsEntity.IsPlayer)
            {
                return;
            }

            PlayerInfo playerInfo = hittable.AsEntity.PlayerInfo;

            if (playerInfo)
            {
                GetOrCreate(playerInfo)?.OnFrozenRefreshed(Time.timeAsDouble);
            }
        }

        public void NotifyKnockoutImmunityRefreshed(PlayerMovement movement)
        {
            if (!movement || !movement.PlayerInfo)
            {
                return;
            }

            GetOrCreate(movement.PlayerInfo)?.OnKnockoutImmunityRefreshed(Time.timeAsDouble);
        }

        /// <summary>
        /// Keeps the auxiliary signal state of every tracked player fresh and
        /// drops trackers whose player has been destroyed.
        /// </summary>
        public void TickAllAuxiliarySignals(double now)
        {
            // Removal is deferred through the buffer because removing from a Dictionary while it
            // is being enumerated throws InvalidOperationException.
            pruneBuffer.Clear();

            foreach (KeyValuePair<PlayerInfo, PlayerEffectTracker> entry in trackers)
            {
                PlayerInfo key = entry.Key;

                // The bool check catches a destroyed Unity object as well as a null one, and the
                // entity's IsDestroyed flag catches a player whose entity is being torn down.
                if (!key || !key.AsEntity || key.AsEntity.IsDestroyed)
                {
                    pruneBuffer.Add(key);
                    continue;
                }

                entry.Value?.TickAuxiliarySignals(now);
            }

            for (int i = 0; i < pruneBuffer.Count; i++)
            {
                trackers.Remove(pruneBuffer[i]);
            }
        }

        /// <summary>
        /// Uses the same removal rule as TickAllAuxiliarySignals but does not tick the surviving
        /// trackers.
        /// </summary>
        public void PruneDestroyed()
        {
            pruneBuffer.Clear();

            foreach (KeyValuePair<PlayerInfo, PlayerEffectTracker> entry in trackers)
            {
                PlayerInfo key = entry.Key;

                if (!key || !key.AsEntity || key.AsEntity.IsDestroyed)
                {
                    pruneBuffer.Add(key);
                }
            }

            for (int i = 0; i < pruneBuffer.Count; i++)
            {
                trackers.Remove(pruneBuffer[i]);
            }
        }

        private void ReconcileExistingPlayers()
        {
            if (GameManager.LocalPlayerInfo)
            {
                GetOrCreate(GameManager.LocalPlayerInfo);
            }

            List<PlayerInfo> remotes = GameManager.RemotePlayers;

            if (remotes != null)
            {
                for (int i = 0; i < remotes.Count; i++)
                {
                    if (remotes[i])
                    {
                        GetOrCreate(remotes[i]);
                    }
                }
            }
        }

        private void OnLocalPlayerRegistered()
        {
            if (GameManager.LocalPlayerInfo)
            {
                GetOrCreate(GameManager.LocalPlayerInfo);
            }
        }

        /// <summary>
        /// This event carries no player, so a full sweep removes whichever trackers already point
        /// at destroyed players. A local player object that still exists keeps its tracker.
        /// </summary>
        private void OnLocalPlayerDeregistered()
        {
            PruneDestroyed();
        }

        private void OnRemotePlayerRegistered(PlayerInfo player)
        {
            if (player)
            {
                GetOrCreate(player);
            }
        }

        private void OnRemotePlayerDeregistered(PlayerInfo player)
        {
            if (player)
            {
                // Remote removal is immediate by key, so that tracker's estimator state is lost
                // even if the player is still alive.
                trackers.Remove(player);
            }
        }
    }
}
