/*
 * Animates one leaderboard row toward the slot its rank gives it, and fades its glass and
 * rank-label colors between local, leader and other tints. Bind must run first, because every
 * other path writes to the bound rect, glass and label. Prime or the first SetTarget then snaps
 * the row into place. Later SetTarget calls start a timed move that Update advances each frame,
 * with a sideways swing and slight enlargement when the row overtakes others; under reduced motion
 * the move becomes an instant snap.
 */
using UnityEngine;
using UnityEngine.UI;
namespace HopSlash
{
    public sealed class MatchLeaderboardRowState : MonoBehaviour
    {
        private static readonly Color SelfRankTint = new(1, .92f, .55f);
        private static readonly Color LeaderRankTint = new(.65f, 1, .76f);
        public string MemberId;
        public int Rank;
        public bool IsLocal;
        public bool IsLeader;
        public bool Featured;
        public bool IsMoving { get; private set; }
        public bool IsOvertaking { get; private set; }
        /// <summary>
        /// The leader tint is held back until the row has stopped moving and sits at y = 0.
        /// </summary>
        public bool IsSettledLeader => IsLeader && !IsMoving && initialized
            && Mathf.Abs(rect.anchoredPosition.y) < 0.01f;
        public bool TintTransitioning => tintElapsed < TintDuration;
        public Vector2 TargetPosition => target;
        private const float MoveDuration = 0.46f;
        private const float TintDuration = 0.16f;
        private RectTransform rect;
        private LeaderboardGlassGraphic glass;
        private Text rankLabel;
        private Vector2 start, target;
        private Color tintStart, tintTarget, rankTintStart, rankTintTarget;
        private float elapsed, tintElapsed = TintDuration, startScale = 1;
        private bool initialized, reducedMotion;

        public void Bind(LeaderboardGlassGraphic surface, Text label)
        {
            rect = (RectTransform)transform;
            glass = surface;
            rankLabel = label;
        }

        /// <summary>
        /// Places the row without animation under its previous rank, so the next SetTarget can
        /// compare against that rank to detect an overtake.
        /// </summary>
        public void Prime(Vector2 position, int previousRank, bool local)
        {
            Rank = previousRank;
            IsLocal = local;
            initialized = true;
            rect.anchoredPosition = start = target = position;
            SetTint(local ? GameUI.MatchSelfTint : GameUI.MatchOtherTint,
                local ? SelfRankTint : GameUI.White, true);
        }

        public void SetTarget(Vector2 position, int rank, bool local, bool leader, bool reduced)
        {
            int previousRank = Rank;
            bool previousLeader = IsLeader;
            Rank = rank;
            IsLocal = local;
            IsLeader = leader;
            reducedMotion = reduced;
            if (!initialized)
            {
                initialized = true;
                target = start = rect.anchoredPosition = position;
                SetTint(local ? GameUI.MatchSelfTint : leader ? GameUI.MatchLeaderTint : GameUI.MatchOtherTint,
                    local ? SelfRankTint : leader ? LeaderRankTint : GameUI.White, true);
                return;
            }
            // A move starts only when the new slot is more than 0.1 units from the old target. If
            // the row already sits there, it settles at once. The move counts as overtaking when
            // the rank number dropped and the row rises by more than 0.5.
            if ((target - position).sqrMagnitude > 0.01f)
            {
                start = rect.anchoredPosition;
                target = position;
                startScale = rect.localScale.x;
                elapsed = 0;
                IsMoving = (start - target).sqrMagnitude > 0.01f;
                IsOvertaking = IsMoving && rank < previousRank && target.y > start.y + 0.5f;
                if (!IsMoving)
                    Settle();
            }
            if (local)
                SetTint(GameUI.MatchSelfTint, SelfRankTint, true);
            else if (previousLeader && !leader)
                SetTint(GameUI.MatchOtherTint, GameUI.White, true);
            if (reducedMotion)
                Settle();
            RefreshTintTarget();
            if (reducedMotion)
                SetTint(tintTarget, rankTintTarget, true);
        }

