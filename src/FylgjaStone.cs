using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Fylgja
{
    // The stone syncs (RPC) and persists (ZDO) only what matters off the owner's machine; the
    // owning client runs everything.
    public class FylgjaStone : MonoBehaviour, Hoverable, Interactable
    {
        internal const string GlowName = "FylgjaGlow";
        /// <summary>
        /// These keys name saved and synced values, so renaming one orphans what existing stones
        /// already hold.
        /// </summary>
        private const string ZProgram = "fylgja_program";   // synced; program source text
        private const string ZRunning = "fylgja_running";
        private const string ZStep = "fylgja_step";
        private const string ZPos = "fylgja_pos";
        private const string ZCarry = "fylgja_carry";
        private const string ZOffering = "fylgja_offering"; // seconds stored
        private const string ZStatus = "fylgja_status";     // synced; the step being awaited
        private const string ZResting = "fylgja_resting";   // resting at the menhir
        private const string RpcSetProgram = "Fylgja_SetProgram";
        private const string RpcSetRunning = "Fylgja_SetRunning";
        private const string RpcOffer = "Fylgja_Offer";

        private ZNetView m_nview;
        private GameObject m_glow;
        private GameObject m_ghost;

        // Owner-side runtime, reloaded whenever ownership arrives (login, ownership hand-off).
        private bool m_loaded;
        private List<Step> m_program;
        private string m_programSource;   // ZDO text m_program was decoded from
        private int m_step;
        private int m_progress;
        private Vector3 m_pos;
        private Dictionary<string, int> m_carry;
        private float m_actionTimer;
        private float m_waitTimer;
        private float m_syncTimer;
        private float m_offeringDrain;
        private bool m_loopWork;    // real work happened since the stone left the menhir
        private bool m_resting;
        private float m_restTimer;
        private float m_probeTimer;
        private string m_problem;         // localization key of what the stone is waiting for
        private string m_lastStatus;      // last status written to the ZDO

        // Local UI state for members and onlookers; decoded only when the source text changes.
        private List<Step> m_hoverProgram = new List<Step>();
        private string m_hoverSource;
        private int m_hoverActions;
        private readonly RouteView m_route = new RouteView();
        private float m_showRouteUntil;   // hover/recording route display deadline

        internal bool IsValid { get { return m_nview && m_nview.IsValid(); } }
        private ZDO Zdo { get { return m_nview.GetZDO(); } }
        private bool Running { get { return IsValid && Zdo.GetBool(ZRunning, false); } }
        private string ProgramText { get { return IsValid ? Zdo.GetString(ZProgram, "") : ""; } }
        private bool HasProgram { get { return ProgramText.Length > 0; } }
        private float Offering { get { return IsValid ? Zdo.GetFloat(ZOffering, 0f) : 0f; } }

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            Transform glow = FindDeep(transform, GlowName);
            m_glow = glow ? glow.gameObject : null;
        }

        private void Start()
        {
            if (!IsValid) return;
            // Handlers are registered only when the view is valid.
            m_nview.Register<string>(RpcSetProgram, RPC_SetProgram);
            m_nview.Register<bool>(RpcSetRunning, RPC_SetRunning);
            m_nview.Register<int>(RpcOffer, RPC_Offer);
        }

        private void OnDestroy()
        {
            if (m_ghost) Destroy(m_ghost);
            m_route.Destroy();
        }

        private void Update()
        {
            if (!IsValid) return;
            bool running = Running;
            if (m_glow && m_glow.activeSelf != running) m_glow.SetActive(running);

            // Any frame that is not both owned and running clears m_loaded, so the runtime is
            // rebuilt from the ZDO when ownership returns. Anything the owner must keep across a
            // hand-off therefore has to live in the ZDO.
            if (running && m_nview.IsOwner())
                OwnerTick(Time.deltaTime);
            else
                m_loaded = false;   // recompute station/carry/pos on the next owned frame

            // Running is read again because OwnerTick may have stopped the stone this frame, in
            // which case the ghost goes at once.
            UpdateGhost(Running);
            UpdateRoute();
        }

        private void OwnerTick(float dt)
        {
            if (!m_loaded) LoadRuntime();
            // An empty program stops the stone, which also drops its carry.
            if (m_program == null || m_program.Count == 0)
            {
                StopRunning();
                return;
            }
            // Resting skips the offering drain and every action; only the position keeps syncing.
            if (m_resting)
            {
                RestTick(dt);
                SyncPosition(dt);
                return;
            }
            // Drain builds up locally and is written once it reaches a second, so 3.5 s stored
            // becomes about 2.5 after one second. Up to a second of drain is lost when the runtime
            // reloads, because LoadRuntime zeroes it.
            m_offeringDrain += dt;
            if (m_offeringDrain >= 1f)   // writing the ZDO every frame would be wasteful
            {
                float left = Zdo.GetFloat(ZOffering, 0f) - m_offeringDrain;
                m_offeringDrain = 0f;
                Zdo.Set(ZOffering, Mathf.Max(0f, left));
                if (left <= 0f) { StopRunning(); return; }
            }

            Step step = m_program[m_step];
            m_pos = Vector3.MoveTowards(m_pos, step.Stand, FylgjaPlugin.Cfg.Speed.Value * dt);
            // 0.0025 is 0.05 squared, so the stone counts as arrived within 5 cm of the stand
            // point.
            if ((m_pos - step.Stand).sqrMagnitude < 0.0025f)
            {
                if (step.Kind == StepKind.Move) Advance();   // a walk-to-point needs no action
                else
                {
                    m_actionTimer += dt;
                    if (m_actionTimer >= FylgjaPlugin.Cfg.ActionSeconds.Value)
                    {
                        ActionResult result;
                        try { result = FylgjaActions.Execute(step, m_carry, ref m_progress); }
                        catch (Exception e)
                        {
                            // One bad step must not freeze the whole program forever.
                            FylgjaPlugin.Log.LogWarning(
                                "Fylgja step " + step.Kind + " " + step.Prefab +
                                " failed, skipping: " + e.GetBaseException().Message);
                            FylgjaActions.Problem = "$fylgja_p_error";
                            result = ActionResult.Done;
                        }
                        if (FylgjaActions.DidWork) m_loopWork = true;
                        m_problem = FylgjaActions.Problem;
                        // Written after every action so that DropCarry and the next owner, which
                        // both read the ZDO, see the current carry.
                        Zdo.Set(ZCarry, ProgramCodec.EncodeCarry(m_carry));
                        // Time from every retry adds up here. WaitTimeout therefore bounds the
                        // total wait on a step and then advances, even while the step still asks
                        // for a retry.
                        m_waitTimer += m_actionTimer;
                        m_actionTimer = 0f;
                        if (result == ActionResult.Done || m_waitTimer >= FylgjaPlugin.Cfg.WaitTimeout.Value)
                            Advance();
                        else
                            WriteStatus();
                    }
                }
            }
            SyncPosition(dt);
        }

        private void SyncPosition(float dt)
        {
            m_syncTimer -= dt;
            if (m_syncTimer > 0f) return;
            // Reset to 0.2 s, so the position is written at most five times a second.
            m_syncTimer = 0.2f;
            Zdo.Set(ZPos, m_pos);
        }

        private void Advance()
        {
            // Wraps to step 0; OwnerTick has already ensured the program is not empty.
            m_step = (m_step + 1) % m_program.Count;
            m_progress = 0;
            m_actionTimer = 0f;
            m_waitTimer = 0f;
            Zdo.Set(ZStep, m_step);
            if (m_step == 0)
            {
                // A loop that did nothing means idle: go rest at the menhir instead of walking
                // the whole program again.
                if (!m_loopWork) EnterRest();
                // Cleared either way, so each loop is judged only on its own work.
                m_loopWork = false;
            }
            WriteStatus();
        }

        private void EnterRest()
        {
            m_resting = true;
            m_restTimer = 0f;
            // A fresh rest waits a full probe interval. LoadRuntime zeroes this timer, so a stone
            // reloaded while resting probes on its first tick.
            m_probeTimer = FylgjaPlugin.Cfg.RestProbeSeconds.Value;
            Zdo.Set(ZResting, true);
        }

        // At the menhir: wake on demand — the moment the program's sources hold something and
        // there is carry space, or after the max rest — and drain no offering meanwhile.
        private void RestTick(float dt)
        {
            // While resting, the walker drifts back to the first step's stand point, where it
            // resumes.
            m_pos = Vector3.MoveTowards(m_pos, m_program[0].Stand, FylgjaPlugin.Cfg.Speed.Value * dt);
            m_restTimer += dt;
            m_probeTimer -= dt;
            if (m_probeTimer > 0f) return;
            m_probeTimer = FylgjaPlugin.Cfg.RestProbeSeconds.Value;
            // Only sources holding something count, and only while there is room to carry it.
            bool roomToCarry = FylgjaActions.Total(m_carry) < FylgjaPlugin.Cfg.CarryCapacity.Value;
            // The rest limit wakes the stone regardless. The carry check runs first, so a full
            // carry costs no sphere queries.
            if (m_restTimer >= FylgjaPlugin.Cfg.RestMaxSeconds.Value ||
                (roomToCarry && FylgjaActions.SourcesHaveItems(m_program)))
            {
                m_resting = false;
                m_loopWork = false;
                m_step = 0;
                Zdo.Set(ZStep, 0);
                Zdo.Set(ZResting, false);
                WriteStatus();
            }
        }

        // Skipped on repeats so a waiting step does not keep writing identical values to the ZDO.
        private void WriteStatus()
        {
            // Step index + localization key, packed as "index|key", so the hover can name the
            // exact step the stone is waiting on.
            string status = m_step + "|" + m_problem;
            if (status == m_lastStatus) return;
            m_lastStatus = status;
            Zdo.Set(ZStatus, status);
        }

        private void LoadRuntime()
        {
            string text = ProgramText;
            // m_programSource starts null, so the first load always decodes.
            if (text != m_programSource)
            {
                m_programSource = text;
                m_program = ProgramCodec.Decode(text);
            }
            m_step = m_program.Count > 0
                ? Mathf.Clamp(Zdo.GetInt(ZStep, 0), 0, m_program.Count - 1) : 0;
            m_pos = Zdo.GetVec3(ZPos, m_program.Count > 0 ? m_program[0].Stand : transform.position);
            m_carry = ProgramCodec.DecodeCarry(Zdo.GetString(ZCarry, ""));
            m_progress = 0;
            m_actionTimer = 0f;
            m_waitTimer = 0f;
            m_offeringDrain = 0f;
            m_resting = Zdo.GetBool(ZResting, false);   // resting persists; re-waking recomputes
            m_loopWork = false;
            m_restTimer = 0f;
            m_probeTimer = 0f;
            m_problem = null;
            m_lastStatus = null;   // forces the next status write
            m_loaded = true;
        }

        private void StopRunning()
        {
            Zdo.Set(ZRunning, false);
            Zdo.Set(ZResting, false);
            Zdo.Set(ZStatus, "");
            DropCarry();
            m_loaded = false;
        }

        // Anything still in the virtual carry comes out as real items at the stone.
        internal void DropCarry()
        {
            if (!IsValid) return;
            // Read from the ZDO rather than m_carry, so this works whether or not a runtime is
            // loaded. Items are spawned 1.2 m in front of the stone.
            Dictionary<string, int> carry = ProgramCodec.DecodeCarry(Zdo.GetString(ZCarry, ""));
            Vector3 spot = transform.position + transform.forward * 1.2f;
            foreach (var pair in carry) Items.Spawn(pair.Key, pair.Value, spot);
            // Cleared so the same carry cannot be dropped twice.
            Zdo.Set(ZCarry, "");
        }

        // ----- client → owner -----

        internal void SendProgram(string program)
        {
            if (IsValid) m_nview.InvokeRPC(RpcSetProgram, program);
        }

        private void SetRunning(bool run)
        {
            if (IsValid) m_nview.InvokeRPC(RpcSetRunning, run);
        }

        private void RPC_SetProgram(long sender, string program)
        {
            // Every RPC handler ignores calls unless this client owns the stone, so only the owner
            // writes these values.
            if (!m_nview.IsOwner()) return;
            // Stopping first drops the carry gathered under the old program.
            if (Running) StopRunning();
            Zdo.Set(ZProgram, program);
            // A new program restarts from step 0, and clearing m_loaded makes the owner decode it
            // afresh.
            Zdo.Set(ZStep, 0);
            m_loaded = false;
        }

        private void RPC_SetRunning(long sender, bool run)
        {
            if (!m_nview.IsOwner()) return;
            if (!run) { if (Running) StopRunning(); return; }
            // Both checks are repeated owner-side: only the owner is allowed to drain the
            // offering ZDO, and a stale client must not be able to start a motion.
            List<Step> program = ProgramCodec.Decode(ProgramText);
            if (program.Count == 0 || Offering <= 0f) return;
            Zdo.Set(ZStep, 0);
            // Starting always places the walker at the first step's stand point and clears any
            // rest or status left from before.
            Zdo.Set(ZPos, program[0].Stand);
            Zdo.Set(ZResting, false);
            Zdo.Set(ZStatus, "");
            Zdo.Set(ZRunning, true);
            m_loaded = false;
        }

        private void RPC_Offer(long sender, int seconds)
        {
            if (!m_nview.IsOwner()) return;
            float cap = FylgjaPlugin.Cfg.MaxOfferingSeconds.Value;
            // 500 s stored plus 300 with a 600 cap stores 600.
            float next = Mathf.Min(Zdo.GetFloat(ZOffering, 0f) + seconds, cap);
            Zdo.Set(ZOffering, next);
        }

        // ----- visuals -----

        private void UpdateGhost(bool running)
        {
            if (!running)
            {
                if (m_ghost) Destroy(m_ghost);
                return;
            }
            // The owner uses its local position, other clients the synced one (~5x/second),
            // so the ghost is smoothed toward the target locally.
            Vector3 target = ((m_nview.IsOwner() && m_loaded) ? m_pos : Zdo.GetVec3(ZPos, transform.position))
                             + Vector3.up * 0.25f;
            if (!m_ghost)
            {
                // The first frame places the ghost directly at the target with no smoothing.
                m_ghost = GhostVisual.Create(target);
                return;
            }
            float dt = Time.deltaTime;
            Vector3 prev = m_ghost.transform.position;
            // This is frame-rate independent: the gap shrinks by a factor of e^(-10t) over t
            // seconds, so at 60 fps k is about 0.15.
            float k = 1f - Mathf.Exp(-10f * dt);   // ~0.07 s to close half the gap
            Vector3 next = Vector3.Lerp(prev, target, k);
            Vector3 move = next - prev;
            // Turning ignores height. Moves under 1 mm skip the turn, so LookRotation never gets a
            // zero vector.
            move.y = 0f;
            if (move.sqrMagnitude > 1e-6f)
                m_ghost.transform.rotation =
                    Quaternion.Slerp(m_ghost.transform.rotation, Quaternion.LookRotation(move), dt * 8f);
            m_ghost.transform.position = next;
        }

        // The route line shows while this stone is being recorded, and for a while after the
        // local player aims at it.
        private void UpdateRoute()
        {
            Player local = Player.m_localPlayer;
            if (local)
            {
                GameObject hover = local.GetHoverObject();
                if (hover && hover.GetComponentInParent<FylgjaStone>() == this)
                    m_showRouteUntil = Time.time + FylgjaPlugin.Cfg.RouteDisplaySeconds.Value;
            }
            if (Recorder.IsRecordingFor(this))
            {
                var recSteps = Recorder.CurrentSteps;
                m_route.Show(recSteps, "rec:" + (recSteps != null ? recSteps.Count : 0));
                return;
            }
            if (Time.time < m_showRouteUntil)
            {
                RefreshHoverProgram();
                m_route.Show(m_hoverProgram, m_hoverSource);
                return;
            }
            m_route.Hide();
        }

        // Re-decodes the program text only when it actually changed.
        private void RefreshHoverProgram()
        {
            string text = ProgramText;
            if (text == m_hoverSource) return;
            m_hoverSource = text;
            m_hoverProgram = ProgramCodec.Decode(text);
            m_hoverActions = ProgramCodec.ActionCount(m_hoverProgram);
        }

        private static string Describe(Step step)
        {
            string amount = step.All ? "$fylgja_all" : "x" + step.Amount;
            switch (step.Kind)
            {
                case StepKind.Take: return "$fylgja_d_take " + Items.SharedName(step.Prefab) + " " + amount;
                case StepKind.Put: return "$fylgja_d_put " + Items.SharedName(step.Prefab) + " " + amount;
                case StepKind.Use:
                {
                    // prefab packs item and button as item@button
                    int cut = step.Prefab.IndexOf('@');
                    string item = cut > 0 ? step.Prefab.Substring(0, cut) : step.Prefab;
                    string button = cut > 0 ? step.Prefab.Substring(cut + 1) : "?";
                    return Items.SharedName(item) + " " + amount + " → " + button;
                }
                case StepKind.Interact:
                    // The "!alt" marker is stripped from the label.
                    return "$fylgja_d_interact " + step.Prefab.Replace("!alt", "");
                case StepKind.Gather:
                    return "$fylgja_d_gather " + string.Join(", ",
                        step.Prefab.Split(';').Where(s => s.Length > 0).Select(Items.SharedName).ToArray());
                case StepKind.Empty: return "$fylgja_d_empty";
                case StepKind.Harvest:
                    return "$fylgja_d_harvest " + string.Join(", ",
                        step.Prefab.Split(';').Where(s => s.Length > 0).Select(Harvest.CropLabel).ToArray());
                default:
                    // an instruction this version does not run: explain instead of leaving a blank line
                    return "$fylgja_p_rerecord";
            }
        }

        // ----- Hoverable / Interactable -----

        public float GetHoverOffset() { return 0f; }

        public string GetHoverName() { return "$piece_fylgjastone"; }

        public string GetHoverText()
        {
            if (!IsValid) return "";
            RefreshHoverProgram();
            bool recording = Recorder.IsRecordingFor(this);
            bool running = Running;
            StringBuilder sb = new StringBuilder("$piece_fylgjastone\n");
            if (recording)
                sb.Append("<color=#ff9b6b>$fylgja_state_recording</color>\n");
            else if (running)
                sb.Append("<color=#9be2ff>$fylgja_state_running</color>\n");
            else if (m_hoverActions > 0)
                sb.Append("$fylgja_state_idle\n");
            else
                sb.Append("$fylgja_state_empty\n");
            if (m_hoverActions > 0)
                sb.Append(string.Format("$fylgja_steps: {0}\n", m_hoverActions));
            // Rounded up, so any offering left shows at least 0:01, and 125.3 s shows as 2:06.
            int secs = Mathf.CeilToInt(Offering);
            sb.Append(string.Format("$fylgja_offering: {0}:{1:00}\n", secs / 60, secs % 60));
            if (running) AppendStatus(sb);
            if (recording)
            {
                string all = FylgjaPlugin.Cfg.AllModeKey.Value.ToString();
                sb.Append("$fylgja_allmode: " +
                          (Recorder.AllMode ? "<color=#9be29b>$fylgja_on</color>" : "$fylgja_off") +
                          " [<color=yellow><b>" + all + "</b></color>]\n");
            }

            if (recording)
            {
                sb.Append("[<color=yellow><b>$KEY_Use</b></color>] $fylgja_finish\n");
                sb.Append("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $fylgja_cancel");
            }
            else
            {
                if (m_hoverActions > 0)
                    sb.Append("[<color=yellow><b>$KEY_Use</b></color>] " +
                              (running ? "$fylgja_stop" : "$fylgja_start") + "\n");
                sb.Append("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $fylgja_record\n");
                sb.Append("$fylgja_offer_hint");
            }
            return Localization.instance.Localize(sb.ToString());
        }

        // What the stone is doing now: which step it is on (counting only action steps) and what
        // it is waiting for.
        private void AppendStatus(StringBuilder sb)
        {
            if (Zdo.GetBool(ZResting, false))
            {
                sb.Append("<color=#9be2ff>$fylgja_resting</color>\n");
                return;
            }
            string status = Zdo.GetString(ZStatus, "");
            int cut = status.IndexOf('|');
            // A missing separator, an unparsable index or an empty decoded program shows no step
            // line.
            if (cut < 0 || !int.TryParse(status.Substring(0, cut), out int step) ||
                m_hoverProgram.Count == 0) return;
            string problem = status.Substring(cut + 1);
            // The stone may have only just synced this program; the step index can then point past
            // the newly decoded walk and must be clamped instead of indexing out of range.
            step = Mathf.Clamp(step, 0, m_hoverProgram.Count - 1);
            // Walk steps are skipped: name the next step that does something.
            int shown = -1;
            // The search starts at the current step and wraps. For [Move, Move, Take, Move, Put]
            // at step 3, it names the Put as action 2.
            for (int k = 0; k < m_hoverProgram.Count; k++)
            {
                int candidate = (step + k) % m_hoverProgram.Count;
                if (m_hoverProgram[candidate].Kind != StepKind.Move)
                {
                    shown = candidate;
                    break;
                }
            }
            if (shown >= 0)
            {
                int ordinal = m_hoverProgram.Take(shown + 1).Count(s => s.Kind != StepKind.Move);
                sb.Append(string.Format("$fylgja_next ({0}/{1}): {2}\n",
                    ordinal, m_hoverActions, Describe(m_hoverProgram[shown])));
            }
            if (problem.Length > 0)
                sb.Append("<color=#ff8a80>" + problem + "</color>\n");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use is ignored, and only the local player can drive the stone from this client.
            if (hold || !IsValid) return false;
            Player player = user as Player;
            if (!player || player != Player.m_localPlayer) return false;

            if (Recorder.IsRecordingFor(this))
            {
                if (alt) Recorder.Cancel("$fylgja_cancelled");
                else Recorder.Finish();
                return true;
            }
            // While another stone is being recorded, this one refuses use.
            if (Recorder.Recording)
            {
                Notify(player, "$fylgja_busy");
                return false;
            }
            if (alt)
            {
                if (Running) SetRunning(false);   // bringing it back in hand stops the wandering
                Recorder.Begin(this, player);
                return true;
            }
            if (!HasProgram) { Notify(player, "$fylgja_noprogram"); return false; }
            if (Running)
            {
                SetRunning(false);
                Notify(player, "$fylgja_released");
                return true;
            }
            // Checked here only for the message; RPC_SetRunning repeats the check on the owner.
            if (Offering <= 0f) { Notify(player, "$fylgja_needoffer"); return false; }
            SetRunning(true);
            Notify(player, "$fylgja_awakened");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            Player player = user as Player;
            if (!player || item == null || !IsValid) return false;
            if (Items.PrefabName(item) != FylgjaPlugin.Cfg.OfferingItem.Value) return false;
            // Allows up to one second over the cap, and RPC_Offer still clamps the stored value.
            // For example, a 600 cap with 300 per offering still accepts at 301 stored.
            if (Offering + FylgjaPlugin.Cfg.SecondsPerOffering.Value >
                FylgjaPlugin.Cfg.MaxOfferingSeconds.Value + 1f)
            {
                Notify(player, "$fylgja_offerfull");
                return true;   // consumed the keypress; nothing else should happen
            }
            // The item leaves the local inventory before the RPC is sent. The seconds are rounded
            // because the RPC carries an int.
            player.GetInventory().RemoveItem(item.m_shared.m_name, 1, -1, true);
            m_nview.InvokeRPC(RpcOffer, Mathf.RoundToInt(FylgjaPlugin.Cfg.SecondsPerOffering.Value));
            Notify(player, "$fylgja_offered");
            return true;
        }

        internal static void Notify(Player player, string text)
        {
            if (!player) return;
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(text));
        }

        /// <summary>
        /// Searches depth-first. The first match in child order wins, and null comes back when none
        /// exists.
        /// </summary>
        private static Transform FindDeep(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                Transform found = FindDeep(child, name);
                if (found) return found;
            }
            return null;
        }
    }
}
