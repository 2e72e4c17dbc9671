/*
 * Pulses a health bar and permanently widens it when the player's maximum health rises. A pickup
 * calls Play, directly or through the static PlayForPlayer, which finds bars by player ID. Play
 * starts a coroutine that grows the width target, either by tweening its RectTransform size or its
 * scale, and resizes extra rects by the same ratio. It can shift positions so the left edge stays
 * put, then punches and settles the pulse scale and runs sparks. Separately, LateUpdate re-derives
 * the width from current maximum health against a baseline, but not while the coroutine runs, and
 * lays the foreground and damage trail fills onto the width target's bounds each frame.
 */
using System.Collections;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.UI
{
    public class HealthUpgradeBarFeedback : MonoBehaviour
    {
        [Header("Pulse")]
        [SerializeField] private Transform target;
        /// <summary>
        /// Transform whose width grows; Awake sets it to target when unassigned, and in that case
        /// the pulse and the width growth share one scale.
        /// </summary>
        [SerializeField] private Transform widthTarget;
        /// <summary>
        /// Extra rects resized by the same ratio as the width target, each capped at its own width
        /// recorded in Awake times maxWidthScale.
        /// </summary>
        [SerializeField] private RectTransform[] additionalWidthTargets;
        /// <summary>
        /// Rect whose left edge the foreground and the extra rects align to; when unset, the width
        /// target is used instead.
        /// </summary>
        [SerializeField] private RectTransform leftEdgeReference;
        [SerializeField] private RectTransform foregroundRect;
        [Tooltip("Delayed damage fill. Shares the foreground's layout as maximum-health upgrades widen the HUD.")]
        [SerializeField] private RectTransform damageTrailRect;
        /// <summary>
        /// The two paddings are subtracted from the reference width to size the foreground fill
        /// inside the frame.
        /// </summary>
        [SerializeField] private float foregroundLeftPadding;
        [SerializeField] private float foregroundRightPadding;
        [SerializeField] private bool matchForegroundHeight;
        /// <summary>
        /// Multiplied component-wise with the settled scale, so a settled (1,1,1) punches out to
        /// (1.08,1.18,1).
        /// </summary>
        [SerializeField] private Vector3 punchScale = new Vector3(1.08f, 1.18f, 1f);
        [SerializeField] private float punchOutDuration = 0.12f;
        [SerializeField] private float settleDuration = 0.22f;
        [SerializeField] private LeanTweenType punchEase = LeanTweenType.easeOutBack;
        [SerializeField] private LeanTweenType settleEase = LeanTweenType.easeOutQuad;

        [Header("Permanent Width Growth")]
        [SerializeField] private bool growWidthOnUpgrade=true;
        [SerializeField] private bool growRectTransformWidth=true;
        [SerializeField] private bool alignAdditionalWidthTargetsToLeftEdge=true;
        [SerializeField] private bool keepLeftEdgeFixed=true;
        /// <summary>
        /// Cap relative to the widths and scale recorded in Awake: a bar authored 200 wide never
        /// exceeds 350.
        /// </summary>
        [SerializeField] private float maxWidthScale=1.75f;
        [SerializeField] private float widthGrowDuration=0.35f;
        [SerializeField] private LeanTweenType widthGrowEase=LeanTweenType.easeOutCubic;

        [Header("Foreground Alignment")]
        [SerializeField] private bool driveForegroundFromWidthTarget=true;
        [SerializeField] private bool forceForegroundLeftPivot=true;

        [Header("Sparks")]
        [SerializeField] private ParticleSystem sparkParticles;
        [SerializeField] private float sparkDuration = 0.45f;
        [SerializeField] private bool stopSparksAfterDuration = true;

        [Header("Persistent Width From Max Health")]
        [Tooltip("Keeps the bar width derived from the player's current MaximumHealth relative to Baseline Maximum Health, so permanent upgrades keep their expanded bar after loading a save or changing scenes. The pickup animation stays in charge while it plays.")]
        [SerializeField] private bool syncWidthToMaxHealth = true;
        [Tooltip("The max health the bar art is authored for (the un-upgraded player baseline). Width scales by currentMax/baseline, clamped by Max Width Scale.")]
        [SerializeField] private float baselineMaximumHealth = 30f;
        /// <summary>
        /// Negative start value, so the first sync that finds a player with a positive maximum
        /// never matches it and always applies a width.
        /// </summary>
        private float _lastSyncedMaximumHealth = -1f;

        /// <summary>
        /// The four fields below are captured once in Awake, before any growth, and every later cap
        /// is computed from them.
        /// </summary>
        private Vector3 _initialScale;
        private Vector3 _initialWidthScale;
        private float _initialWidth;
        private float[] _initialAdditionalWidths;
        /// <summary>
        /// Non-null while PlayRoutine is running; the persistent width sync stands aside until it
        /// is cleared.
        /// </summary>
        private Coroutine _routine;
        /// <summary>
        /// An empty ID makes the player lookup accept the first player that has a Health.
        /// </summary>
        private string _ownerPlayerID;
        private Health _playerHealth;

        private void Awake()
        {
            if (target==null) { target=transform;}
            if (widthTarget==null) { widthTarget=target;}
            _initialScale=target.localScale;
            _initialWidthScale=widthTarget.localScale;
            // A non-rect width target yields 0 here, which later code treats as "use the current
            // width".
            _initialWidth=GetRectWidth(widthTarget as RectTransform);
            StoreAdditionalWidths();

            // Includes inactive parents, so a bar that starts hidden still learns its player ID.
            MMProgressBar ownerBar=GetComponentInParent<MMProgressBar>(true);
            _ownerPlayerID=ownerBar!=null ? ownerBar.PlayerID : string.Empty;
        }

        private void LateUpdate()
        {
            // Width is synced before the foreground, so the fill is laid out against this frame's
            // width.
            SyncWidthToMaxHealthIfChanged();
            SyncForegroundToWidthTarget();
        }

        // Keeps the wider bar across level/session changes, even when no pickup animation is played.
        // Bars without a live player in the scene won't resolve a Health and are skipped.
        private void SyncWidthToMaxHealthIfChanged()
        {
            if (!syncWidthToMaxHealth || !growWidthOnUpgrade || _routine!=null) { return; }

            Health playerHealth=ResolvePlayerHealth();
            if (playerHealth==null) { return; }

            // When a MasterHealth is set, its maximum is the one that counts.
            float currentMaximum=playerHealth.MasterHealth!=null ? playerHealth.MasterHealth.MaximumHealth : playerHealth.MaximumHealth;
            // Only a change in maximum health re-applies the width; an unchanged value costs one
            // comparison per frame.
            if (Mathf.Approximately(currentMaximum,_lastSyncedMaximumHealth)) { return; }

            ApplyPersistentWidth(currentMaximum);
        }

        // The player's Health is looked up lazily and cached. Returns null when no matching player exists.
        private Health ResolvePlayerHealth()
        {
            // Once found, the same Health is reused on every later frame.
            if (_playerHealth!=null) { return _playerHealth; }
            if (!MMSingleton<LevelManager>.HasInstance || LevelManager.Instance.Players==null) { return null; }

            foreach (Character candidate in LevelManager.Instance.Players)
            {
                if (candidate==null) { continue; }
                if (!string.IsNullOrEmpty(_ownerPlayerID) && candidate.PlayerID!=_ownerPlayerID) { continue; }

                // Prefers the character's own Health reference and otherwise searches its
                // children.
                _playerHealth=candidate.CharacterHealth!=null ? candidate.CharacterHealth : candidate.GetComponentInChildren<Health>();
                if (_playerHealth!=null) { return _playerHealth; }
            }

            return null;
        }

        private void ApplyPersistentWidth(float currentMaximumHealth)
        {
            // Recorded before the validity check, so bad values are not retried every frame.
            _lastSyncedMaximumHealth=currentMaximumHealth;
            if (baselineMaximumHealth<=0f || currentMaximumHealth<=0f) { return; }

            // 45/30 gives 1.5; 60/30 gives 2, clamped to 1.75; 20/30 clamps up to 1, so the bar
            // never shrinks below its authored size.
            float scaleRatio=Mathf.Clamp(currentMaximumHealth/baselineMaximumHealth,1f,maxWidthScale);

            RectTransform widthRect=widthTarget as RectTransform;
            // Rect width growth is used when enabled and possible; otherwise the x scale is
            // changed.
            if (growRectTransformWidth && widthRect!=null)
            {
                ApplyPersistentRectWidth(widthRect,scaleRatio);
            }
            else
            {
                ApplyPersistentScaleWidth(scaleRatio);
            }

            ApplyPersistentAdditionalWidths(scaleRatio);
            // Relays the fills at once so they match the new width in the same frame.
            SyncForegroundToWidthTarget();
        }

        private void ApplyPersistentRectWidth(RectTransform rectTransform,float scaleRatio)
        {
            float oldWidth=GetRectWidth(rectTransform);
            // A zero width recorded in Awake (layout not ready) falls back to the current width.
            float fallbackWidth=_initialWidth>0f ? _initialWidth : oldWidth;
            // Computed from the width recorded in Awake, not the current width, so repeated syncs
            // don't compound: 200 at a ratio of 1.5 gives 300.
            float newWidth=Mathf.Min(fallbackWidth*maxWidthScale,fallbackWidth*scaleRatio);
            if (Mathf.Approximately(oldWidth,newWidth)) { return; }

            // Stops any running width tween, which would otherwise overwrite this size on its next
            // tick.
            LeanTween.cancel(rectTransform.gameObject);
            Vector2 size=rectTransform.sizeDelta;
            size.x=newWidth;
            rectTransform.sizeDelta=size;

            if (keepLeftEdgeFixed)
            {
                // Moves by the width change times pivot x: with pivot 0.5, going from 200 to 300
                // shifts right by 50, so the left edge stays where it was.
                rectTransform.anchoredPosition=rectTransform.anchoredPosition+Vector2.right*(newWidth-oldWidth)*Mathf.Max(0f,rectTransform.pivot.x);
            }
        }

        private void ApplyPersistentScaleWidth(float scaleRatio)
        {
            if (widthTarget==null) { return; }

            Vector3 fromScale=widthTarget.localScale;
            // Only x is rescaled, from the scale recorded in Awake, keeping the current y and z.
            Vector3 toScale=new Vector3(Mathf.Min(_initialWidthScale.x*maxWidthScale,_initialWidthScale.x*scaleRatio),fromScale.y,fromScale.z);
            if (Mathf.Approximately(fromScale.x,toScale.x)) { return; }

            LeanTween.cancel(widthTarget.gameObject);
            widthTarget.localScale=toScale;

            if (!keepLeftEdgeFixed) { return; }

            RectTransform widthRect=widthTarget as RectTransform;
            if (widthRect!=null)
            {
                widthRect.anchoredPosition=widthRect.anchoredPosition+Vector2.right*GetLeftEdgeCompensation(widthRect,fromScale,toScale);
            }
            else
            {
                // Shifts by half the scale change, which holds the left edge for an object one
                // unit wide centred on its origin.
                widthTarget.localPosition=widthTarget.localPosition+Vector3.right*((toScale.x-fromScale.x)*0.5f);
            }
        }

        private void ApplyPersistentAdditionalWidths(float scaleRatio)
        {
            if (additionalWidthTargets==null) { return; }

            for (int i=0;i<additionalWidthTargets.Length;i++)
            {
                RectTransform rectTransform=additionalWidthTargets[i];
                if (rectTransform==null) { continue; }

                float oldWidth=GetRectWidth(rectTransform);
                // Uses the width this rect had in Awake, or its current width when none was
                // recorded.
                float initialAdditionalWidth=GetInitialAdditionalWidth(i,oldWidth);
                float fallbackWidth=initialAdditionalWidth>0f ? initialAdditionalWidth : oldWidth;
                float newWidth=Mathf.Min(fallbackWidth*maxWidthScale,fallbackWidth*scaleRatio);
                if (Mathf.Approximately(oldWidth,newWidth)) { continue; }

                LeanTween.cancel(rectTransform.gameObject);
                Vector2 size=rectTransform.sizeDelta;
                size.x=newWidth;
                rectTransform.sizeDelta=size;
                // Repositions against the shared left edge when alignment is enabled, and keeps
                // the current position otherwise.
                rectTransform.anchoredPosition=GetAlignedAdditionalTargetPosition(rectTransform,newWidth,rectTransform.anchoredPosition);
            }
        }

        public void Play()
        {
            // Zero healths skip every width change and only pulse.
            Play(0f,0f);
        }

        public void Play(float previousMaximumHealth,float newMaximumHealth)
        {
            // Restarting stops the old coroutine; its tweens are cancelled inside PlayRoutine and
            // the growth helpers.
            if (_routine!=null) { StopCoroutine(_routine); }
            _routine=StartCoroutine(PlayRoutine(previousMaximumHealth,newMaximumHealth));
        }

        private IEnumerator PlayRoutine(float previousMaximumHealth,float newMaximumHealth)
        {
            if (target==null) { yield break; }

            LeanTween.cancel(target.gameObject);
            Vector3 fromScale=target.localScale;
            // The settled scale is computed from the current scale before the reset on the next
            // line.
            Vector3 settledScale=GetTargetScaleAfterWidthGrowth(previousMaximumHealth,newMaximumHealth);
            // A separate pulse target restarts from its initial scale, so back-to-back pulses
            // don't accumulate scale.
            target.localScale=widthTarget==target ? fromScale : _initialScale;
            // Width growth runs on its own when the width target is separate or grows through its
            // rect size; otherwise the pulse scale tween itself widens the bar.
            if (widthTarget!=target || (growRectTransformWidth && widthTarget is RectTransform))
            {
                PlayWidthGrowth(previousMaximumHealth,newMaximumHealth);
            }
            else
            {
                // With a shared scale-based target, only the position offset is tweened here,
                // since the punch and settle tweens already reach the wider settled scale.
                PlayLeftEdgeOffset(widthTarget,fromScale,settledScale,widthGrowDuration);
            }

            if (sparkParticles!=null) { sparkParticles.Play(true); }

            bool punchDone = false;
            Vector3 punchScaleTarget = Vector3.Scale(settledScale,punchScale);
            // The completion callback sets a flag that the coroutine polls every frame, so settle
            // starts only after the punch ends.
            LeanTween.scale(target.gameObject,punchScaleTarget,punchOutDuration).setEase(punchEase).setOnComplete((System.Action)(() => punchDone = true));
            while (!punchDone) { yield return null; }

            bool settleDone = false;
            LeanTween.scale(target.gameObject,settledScale,settleDuration).setEase(settleEase).setOnComplete((System.Action)(() => settleDone = true));
            while (!settleDone) { yield return null; }

            if (sparkParticles!=null && stopSparksAfterDuration)
            {
                // Sparks run for the rest of sparkDuration: 0.45 - 0.12 - 0.22 leaves 0.11
                // seconds, and never less than zero.
                float remaining=Mathf.Max(0f,sparkDuration-punchOutDuration-settleDuration);
                yield return MMCoroutine.WaitFor(remaining);
                sparkParticles.Stop(true,ParticleSystemStopBehavior.StopEmitting);
            }

            // From the next LateUpdate the max-health sync resumes and may set the width again if
            // maximum health differs from the last synced value.
            _routine=null;
        }

        private Vector3 GetTargetScaleAfterWidthGrowth(float previousMaximumHealth,float newMaximumHealth)
        {
            // Returns the initial scale unless this is a real increase on a shared, scale-based
            // target.
            if (!growWidthOnUpgrade || widthTarget!=target || previousMaximumHealth<=0f || newMaximumHealth<=previousMaximumHealth) { return _initialScale; }
            // A rect target grows through its rect width instead, so the pulse keeps its initial scale.
            if (growRectTransformWidth && target is RectTransform) { return _initialScale; }

            float scaleRatio=Mathf.Clamp(newMaximumHealth/previousMaximumHealth,1f,maxWidthScale);
            // The ratio is relative to the previous maximum: 30 to 45 gives 1.5, and a current x
            // of 1.5 would reach 2.25, capped at 1.75 of the initial x scale.
            return new Vector3(Mathf.Min(_initialWidthScale.x*maxWidthScale,target.localScale.x*scaleRatio),_initialScale.y,_initialScale.z);
        }

        private void PlayWidthGrowth(float previousMaximumHealth,float newMaximumHealth)
        {
            if (!growWidthOnUpgrade || widthTarget==null || previousMaximumHealth<=0f || newMaximumHealth<=previousMaximumHealth) { return; }

            float scaleRatio=Mathf.Clamp(newMaximumHealth/previousMaximumHealth,1f,maxWidthScale);
            Vector3 fromScale=widthTarget.localScale;
            // Growth compounds on the current scale, so the cap is what stops repeated upgrades.
            Vector3 toScale=new Vector3(Mathf.Min(_initialWidthScale.x*maxWidthScale,fromScale.x*scaleRatio),fromScale.y,fromScale.z);

            LeanTween.cancel(widthTarget.gameObject);
            // The rect path also starts the extra rect growth, so it returns before the scale
            // fallback below.
            if (TryPlayRectWidthGrowth(widthTarget as RectTransform,scaleRatio,widthGrowDuration)) { return; }

            LeanTween.scale(widthTarget.gameObject,toScale,widthGrowDuration).setEase(widthGrowEase);
            PlayAdditionalWidthGrowth(scaleRatio,widthGrowDuration);
            PlayLeftEdgeOffset(widthTarget,fromScale,toScale,widthGrowDuration);
        }

        private bool TryPlayRectWidthGrowth(RectTransform rectTransform,float scaleRatio,float duration)
        {
            if (!growRectTransformWidth || rectTransform==null) { return false; }

            float fromWidth=GetRectWidth(rectTransform);
            float maximumWidth=_initialWidth>0f ? _initialWidth*maxWidthScale : fromWidth*maxWidthScale;
            float toWidth=Mathf.Min(maximumWidth,fromWidth*scaleRatio);
            // Returns true even with nothing to change, so the scale tween is not used for a rect
            // that is already at its cap.
            if (Mathf.Approximately(fromWidth,toWidth)) { return true; }

            Vector2 fromSize=rectTransform.sizeDelta;
            Vector2 toSize=new Vector2(toWidth,fromSize.y);
            Vector2 fromPosition=rectTransform.anchoredPosition;
            Vector2 toPosition=fromPosition;
            if (keepLeftEdgeFixed) { toPosition=toPosition+Vector2.right*(toWidth-fromWidth)*Mathf.Max(0f,rectTransform.pivot.x); }

            // Tweens a 0-to-1 value and lerps size and position from it, relaying the fills on
            // every tick so they follow the growth.
            LeanTween.value(rectTransform.gameObject,0f,1f,duration).setEase(widthGrowEase).setOnUpdate((float t)=>
            {
                rectTransform.sizeDelta=Vector2.LerpUnclamped(fromSize,toSize,t);
                rectTransform.anchoredPosition=Vector2.LerpUnclamped(fromPosition,toPosition,t);
                SyncForegroundToWidthTarget();
            });

            PlayAdditionalWidthGrowth(scaleRatio,duration);
            return true;
        }

        private void PlayAdditionalWidthGrowth(float scaleRatio,float duration)
        {
            if (additionalWidthTargets==null) { return; }

            for (int i=0;i<additionalWidthTargets.Length;i++)
            {
                RectTransform rectTransform=additionalWidthTargets[i];
                if (rectTransform==null) { continue; }

                float fromWidth=GetRectWidth(rectTransform);
                float initialAdditionalWidth=GetInitialAdditionalWidth(i,fromWidth);
                // The cap comes from the width recorded in Awake, while growth starts from the
                // current width, as for the main rect.
                float maximumWidth=initialAdditionalWidth>0f ? initialAdditionalWidth*maxWidthScale : fromWidth*maxWidthScale;
                float toWidth=Mathf.Min(maximumWidth,fromWidth*scaleRatio);
                if (Mathf.Approximately(fromWidth,toWidth)) { continue; }

                Vector2 fromSize=rectTransform.sizeDelta;
                Vector2 toSize=new Vector2(toWidth,fromSize.y);
                Vector2 fromPosition=rectTransform.anchoredPosition;
                // The end position is computed once from the final width, so the lerp lands
                // aligned to the reference's left edge.
                Vector2 toPosition=GetAlignedAdditionalTargetPosition(rectTransform,toWidth,fromPosition);

                LeanTween.value(rectTransform.gameObject,0f,1f,duration).setEase(widthGrowEase).setOnUpdate((float t)=>
                {
                    rectTransform.sizeDelta=Vector2.LerpUnclamped(fromSize,toSize,t);
                    rectTransform.anchoredPosition=Vector2.LerpUnclamped(fromPosition,toPosition,t);
                    SyncForegroundToWidthTarget();
                });
            }
        }

        private void PlayLeftEdgeOffset(Transform movedTarget,Vector3 fromScale,Vector3 toScale,float duration)
        {
            // Nothing moves when left-edge holding is off or the x scale does not change.
            if (!keepLeftEdgeFixed || movedTarget==null || Mathf.Approximately(fromScale.x,toScale.x)) { return; }

            RectTransform rectTransform=movedTarget as RectTransform;
            if (rectTransform!=null)
            {
                Vector2 fromPosition=rectTransform.anchoredPosition;
                // The offset is computed once from the start and end scales, then interpolated
                // over the tween.
                Vector2 toPosition=fromPosition+Vector2.right*GetLeftEdgeCompensation(rectTransform,fromScale,toScale);

                LeanTween.value(movedTarget.gameObject,0f,1f,duration).setEase(widthGrowEase).setOnUpdate((float t)=>
                {
                    rectTransform.anchoredPosition=Vector2.LerpUnclamped(fromPosition,toPosition,t);
                });
            }
            else
            {
                Vector3 fromLocalPosition=movedTarget.localPosition;
                float widthDelta=toScale.x-fromScale.x;
                Vector3 toLocalPosition=fromLocalPosition+Vector3.right*(widthDelta*0.5f);

                LeanTween.value(movedTarget.gameObject,0f,1f,duration).setEase(widthGrowEase).setOnUpdate((float t)=>
                {
                    movedTarget.localPosition=Vector3.LerpUnclamped(fromLocalPosition,toLocalPosition,t);
                });
            }
        }

        /// <summary>
        /// With no separate reference: width times pivot times scale change, so 200 wide, pivot
        /// 0.5, scale 1 to 1.5 gives 50. Otherwise the negated reference left edge in the target's
        /// local space times the change: an edge at -100 with a change of 0.5 gives +50.
        /// </summary>
        private float GetLeftEdgeCompensation(RectTransform movedTarget,Vector3 fromScale,Vector3 toScale)
        {
            RectTransform referenceRect=leftEdgeReference!=null ? leftEdgeReference : movedTarget;
            if (referenceRect==movedTarget)
            {
                // Falls back to sizeDelta when the layout has not computed a rect width yet.
                float movedWidth=movedTarget.rect.width;
                if (movedWidth<=0f) { movedWidth=movedTarget.sizeDelta.x; }
                return movedWidth*Mathf.Max(0f,movedTarget.pivot.x)*(toScale.x-fromScale.x);
            }

            float referenceLeftEdge=GetReferenceLeftEdgeInTargetSpace(referenceRect,movedTarget);
            return -referenceLeftEdge*(toScale.x-fromScale.x);
        }

        private Vector2 GetAlignedAdditionalTargetPosition(RectTransform rectTransform,float targetWidth,Vector2 fallbackPosition)
        {
            // Keeps the current position when alignment is off or not possible.
            if (!alignAdditionalWidthTargetsToLeftEdge || rectTransform==null || !keepLeftEdgeFixed) { return fallbackPosition; }

            RectTransform referenceRect=leftEdgeReference!=null ? leftEdgeReference : widthTarget as RectTransform;
            if (referenceRect==null || rectTransform.parent==null) { return fallbackPosition; }

            float referenceLeftEdgeInParentSpace=GetReferenceLeftEdgeInParentSpace(referenceRect,rectTransform.parent);
            // Converts the parent-space position into anchored space for any anchor setup.
            float anchorOffsetX=rectTransform.localPosition.x-rectTransform.anchoredPosition.x;
            // Left edge 10, width 300 and pivot 0.5 put the pivot at 160 in parent space, minus
            // the anchor offset.
            return new Vector2(referenceLeftEdgeInParentSpace+targetWidth*rectTransform.pivot.x-anchorOffsetX,fallbackPosition.y);
        }

        /// <summary>
        /// Takes the smallest x of the four world corners mapped into the parent, which stays
        /// correct when the reference is rotated or mirrored.
        /// </summary>
        private static float GetReferenceLeftEdgeInParentSpace(RectTransform reference,Transform parent)
        {
            Vector3[] corners=new Vector3[4];
            reference.GetWorldCorners(corners);

            float minX=float.MaxValue;
            for (int i=0;i<corners.Length;i++)
            {
                Vector3 localPoint=parent.InverseTransformPoint(corners[i]);
                minX=Mathf.Min(minX,localPoint.x);
            }

            return minX;
        }

        private void SyncForegroundToWidthTarget()
        {
            if (!driveForegroundFromWidthTarget || foregroundRect==null) { return; }

            RectTransform referenceRect=leftEdgeReference!=null ? leftEdgeReference : widthTarget as RectTransform;
            if (referenceRect==null || foregroundRect.parent==null) { return; }

            float referenceWidth=GetRectWidth(referenceRect);
            // A 300-wide reference with paddings of 8 and 8 gives 284; the result never goes below
            // zero.
            float innerWidth=Mathf.Max(0f,referenceWidth-foregroundLeftPadding-foregroundRightPadding);
            Vector2 size=foregroundRect.sizeDelta;
            size.x=innerWidth;
            if (matchForegroundHeight) { size.y=referenceRect.rect.height; }
            foregroundRect.sizeDelta=size;

            // Left anchors and a left pivot make the localPosition x below equal the fill's left
            // edge.
            if (forceForegroundLeftPivot)
            {
                foregroundRect.anchorMin=new Vector2(0f,foregroundRect.anchorMin.y);
                foregroundRect.anchorMax=new Vector2(0f,foregroundRect.anchorMax.y);
                foregroundRect.pivot=new Vector2(0f,foregroundRect.pivot.y);
            }

            float referenceLeftEdgeInParentSpace=GetReferenceLeftEdgeInParentSpace(referenceRect,foregroundRect.parent);
            Vector3 position=foregroundRect.localPosition;
            // With pivot x at 0, this is the reference's left edge plus the left padding.
            position.x=referenceLeftEdgeInParentSpace+foregroundLeftPadding+innerWidth*foregroundRect.pivot.x;
            foregroundRect.localPosition=position;

            // Keep the trail damage fill locked to the same bounds as the alive fill.
            if (damageTrailRect!=null)
            {
                damageTrailRect.anchorMin=foregroundRect.anchorMin;
                damageTrailRect.anchorMax=foregroundRect.anchorMax;
                damageTrailRect.pivot=foregroundRect.pivot;
                damageTrailRect.sizeDelta=foregroundRect.sizeDelta;
                // Copied after anchors, pivot and size so the trail uses the same anchor frame as
                // the foreground.
                damageTrailRect.anchoredPosition3D=foregroundRect.anchoredPosition3D;
            }
        }

        private void StoreAdditionalWidths()
        {
            if (additionalWidthTargets==null) { return; }

            // One slot per entry; null entries store 0 and later fall back to the current width.
            _initialAdditionalWidths=new float[additionalWidthTargets.Length];
            for (int i=0;i<additionalWidthTargets.Length;i++)
            {
                _initialAdditionalWidths[i]=GetRectWidth(additionalWidthTargets[i]);
            }
        }

        private float GetInitialAdditionalWidth(int index,float fallback)
        {
            // Out-of-range indices and zero stored widths both return the caller's fallback.
            if (_initialAdditionalWidths==null || index<0 || index>=_initialAdditionalWidths.Length) { return fallback; }

            float storedWidth=_initialAdditionalWidths[index];
            return storedWidth>0f ? storedWidth : fallback;
        }

        private static float GetRectWidth(RectTransform rectTransform)
        {
            if (rectTransform==null) { return 0f; }
            // Uses the laid-out width, or sizeDelta when layout has not produced one yet.
            float width=rectTransform.rect.width;
            if (width<=0f) { width=rectTransform.sizeDelta.x; }
            return width;
        }

        /// <summary>
        /// Same corner minimum as the parent-space version, mapped into the target's own local
        /// space.
        /// </summary>
        private static float GetReferenceLeftEdgeInTargetSpace(RectTransform reference,RectTransform target)
        {
            Vector3[] corners=new Vector3[4];
            reference.GetWorldCorners(corners);

            float minX=float.MaxValue;
            for (int i=0;i<corners.Length;i++)
            {
                Vector3 localPoint=target.InverseTransformPoint(corners[i]);
                minX=Mathf.Min(minX,localPoint.x);
            }

            return minX;
        }

        public static void PlayForPlayer(string playerID)
        {
            PlayForPlayer(playerID,0f,0f);
        }

        public static void PlayForPlayer(string playerID,float previousMaximumHealth,float newMaximumHealth)
        {
            // Does nothing when no GUIManager is present or it has no health bar list.
            if (!MMSingleton<GUIManager>.HasInstance || GUIManager.Instance.HealthBars==null) { return; }

            foreach (MMProgressBar healthBar in GUIManager.Instance.HealthBars)
            {
                // Every bar whose ID matches is played, so several bars for one player all react.
                if (healthBar==null || healthBar.PlayerID!=playerID) { continue; }

                // Searches the bar's children first, then its parents, both including inactive
                // objects.
                HealthUpgradeBarFeedback feedback=healthBar.GetComponentInChildren<HealthUpgradeBarFeedback>(true);
                if (feedback==null) { feedback=healthBar.GetComponentInParent<HealthUpgradeBarFeedback>(true); }
                if (feedback!=null)
                {
                    feedback.Play(previousMaximumHealth,newMaximumHealth);
                }
                else
                {
                    // A bar with no feedback component still gets a basic pulse.
                    PlayFallbackPulse(healthBar.transform,previousMaximumHealth,newMaximumHealth);
                }
            }
        }

        /// <summary>
        /// Fixed durations and a 1.75 cap relative to the current scale; the serialized settings of
        /// any instance do not apply here.
        /// </summary>
        private static void PlayFallbackPulse(Transform target,float previousMaximumHealth,float newMaximumHealth)
        {
            if (target==null) { return; }

            LeanTween.cancel(target.gameObject);
            Vector3 originalScale=target.localScale;
            Vector3 finalScale=originalScale;
            if (previousMaximumHealth>0f && newMaximumHealth>previousMaximumHealth)
            {
                float scaleRatio=Mathf.Clamp(newMaximumHealth/previousMaximumHealth,1f,1.75f);
                finalScale=new Vector3(originalScale.x*scaleRatio,originalScale.y,originalScale.z);
            }
            PlayFallbackLeftEdgeOffset(target,originalScale,finalScale,0.32f);
            Vector3 punchScale=Vector3.Scale(finalScale,new Vector3(1.06f,1.12f,1f));
            LeanTween.scale(target.gameObject,punchScale,0.12f).setEase(LeanTweenType.easeOutBack).setOnComplete((System.Action)(() =>
            {
                // Checks again because the object may have been destroyed during the punch.
                if (target!=null) { LeanTween.scale(target.gameObject,finalScale,0.2f).setEase(LeanTweenType.easeOutQuad); }
            }));
        }

        private static void PlayFallbackLeftEdgeOffset(Transform target,Vector3 fromScale,Vector3 toScale,float duration)
        {
            if (target==null || Mathf.Approximately(fromScale.x,toScale.x)) { return; }

            RectTransform rectTransform=target as RectTransform;
            if (rectTransform!=null)
            {
                Vector2 fromPosition=rectTransform.anchoredPosition;
                // Falls back to sizeDelta when the layout has not computed a rect width yet.
                float rectWidth=rectTransform.rect.width;
                if (rectWidth<=0f) { rectWidth=rectTransform.sizeDelta.x; }
                // Width times pivot times scale change, the same formula as the self-reference
                // case of GetLeftEdgeCompensation.
                Vector2 toPosition=fromPosition+Vector2.right*(rectWidth*Mathf.Max(0f,rectTransform.pivot.x)*(toScale.x-fromScale.x));

                LeanTween.value(target.gameObject,0f,1f,duration).setEase(LeanTweenType.easeOutCubic).setOnUpdate((float t)=>
                {
                    rectTransform.anchoredPosition=Vector2.LerpUnclamped(fromPosition,toPosition,t);
                });
            }
        }
    }
}
