/*
 * Broadcasts a lucky birth as a routed RPC. Each receiving client shows a centre message and the
 * game's level-up effect if its player is within Range. Send packs the position, name token, star
 * count, gained stars and egg flag, and RPC_LuckyBirth unpacks them in that same order, so the two
 * must change together. The effects are built once from the Player prefab and cached until the
 * next game start.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace StarbornBreeding.Gameplay
{
    // Message for everyone within range; singleplayer is the one-player case of the same path.
    // Registered when the game starts and re-registered when ZRoutedRpc is replaced.
    public static class Announce
    {
        public const string RpcName = "SB_LuckyBirth";
        public const float Range = 64f;

        /// <summary>
        /// The instance the handler was last registered on. It is compared by reference, so each
        /// new ZRoutedRpc gets exactly one registration.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static EffectList _effects;

        /// <summary>
        /// Text of the most recent message shown on this client.
        /// </summary>
        public static string LastShown;

        public static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _registeredOn)) return;
            rpc.Register(RpcName, new System.Action<long, ZPackage>(RPC_LuckyBirth));
            _registeredOn = rpc;
        }

        public static void Send(Vector3 pos, string nameToken, int stars, int gained, bool egg = false)
        {
            // Registers here as well, in case the Game.Start hook failed or ran before ZRoutedRpc
            // existed.
            Register();
            if (ZRoutedRpc.instance == null) return;
            ZPackage package = new ZPackage();
            package.Write(pos);
            package.Write(nameToken ?? "");
            package.Write(stars);
            package.Write(gained);
            package.Write(egg);
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcName, package);
        }

        private static void RPC_LuckyBirth(long sender, ZPackage package)
        {
            try
            {
                // All fields are read before any filter, so a malformed package fails inside the
                // try and is only logged.
                Vector3 pos = package.ReadVector3();
                string nameToken = package.ReadString();
                int stars = package.ReadInt();
                int gained = package.ReadInt();
                bool egg = package.ReadBool();
                Player me = Player.m_localPlayer;
                // Headless instances, clients without a local player and players who turned
                // Announce off read the package but show nothing.
                if (me == null || GUIManager.IsHeadless() || !Cfg.Announce.Value) return;
                if (Vector3.Distance(me.transform.position, pos) > Range) return;
                Show(pos, Message(nameToken, stars, gained, egg));
            }
            catch (System.Exception e)
            {
                StarbornBreedingPlugin.Log.LogWarning("Lucky birth message: " + e.Message);
            }
        }

        // Two extra stars of a creature are so rare that they get their own, more excited line.
        public static string Message(string nameToken, int stars, int gained, bool egg)
        {
            string name = string.IsNullOrEmpty(nameToken) ? "" : Lang.L(nameToken);
            string title = Lang.T(gained >= 2 ? "sb_msg_title_twice" : "sb_msg_title");
            // Stars 1 and 2 have their own wording, and 3 or more use the _n text with the count
            // filled in. For example, an egg with 3 stars uses sb_msg_laid_n.
            string key = (egg ? "sb_msg_laid_" : "sb_msg_born_") + (stars <= 2 ? stars.ToString() : "n");
            string line = Lang.T(key, name, stars);
            return title + "\n<size=80%>" + line + "</size>";
        }

        private static void Show(Vector3 pos, string text)
        {
            LastShown = text;

            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);

            // The effect spawns half a unit above the birth position. With no usable effects, only
            // the message appears.
            EffectList effects = Effects();
            if (effects != null)
                effects.Create(pos + Vector3.up * 0.5f, Quaternion.identity, null, 1f, -1, default);
        }

        // The game's own skill level-up effects, without the effect prefabs that carry a ZNetView.
        private static EffectList Effects()
        {
            if (_effects != null) return _effects;
            Player player = ZNetScene.instance?.GetPrefab("Player")?.GetComponent<Player>();
            // Before ZNetScene or the Player prefab exists, this returns null without caching, so
            // a later call tries again.
            if (player?.m_skillLevelupEffects?.m_effectPrefabs == null) return null;
            var list = new System.Collections.Generic.List<EffectList.EffectData>();
            foreach (EffectList.EffectData data in player.m_skillLevelupEffects.m_effectPrefabs)
            {
                if (data?.m_prefab == null || !data.m_enabled) continue;
                // Effect prefabs with a ZNetView are skipped so the effect stays local to each
                // client.
                if (data.m_prefab.GetComponent<ZNetView>() != null) continue;
                list.Add(new EffectList.EffectData
                    {m_prefab = data.m_prefab, m_enabled = true, m_variant = data.m_variant});
            }
            _effects = new EffectList {m_effectPrefabs = list.ToArray()};
            return _effects;
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterOnGameStart
        {
            private static void Postfix()
            {
                // Cleared so the effects are rebuilt from the prefabs of the new session.
                _effects = null;
                try { Register(); }
                catch (System.Exception e)
                {
                    StarbornBreedingPlugin.Log.LogWarning("Could not register " + RpcName + ": " + e.Message);
                }
            }
        }
    }
}