        private void Update()
        {
            if (!initialized || !rect || !glass)
                return;
            var app = HopSlashApp.Instance;
            // Whenever an app instance exists, the app's setting takes precedence over the flag
            // passed to SetTarget.
            if (app ? app.Settings.reducedMotion : reducedMotion)
            {
                Settle();
                RefreshTintTarget();
                SetTint(tintTarget, rankTintTarget, true);
                return;
            }
            // Frame time is capped at 0.05 s, so a hitch advances the animation by at most that
            // much.
            float delta = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (IsMoving)
            {
                elapsed += delta;
                float raw = Mathf.Clamp01(elapsed / MoveDuration);
                // Smootherstep 6t⁵ − 15t⁴ + 10t³ starts and ends at zero speed, and gives 0.5 at t
                // = 0.5.
                float eased = raw * raw * raw * (raw * (raw * 6 - 15) + 10);
                // The swing follows sin(eased·π), peaking midway and returning to zero. It pushes
                // the row right by 18 minus its clamped start x (start.x 0 gives 18 units, 10
                // gives 8, 18 or more gives 0). It also adds up to 0.025 to the scale, so a row
                // starting at scale 1 peaks at 1.025. Making it the last sibling draws it over the
                // rows it passes.
                float overtake = IsOvertaking ? Mathf.Sin(eased * Mathf.PI) : 0;
                float outward = overtake * (18 - Mathf.Clamp(start.x, 0, 18));
                Vector2 next = Vector2.LerpUnclamped(start, target, eased);
                rect.anchoredPosition = next + new Vector2(outward, 0);
                float scale = Mathf.LerpUnclamped(startScale, 1, eased) + overtake
                    * Mathf.Clamp(1.025f - startScale, 0, 0.025f);
                rect.localScale = new(scale, scale, 1);
                if (IsOvertaking)
                    rect.SetAsLastSibling();
                if (raw >= 1) Settle();
            }
            RefreshTintTarget();
            // Fades use smoothstep over 0.16 s and finish by writing the exact target colors.
            if (tintElapsed < TintDuration)
            {
                tintElapsed = Mathf.Min(TintDuration, tintElapsed + delta);
                float raw = tintElapsed / TintDuration;
                float eased = raw * raw * (3 - 2 * raw);
                glass.color = Color.LerpUnclamped(tintStart, tintTarget, eased);
                rankLabel.color = Color.LerpUnclamped(rankTintStart, rankTintTarget, eased);
                if (tintElapsed >= TintDuration)
                {
                    glass.color = tintTarget;
                    rankLabel.color = rankTintTarget;
                }
            }
        }
        private void Settle()
        {
            rect.anchoredPosition = target;
            rect.localScale = Vector3.one;
            IsMoving = IsOvertaking = false;
        }
        private void RefreshTintTarget()
        {
            bool settledLeader = IsSettledLeader;
            SetTint(IsLocal ? GameUI.MatchSelfTint : settledLeader ? GameUI.MatchLeaderTint : GameUI.MatchOtherTint,
                IsLocal ? SelfRankTint : settledLeader ? LeaderRankTint : GameUI.White);
        }
        /// <summary>
        /// Immediate sets both current and target colors and cancels any fade. Otherwise a fade
        /// restarts from the current colors only when the target changes, so repeating the same
        /// target every frame doesn't restart it.
        /// </summary>
        private void SetTint(Color tint, Color rankTint, bool immediate = false)
        {
            if (immediate)
            {
                glass.color = tint;
                tintStart = tintTarget = tint;
                rankLabel.color = rankTint;
                rankTintStart = rankTintTarget = rankTint;
                tintElapsed = TintDuration;
            }
            else if (tintTarget != tint || rankTintTarget != rankTint)
            {
                tintStart = glass.color;
                rankTintStart = rankLabel.color;
                tintTarget = tint;
                rankTintTarget = rankTint;
                tintElapsed = 0;
            }
        }
    }
}
