/*
 * Drives one leyline platform, whose shared settings live in the ZDO of its ZNetView and are
 * edited by god-mode players through text input and owner-side RPCs. Every half second each client
 * checks whether its local player stands on the platform, marks it as that player's active leyline
 * and publishes any change in active or blocked state. Update reads that state back every frame to
 * show the ready effect and animate the rune glow. A chat line spoken on an active platform goes
 * through LeylineManager to the server, and its reply calls ActivateLeyline, which holds input
 * through a two-second delayed teleport.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using HarmonyLib;

namespace Valheim_Leylines
{
    public class Leyline : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        [HarmonyPatch(typeof(ZNetScene), "Destroy")]
        static class ZNetScene_Destroy_Patch
        {
            static bool Prefix(ZNetScene __instance, GameObject go)
            {
                var leyline = go.GetComponent<Leyline>();
                if (leyline != null)
                {
                    Debug.Log("Destroying Leyline");
                    // Tells every peer's LeylineManager to forget this platform before the object
                    // goes; returning true lets the destroy proceed.
                    LeylineManager.RemoveLeyline(leyline.m_nview.GetZDO().m_uid);
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        static class PlayerController_TakeInput_Patch
        {
            static void Postfix(ref bool __result)
            {
                if (Leyline.holdPlayer)
                {
                    // While holdPlayer is set during the teleport delay, TakeInput reports false
                    // so the player cannot act.
                    __result = false;
                }
            }
        }

        /// <summary>
        /// ZDO keys for the key string, the damaged flag, the ward radius and the joined random
        /// destination list.
        /// </summary>
        public const string leylineZDOTag = "leyline_tag";
        public const string leylineZDODamaged = "leyline_dmg";
        public const string leylineZDOWarded = "leyline_wardRadius";
        public const string leylineRandomDest = "leyline_randomDests";

        /// <summary>
        /// Random destination keys are stored as one string joined with this character, and
        /// GetRandomDests splits on it again.
        /// </summary>
        public const char randomDestSeparator = '|';

        /// <summary>
        /// Measured from a point 0.3 units along the platform's up axis, not from its origin.
        /// </summary>
        private const float activationRange = 0.7f;

        ZNetView m_nview;

        GameObject m_readyVfx;
        MeshRenderer m_model;

        /// <summary>
        /// Animation values in 0..1 that Update moves toward their targets at one unit per second;
        /// m_time only grows and drives the sixteen-second pulse.
        /// </summary>
        float m_online;
        float m_runesLit;
        float m_colourLerp;
        float m_time;

        bool m_isActive;
        bool m_isBlocked;

        /// <summary>
        /// Update scales the orange valid or red blocked colour by this factor before using it as
        /// the emission colour.
        /// </summary>
        private static float m_runeIntensity = 6.0f;
        private static Color m_runesValidColour = new Color(0.75f, 0.37f, 0.0f, 1.0f);
        private static Color m_runesBlockedColour = new Color(0.7f, 0.0f, 0.0f, 1.0f);

        public void Start()
        {
            m_nview = GetComponent<ZNetView>();
            // Without a valid network view, no RPCs, proximity polling or registration with
            // LeylineManager are set up.
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            // These handler names must match the strings passed to InvokeRPC in SetText and
            // UpdatePlayerProximity.
            m_nview.Register("SetTag", new Action<long, string>(RPC_SetTag));
            m_nview.Register("SetDamaged", new Action<long, bool>(RPC_SetDamaged));
            m_nview.Register("SetWardRadius", new Action<long, float>(RPC_SetWardRadius));
            m_nview.Register("AddRandomDest",  new Action<long, string>(RPC_AddRandomDest));

            m_nview.Register("SetState", new Action<long, bool, bool>(RPC_SetState));


            // Polls the local player's position every 0.5 s, starting 0.5 s after Start.
            InvokeRepeating("UpdatePlayerProximity", 0.5f, 0.5f);
            LeylineManager.AddLeyline(m_nview.GetZDO().m_uid);
            // Restores the ward from the ZDO so a reloaded platform keeps its no-build zone; a
            // radius of 0 leaves building allowed.
            gameObject.GetComponent<Location>().m_exteriorRadius = m_nview.GetZDO().GetFloat(leylineZDOWarded, 0.0f);
            gameObject.GetComponent<Location>().m_noBuild = gameObject.GetComponent<Location>().m_exteriorRadius > 0;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public bool Interact(Humanoid h, bool hold, bool alt)
        {
            if (hold)
            {
                return false;
            }

            // Only god mode opens the key prompt, limited to 20 characters; the prompt hands its
            // result to SetText.
            if (Player.m_localPlayer.InGodMode())
            {
                TextInput.instance.RequestText(this, "Leyline Key", 20);
                return true;
            }
            return false;
        }

        public string GetHoverName()
        {
            return "Leyline Conduit";
        }

        public static string[] GetRandomDests(ZDO z)
        {
            // An empty or missing list gives an empty array rather than an array holding one empty
            // key.
            var s = z.GetString(leylineRandomDest);
            if (!string.IsNullOrEmpty(s))
            {
                return s.Split(randomDestSeparator);
            }
            return new string[] { };
        }

        /// <summary>
        /// A platform with any random destinations counts as unstable, which ProcessRequest uses to
        /// redirect or refuse travel.
        /// </summary>
        public bool IsUnstable()
        {
            return !string.IsNullOrEmpty(m_nview.GetZDO().GetString(leylineRandomDest));
        }

        public string GetHoverText()
        {
            if (Player.m_localPlayer.InGodMode())
            {
                // Status is ONLINE only with a key and no damage; a keyless platform reads OFFLINE
                // whatever its damaged flag.
                var tag = ValidTag() ? GetText() : "<no key>";
                var status = ValidTag() ? (!IsDamaged() ? "[ONLINE]" : "[DAMAGED]") : "[OFFLINE]";
                var ward = gameObject.GetComponent<Location>().m_exteriorRadius;
                var wardText = ward > 0 ? string.Format("\nWarded radius: {0}m", ward) : "";
                var dests = GetRandomDests(m_nview.GetZDO());
                var destsText = dests.Length > 0 ? "\nRandom targets: [" + string.Join(", ", dests) + "]" : "";
                return Localization.instance.Localize("Leyline Conduit: " + tag + " " + status + "\n[<color=yellow><b>$KEY_Use</b></color>] to change key" + wardText + destsText);
            }
            return "Leyline Conduit" + (IsUnstable() ? " (unstable)" : "") + (ValidTag() && IsDamaged() ? " (damaged)" : "");
        }

        public float GetHoverOffset()
        {
            return 0.0f;
        }

        public string GetText()
        {
            if (m_nview == null)
            {
                return "";
            }
            return m_nview.GetZDO().GetString(leylineZDOTag, "");
        }

        public void SetText(string text)
        {
            if (m_nview.IsValid())
            {
                // Text starting with __w, __r or __dmg in any letter case is a command; everything
                // else, empty text included, becomes the key.
                if (text.ToLower().StartsWith("__w "))
                {
                    // Substring(4) drops the four-character prefix, so "__w 12.5" parses as 12.5
                    // with the invariant culture regardless of locale; unparseable text sends
                    // nothing.
                    var txt = text.Substring(4);
                    if (float.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out var rad))
                    {
                        m_nview.InvokeRPC("SetWardRadius", rad);
                    }
                }
                else if (text.ToLower().StartsWith("__r "))
                {
                    var txt = text.Substring(4);
                    m_nview.InvokeRPC("AddRandomDest", txt);
                }
                else if (text.ToLower().StartsWith("__dmg"))
                {
                    // Toggles the current damaged flag; because this is a prefix match, any text
                    // beginning with __dmg does the same.
                    m_nview.InvokeRPC("SetDamaged", !IsDamaged());
                }
                else
                {
                    // Setting an empty key takes the platform offline, since IsOnline needs a
                    // non-empty key.
                    m_nview.InvokeRPC("SetTag", text);
                }
            }
        }

        public void RPC_AddRandomDest(long sender, string dest)
        {
            var z = m_nview.GetZDO();
            var dests = z.GetString(leylineRandomDest);
            // Appends to the joined list: an empty list becomes "a", and adding "b" then gives
            // "a|b".
            if (string.IsNullOrEmpty(dests))
            {
                dests = dest;
            }
            else
            {
                dests = dests + randomDestSeparator + dest;
            }
            z.Set(leylineRandomDest, dests);
            ZDOMan.instance.ForceSendZDO(m_nview.GetZDO().m_uid);
        }

        public void RPC_SetWardRadius(long sender, float radius)
        {
            if (m_nview.IsValid() && m_nview.IsOwner())
            {
                // Clamped to 0..50, so 80 becomes 50 and -5 becomes 0; any positive radius also
                // forbids building.
                var rad = Math.Max(0.0f, Math.Min(radius, 50.0f));
                var loc = gameObject.GetComponent<Location>();
                if (loc != null)
                {
                    loc.m_exteriorRadius = rad;
                    loc.m_noBuild = rad > 0;
                }
                m_nview.GetZDO().Set(leylineZDOWarded, rad);
            }
            ZDOMan.instance.ForceSendZDO(m_nview.GetZDO().m_uid);
        }

        public void RPC_SetTag(long sender, string tag)
        {
            if (m_nview.IsValid() && m_nview.IsOwner())
            {
                if (GetText() != tag)
                {
                    m_nview.GetZDO().Set(leylineZDOTag, tag);
                }
            }
            ZDOMan.instance.ForceSendZDO(m_nview.GetZDO().m_uid);
        }

        public void RPC_SetDamaged(long sender, bool dmg)
        {
            if (m_nview.IsValid() && m_nview.IsOwner())
            {
                if (IsDamaged() != dmg)
                {
                    m_nview.GetZDO().Set(leylineZDODamaged, dmg);
                }
            }
            ZDOMan.instance.ForceSendZDO(m_nview.GetZDO().m_uid);
        }

        /// <summary>
        /// Applies the active and blocked flags to this client's visuals only; shared state goes
        /// through RPC_SetState.
        /// </summary>
        private void SetState(bool active, bool blocked)
        {
            if (active)
            {
                // The ready effect is created once at the activation point and is only toggled
                // after that.
                if(m_readyVfx == null)
                {
                    var fx = Assets.readyVfxPrefab;
                    m_readyVfx = GameObject.Instantiate(fx, GetActivationPosition(), transform.rotation);
                    fixupEffect(m_readyVfx);
                }

                // Restarting emission only on an inactive-to-active change matters, because Update
                // calls this every frame and setEmissionsEnabled rewinds the particles to time 0.
                if (!m_isActive)
                {
                    setEmissionsEnabled(m_readyVfx, true);
                }

            }
            else if (m_readyVfx != null)
            {
                setEmissionsEnabled(m_readyVfx, false);
            }

            m_isActive = active;
            m_isBlocked = blocked;
        }

        public void RPC_SetState(long sender, bool active, bool blocked)
        {
            // These are the keys Update reads back on every client, so all players see the same
            // glow.
            m_nview.GetZDO().Set("leyline_active", active);
            m_nview.GetZDO().Set("leyline_blocked", blocked);
            ZDOMan.instance.ForceSendZDO(m_nview.GetZDO().m_uid);
        }

        public ZDOID GetZDOID()
        {
            return m_nview.GetZDO().m_uid;
        }

        public bool ValidTag()
        {
            return !string.IsNullOrEmpty(GetText());
        }

        public static bool IsDamaged(ZDO zdo)
        {
            return zdo.GetBool(leylineZDODamaged);
        }

        public bool IsDamaged()
        {
            if (m_nview == null)
            {
                return false;
            }
            return IsDamaged(m_nview.GetZDO());
        }

        public bool IsOnline()
        {
            return ValidTag() && !IsDamaged();
        }

        public bool ProximityCheck(Vector3 pos)
        {
            return ProximityCheck(transform.position, transform.rotation, pos);
        }

        public static bool ProximityCheck(Vector3 leylinePos, Quaternion leylineRot, Vector3 playerPos)
        {
            // Example: an unrotated platform at the origin has its activation point at (0, 0.3,
            // 0), and a player at (0, 0, 0.5) is about 0.58 away, inside the 0.7 range.
            Vector3 up = leylineRot * Vector3.up;
            return Vector3.Distance(playerPos, leylinePos + up * 0.3f) < activationRange;
        }

        public static void fixupEffect(GameObject go)
        {
            var ps = go.GetComponentsInChildren<ParticleSystem>();
            foreach(var p in ps)
            {
                // Only child systems named trails are changed, into a four-second looping emitter
                // at a constant 28 particles per second capped at 1000, where full buffers keep
                // old particles until new ones replace them.
                if (p.name == "trails")
                {
                    var main = p.main;
                    main.duration = 4;
                    main.loop = true;
                    main.maxParticles = 1000;
                    main.ringBufferMode = ParticleSystemRingBufferMode.PauseUntilReplaced;

                    var emission = p.emission;
                    ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[emission.burstCount];
                    emission.GetBursts(bursts);
                    emission.rateOverTime = new ParticleSystem.MinMaxCurve() { mode = ParticleSystemCurveMode.Constant, constant = 28 };
                }
            }
        }

        public static void setEmissionsEnabled(GameObject go, bool enabled)
        {
            var ps = go.GetComponentsInChildren<ParticleSystem>();
            foreach (var p in ps)
            {
                var emission = p.emission;
                emission.enabled = enabled;
                p.time = 0;
            }
        }

        public void Update()
        {
            if(m_nview == null)
            {
                return;
            }

            // Every client applies the replicated flags each frame, so a state set by another
            // player's client shows here too.
            SetState(m_nview.GetZDO().GetBool("leyline_active"), m_nview.GetZDO().GetBool("leyline_blocked"));
            m_time += Time.deltaTime;

            // lazy init the model
            if (m_model == null)
            {
                m_model = gameObject.GetComponentInChildren<MeshRenderer>();
                if (m_model == null)
                {
                    // With no MeshRenderer found yet, the glow is skipped and the lookup is
                    // retried next frame.
                    return;
                }
            }

            // animate the glow & colours
            m_online = Mathf.MoveTowards(m_online, IsOnline() ? 1.0f : 0.0f, Time.deltaTime);
            m_colourLerp = Mathf.MoveTowards(m_colourLerp, m_isBlocked ? 1.0f : 0.0f, Time.deltaTime);

            // m_colourLerp 0 gives the orange valid colour and 1 the red blocked one; alpha is
            // reset to 1 because the multiplication scaled it too.
            var col = Color.Lerp(m_runesValidColour, m_runesBlockedColour, m_colourLerp) * m_runeIntensity;
            col.a = 1.0f;

            // A sine with a 16 s period, mapped to 0..1 and scaled by m_online: an online platform
            // glows fully at m_time 4 s and not at all at 12 s.
            var onlinePulse = m_online * (((float)Math.Sin(m_time * Math.PI / 8.0) + 1.0f) * 0.5f);

            var anyActive = m_isActive || m_isBlocked;
            m_runesLit = Mathf.MoveTowards(m_runesLit, anyActive ? 1.0f : 0.0f, Time.deltaTime);
            // The brighter of the steady lit value and the pulse wins, so an active or blocked
            // platform stays fully lit while an idle online one breathes.
            m_model.material.SetColor("_EmissionColor", Color.Lerp(Color.black, col, Math.Max(m_runesLit, onlinePulse)));
        }

        private List<Player> m_playersInRange = new List<Player>();
        public void UpdatePlayerProximity()
        {
            bool isActive = false;
            bool isBlocked = false;
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Runs on every client for its own local player only, using the same activation point
            // as GetActivationPosition.
            if(IsOnline() && ProximityCheck(player.transform.position))
            {
                // player is in range
                if(player.IsTeleportable())
                {
                    if(!player.IsTeleporting())
                    {
                        isActive = true;
                        player.Message(MessageHud.MessageType.Center, Assets.leylineReadyMessage);
                        // Marks this as the platform ConsiderTeleport will use for the next chat
                        // line.
                        LeylineManager.s_activeLeylineForLocalPlayer = this;
                    }
                }
                else
                {
                    // player has an invalid teleport state
                    isBlocked = true;
                    player.Message(MessageHud.MessageType.Center, Assets.leylineBlockedMessage);
                }

                // Only changes are sent, which keeps the half-second poll from flooding RPCs; the
                // local visuals update at once either way.
                if (isActive != m_isActive || isBlocked != m_isBlocked)
                {
                    m_nview.InvokeRPC("SetState", isActive, isBlocked);
                }
                SetState(isActive, isBlocked);
            }
            else if (LeylineManager.s_activeLeylineForLocalPlayer == this)
            {
                LeylineManager.s_activeLeylineForLocalPlayer = null;
            }

            // Clients send no clear when a player walks off, so the owner resets the shared flags
            // once nobody stands within range of the activation point.
            if (m_nview.IsOwner())
            {
                // check if we need to clear the state
                List<Player> playersInRange = new List<Player>();
                Player.GetPlayersInRange(GetActivationPosition(), activationRange, playersInRange);
                if (playersInRange.Count == 0)
                {
                    if (m_isActive || m_isBlocked)
                    {
                        RPC_SetState(0, false, false);
                    }
                }
            }
        }
        
        /// <summary>
        /// Set by ActivateLeyline and cleared when DelayedTeleport ends or the player spawns; the
        /// TakeInput patch blocks input while it is true.
        /// </summary>
        internal static bool holdPlayer = false;
        static IEnumerator DelayedTeleport(Player p, Vector3 pos, Quaternion rot, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Teleportability is checked again after the wait because the player's state may
            // change during it; holdPlayer is cleared either way.
            if (p.IsTeleportable() || p.InGodMode())
            {
                p.TeleportTo(pos, rot, true);
                p.m_lastGroundTouch = 0;
            }
            holdPlayer = false;
        }

        private Vector3 GetActivationPosition()
        {
            return transform.position + transform.up * 0.3f;
        }

        public static void ActivateLeyline(Vector3 destPos, Quaternion destRot)
        {
            var p = Player.m_localPlayer;
            if (p.IsTeleportable() || p.m_godMode)
            {
                GameObject.Instantiate(Assets.teleportVfxPrefab, p.transform.position, p.transform.rotation);

                var profile = Game.instance.GetPlayerProfile();
                // The first leyline used also becomes the custom spawn point when the profile has
                // none.
                if (!profile.HaveCustomSpawnPoint())
                {
                    profile.SetCustomSpawnPoint(destPos);
                }

                holdPlayer = true;
                // The coroutine runs on the player object, and input stays held for the two
                // seconds until it fires.
                p.StartCoroutine(DelayedTeleport(p, destPos, destRot, 2));
            }
        }
    }
}
