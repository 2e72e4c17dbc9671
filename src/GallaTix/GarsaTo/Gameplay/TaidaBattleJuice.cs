/*
 * Drives pooled visual and audio feedback for a boss fight with up to four shield eyes, built on
 * TopDownEngine Health and Feel events. The constructor creates every pooled object once, under
 * one child root: tethers, shield arcs, 48 effect lines, six hazard rings with their own audio
 * sources, an ambience source, nine shared accent sources and a hidden label. The owner calls
 * event methods that claim pool slots, and Tick advances them each frame. Death starts a timer
 * that stops eye updates and later restores the music it muted. Reset returns every pool and field
 * to its starting state.
 */
using MoreMountains.Feedbacks;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace GallaTix.GarsaTo.Gameplay
{
    // Small boss encounter grammar for Taida: shields are tethered, explicit loss
    // is announced, ground warnings telegraph meteors, and the existing damage and
    // movement rules remain untouched. Everything is cleared at victory/defeat so
    // cached encounter prefabs cannot inherit lines, tweens, loops, or audio.
    internal sealed class TaidaBattleJuice
    {
        /// <summary>
        /// One pooled line drawn either as a shard, a two-point streak moving from Origin to
        /// Target, or as a ring whose radius runs from 0.3 to Radius, or the reverse when Inward;
        /// Age over Duration gives its progress.
        /// </summary>
        private sealed class Effect { public LineRenderer Line; public Vector3 Origin, Target; public Color Color; public float Age, Duration, Radius; public bool Shard, Inward; }
        /// <summary>
        /// A null Owner marks a free slot; Meteor selects a 2.7 s countdown instead of 1.25 s.
        /// </summary>
        private sealed class HazardCue { public GameObject Owner; public LineRenderer Line; public float Age; public bool Meteor; public AudioSource Sound; }
        /// <summary>
        /// The clip is kept so the mute flag is restored only if the source still plays that clip.
        /// </summary>
        private struct MutedMusic { public AudioSource Source; public AudioClip Clip; public bool Muted; }
        private readonly Transform _root, _core; private readonly AudioClip[] _sounds;
        private readonly LineRenderer[] _tethers = new LineRenderer[4], _shieldArcs = new LineRenderer[4];
        private readonly Health[] _eyes = new Health[4];
        private readonly bool[] _alive = new bool[4];
        private readonly Vector3[] _eyePositions = new Vector3[4];
        private readonly List<Effect> _effects = new List<Effect>(48);
        private readonly List<HazardCue> _hazards = new List<HazardCue>(6);
        private readonly TextMeshPro _label;
        private readonly List<MutedMusic> _music = new List<MutedMusic>();
        private readonly AudioSource _ambience;
        private readonly List<AudioSource> _audio = new List<AudioSource>(16);
        private Vector3 Center => _core.position + Vector3.up * 0.4f; //One target matches the health-bar, core, and shield geometry.
        private int _eyeCount, _phase;
        /// <summary>
        /// A negative _deathTime means the fight is running, and after Death it counts seconds.
        /// _lastImpact starts at -10 so the first meteor impact is never throttled.
        /// </summary>
        private float _deathTime = -1f, _labelTime, _lastImpact = -10f, _elapsed;

        public TaidaBattleJuice(Transform owner, Transform core, Material material, AudioClip[] sounds)
        {
            _core = core; _sounds = sounds; _root = new GameObject("Taida battle feedback").transform; _root.SetParent(owner, false);
            var layer = owner.GetComponent<SortingGroup>();
            // Each tether has three points (eye, bowed midpoint, core) and each shield arc has
            // nine.
            for (var i = 0; i < 4; i++) { _tethers[i] = BossCombatCueVisuals.CreateLine("Eye tether " + i, _root, material, layer); _tethers[i].useWorldSpace = true; _tethers[i].positionCount = 3; _shieldArcs[i] = BossCombatCueVisuals.CreateLine("Shield segment " + i, _root, material, layer); _shieldArcs[i].useWorldSpace = true; _shieldArcs[i].positionCount = 9; }
            // The effect pool is fixed at 48 lines; FreeEffect reuses slot 0 when every line is
            // busy.
            for (var i = 0; i < 48; i++) _effects.Add(new Effect { Line = BossCombatCueVisuals.CreateLine("Energy accent " + i, _root, material, layer) });
            for (var i = 0; i < 6; i++) _hazards.Add(new HazardCue { Line = BossCombatCueVisuals.CreateLine("Ground warning " + i, _root, material, layer), Sound = CreateAudio("Hazard sound " + i) });
            _ambience = CreateAudio("Phase ambience");
            for (var i = 0; i < 9; i++) _audio.Add(CreateAudio("Battle accent " + i));
            var labelObject = new GameObject("Shield break cue"); labelObject.transform.SetParent(_root, false);
            _label = labelObject.AddComponent<TextMeshPro>(); _label.text = "¡ESCUDO ROTO!"; _label.fontSize = 3f; _label.alignment = TextAlignmentOptions.Center; _label.rectTransform.sizeDelta = new Vector2(7f, 1f); _label.color = new Color(.3f, 1f, .9f);
            // The label sorts 8 above the owner's SortingGroup, or uses order 8 on layer 0 when
            // there is no group.
            _label.GetComponent<MeshRenderer>().sortingOrder = layer != null ? layer.sortingOrder + 8 : 8; _label.GetComponent<MeshRenderer>().sortingLayerID = layer != null ? layer.sortingLayerID : 0;
            labelObject.SetActive(false);
        }

        public void TrackEyes(IReadOnlyList<Health> eyes)
        {
            // Only the first four eyes are tracked; _eyeCount sets how the shield circle is split
            // into sectors.
            _eyeCount = Mathf.Min(eyes.Count, 4);
            // Slots beyond the list are cleared. A live slot records its position so a later loss
            // pulse has a place to appear even after the eye's transform is gone.
            for (var i = 0; i < 4; i++) { _eyes[i] = i < eyes.Count ? eyes[i] : null; _alive[i] = _eyes[i] != null; if (_alive[i]) _eyePositions[i] = _eyes[i].transform.position; _tethers[i].enabled = false; }
            UpdateEyes();
        }

        // Tethers follow the live GameObjects every frame. A disappearing eye releases
        // its own tether and emits one explicit loss pulse.
        public void UpdateEyes()
        {
            for (var i = 0; i < 4; i++)
            {
                // An eye counts as lost when destroyed, inactive in the hierarchy, or at zero
                // health.
                var alive = _eyes[i] != null && _eyes[i].gameObject.activeInHierarchy && _eyes[i].CurrentHealth > 0;
                // The pulse fires only on the alive-to-lost transition and uses the last recorded
                // position.
                if (_alive[i] && !alive) { Burst(_eyePositions[i], TaidaPhasePresentation.PhaseColor(_phase), 6, .6f); Ring(Center, Color.cyan, 1.2f, .3f); Sound(0, _eyePositions[i], .3f); }
                // Once Death has set _deathTime, tethers and arcs stay hidden even for eyes that
                // are still alive.
                _alive[i] = alive; _tethers[i].enabled = _shieldArcs[i].enabled = alive && _deathTime < 0f;
                if (!alive) continue;
                _eyePositions[i] = _eyes[i].transform.position;
                var start = _eyePositions[i] + Vector3.up * .35f;
                _tethers[i].SetPosition(0, start);
                // The midpoint bobs by up to 0.12 units, and the index phase offset keeps the
                // tethers out of step with each other.
                _tethers[i].SetPosition(1, Vector3.Lerp(start, Center, .5f) + Vector3.up * (.12f * Mathf.Sin(_elapsed * 4f + i)));
                _tethers[i].SetPosition(2, Center);
                // Tether alpha pulses between 0.2 and 0.32.
                var color = TaidaPhasePresentation.PhaseColor(_phase); color.a = .2f + .12f * (.5f + .5f * Mathf.Sin(_elapsed * 5f + i)); _tethers[i].startColor = _tethers[i].endColor = color; _tethers[i].widthMultiplier = .022f;
                color.a = .65f; _shieldArcs[i].startColor = _shieldArcs[i].endColor = color;
                // Each eye owns 360/_eyeCount degrees and its arc covers 88% of that sector,
                // rotated about Z at radius 1.2. Example with four eyes: eye 1 spans 90° to
                // 169.2°.
                for (var p = 0; p < 9; p++) { var angle = (i + p / 8f * .88f) * 360f / Mathf.Max(1, _eyeCount); _shieldArcs[i].SetPosition(p, Center + Quaternion.Euler(0, 0, angle) * Vector3.up * 1.2f); }
            }
        }

        public void Phase(int phase, bool exposed)
        {
            // The change is detected before the new phase is stored.
            var changed = _phase != phase; _phase = phase;
            // While exposed, the phase is still recorded but only the ambience stops.
            if (exposed) { StopAmbience(); return; }
            if (changed) { Ring(Center, TaidaPhasePresentation.PhaseColor(phase), 3.3f, .85f); Burst(Center, TaidaPhasePresentation.PhaseColor(phase), 10, 1.6f); }
            // The loop restarts when it is silent or the phase changed, using clip index phase + 2
            // (phase 0 plays sound 2) on the dedicated ambience source.
            if ((_ambience == null || !_ambience.isPlaying) || changed) { StopAmbience(); Sound(phase + 2, Center, .16f, true, _ambience); }
        }

        public void ShieldBreak()
        {
            // Running UpdateEyes first lets an eye lost on this frame emit its pulse before the
            // break effects.
            UpdateEyes();
            ClearHazards();
            StopAmbience();
            Ring(Center, Color.cyan, 4.5f, .55f);
            Burst(Center, Color.cyan, 12, 2.2f);
            Sound(1, Center, .65f);
            _labelTime = .9f;
            _label.gameObject.SetActive(true);
            // Outside play mode only the visuals run, with no freeze frame or camera shake.
            if (!Application.isPlaying) return;
            // The freeze frame is skipped while time is paused.
            if (Time.timeScale > 0f) MMFreezeFrameEvent.Trigger(.06f);
            Shake(.18f, .12f);
        }

        public void Hit()
        {
            // Hits after Death are ignored.
            if (_deathTime >= 0f) return;
            Ring(Center, new Color(.4f, 1f, .85f), 1.4f, .16f);
            Burst(Center, Color.cyan, 4, .6f);
        }

        public void Recover()
        {
            Ring(Center, TaidaPhasePresentation.PhaseColor(_phase), 1.8f, .6f, true);
            Sound(2, Center, .35f);
        }

        // Ownership is identity, not a per-frame scan over every live projectile in
        // the scene.
        public void WarnHazard(GameObject owner, bool meteor)
        {
            // The warning takes the first free slot; when all six are busy it is dropped.
            foreach (var hazard in _hazards)
            {
                if (hazard.Owner != null) continue;
                hazard.Owner = owner; hazard.Meteor = meteor; hazard.Age = 0;
                hazard.Line.enabled = true;
                // The sound plays on the slot's own source so ClearHazards and expiry can stop it.
                Sound(meteor ? 6 : 7, owner.transform.position, meteor ? .25f : .09f, false, hazard.Sound);
                return;
            }
        }

        public void ClearHazards()
        {
            foreach (var hazard in _hazards) { hazard.Owner = null; hazard.Line.enabled = false; StopSound(hazard.Sound); }
        }

        public void Death()
        {
            ClearHazards();
            StopAmbience();
            _label.gameObject.SetActive(false); _labelTime = 0f; _deathTime = 0f;
            for (var i = 0; i < 4; i++) //Surviving eyes collapse toward the core; missing ones already emitted their own pulse.
            {
                _tethers[i].enabled = _shieldArcs[i].enabled = false;
                // Any slot with an eye reference or a nonzero last position sends a white shard
                // inward to the core; Reset zeroes positions, so untouched slots stay quiet.
                if (_eyes[i] != null || _eyePositions[i] != Vector3.zero)
                {
                    var effect = FreeEffect(); effect.Origin = _eyePositions[i]; effect.Target = Center; effect.Shard = true; effect.Inward = true;
                    effect.Color = Color.white; effect.Duration = .5f; effect.Radius = .15f; _alive[i] = false;
                }
            }
            Ring(Center, Color.white, 6f, 1.8f);
            Burst(Center, TaidaPhasePresentation.PhaseColor(_phase), 16, 3.4f);
            Sound(8, Center, .7f);
            if (!Application.isPlaying) return;
            // Time slows to a quarter of normal speed for 0.18 s.
            if (Time.timeScale > 0f) MMTimeScaleEvent.Trigger(MMTimeScaleMethods.For, .25f, .18f, false, 0f, false, MMTimeScaleLerpModes.Speed);
            Shake(.3f, .18f);
            if (MMSoundManager.HasInstance) foreach (var sound in MMSoundManager.Instance.GetSoundsPlaying(MMSoundManager.MMSoundManagerTracks.Music)) { _music.Add(new MutedMusic { Source = sound.Source, Clip = sound.Source.clip, Muted = sound.Source.mute }); sound.Source.mute = true; } //A short edge cue replaces the scene track; restore only if that scene still owns it.
        }

        public void Tick(float delta)
        {
            _elapsed += delta;
            // After Death the timer counts up, and from 2.65 s RestoreMusic runs every tick; only
            // the first call has entries to restore.
            if (_deathTime < 0f) UpdateEyes();
            else if ((_deathTime += delta) >= 2.65f) RestoreMusic();
            // The label rises from 1.7 to about 2.0 units above Center as _labelTime falls from
            // 0.9. Alpha stays at 1 until the last 0.2 s, so at 0.1 s left it is 0.5, and at zero
            // the label hides.
            if (_labelTime > 0f) { _labelTime = Mathf.Max(0, _labelTime - delta); _label.transform.position = Center + Vector3.up * (1.7f + (.9f - _labelTime) * .35f); _label.alpha = Mathf.Clamp01(_labelTime / .2f); _label.gameObject.SetActive(_labelTime > 0f); }
            // A hazard whose projectile was destroyed or deactivated frees its slot silently.
            foreach (var hazard in _hazards)
                if (hazard.Owner == null || !hazard.Owner.activeInHierarchy) { hazard.Owner = null; hazard.Line.enabled = false; StopSound(hazard.Sound); }
                else
                {
                    // Over the countdown the ring shrinks from radius 1 to 0.55 while its colour
                    // shifts from the phase colour to orange and its alpha rises from 0.25 to 0.7.
                    hazard.Age += delta; var duration = hazard.Meteor ? 2.7f : 1.25f; var t = Mathf.Clamp01(hazard.Age / duration);
                    BossCombatCueVisuals.SetRing(hazard.Line, hazard.Owner.transform.position, Mathf.Lerp(1f, .55f, t));
                    var color = Color.Lerp(TaidaPhasePresentation.PhaseColor(_phase), new Color(1f, .75f, .4f), t); color.a = Mathf.Lerp(.25f, .7f, t); hazard.Line.startColor = hazard.Line.endColor = color; hazard.Line.widthMultiplier = .025f;
                    // On expiry it bursts at the owner. Meteor impact sound and shake are
                    // throttled to once per 0.2 s of elapsed time, so simultaneous landings share
                    // one cue.
                    if (t >= 1f) { Burst(hazard.Owner.transform.position, color, hazard.Meteor ? 8 : 4, hazard.Meteor ? .9f : .45f); if (hazard.Meteor && _elapsed - _lastImpact > .2f) { Sound(9, hazard.Owner.transform.position, .3f); _lastImpact = _elapsed; Shake(.1f, .04f); } hazard.Owner = null; hazard.Line.enabled = false; StopSound(hazard.Sound); }
                }
            // Effects with disabled lines are free slots and are skipped.
            foreach (var effect in _effects)
                if (effect.Line.enabled)
                {
                    // Alpha fades linearly to zero over the effect's duration.
                    effect.Age += delta; var t = Mathf.Clamp01(effect.Age / effect.Duration); var color = effect.Color; color.a *= 1f - t; effect.Line.startColor = effect.Line.endColor = color; effect.Line.widthMultiplier = effect.Shard ? .045f : .035f;
                    // Shards force a non-looping two-point line because the same pooled line may
                    // last have been drawn as a ring. The tail trails opposite the travel
                    // direction, longer for inward shards.
                    if (effect.Shard)
                    {
                        effect.Line.loop = false;
                        effect.Line.positionCount = 2;
                        var point = Vector3.Lerp(effect.Origin, effect.Target, t);
                        var direction = (effect.Target - effect.Origin).normalized;
                        effect.Line.SetPosition(0, point);
                        effect.Line.SetPosition(1, point - direction * (effect.Inward ? .25f : .12f));
                    }
                    else BossCombatCueVisuals.SetRing(effect.Line, effect.Origin, Mathf.Lerp(effect.Inward ? effect.Radius : .3f, effect.Inward ? .3f : effect.Radius, t));
                    if (t >= 1f) effect.Line.enabled = false;
                }
        }

        /// <summary>
        /// When no line is free, slot 0 is stolen and restarted with Age reset.
        /// </summary>
        private Effect FreeEffect() { var e = _effects.Find(item => !item.Line.enabled) ?? _effects[0]; e.Age = 0; e.Line.enabled = true; e.Line.useWorldSpace = true; return e; }
        private void Ring(Vector3 origin, Color color, float radius, float duration, bool inward = false) { var e = FreeEffect(); e.Origin = origin; e.Color = color; e.Radius = radius; e.Duration = duration; e.Shard = false; e.Inward = inward; }
        /// <summary>
        /// Shards are spaced evenly around Z with a 13° offset. For example, a count of 4 gives
        /// 13°, 103°, 193° and 283°.
        /// </summary>
        private void Burst(Vector3 origin, Color color, int count, float distance) { for (var i = 0; i < count; i++) { var shard = FreeEffect(); shard.Origin = origin; shard.Color = color; shard.Target = origin + Quaternion.Euler(0, 0, i * 360f / count + 13) * Vector3.up * distance; shard.Duration = .4f; shard.Shard = true; shard.Inward = false; } }
        private AudioSource CreateAudio(string name) { var go = new GameObject(name); go.transform.SetParent(_root, false); var audio = go.AddComponent<AudioSource>(); audio.playOnAwake = false; return audio; }
        private void Sound(int index, Vector3 position, float volume, bool loop = false, AudioSource owned = null)
        {
            if (!Application.isPlaying || _sounds == null || index >= _sounds.Length || _sounds[index] == null) return;//Missing optional audio keeps the visual cue.
            // Without an owned source, the first idle accent source is used; if all nine are
            // playing, the sound is dropped.
            var source = owned != null ? owned : _audio.Find(item => !item.isPlaying); if (source == null) return;
            // Output goes through the sound manager's SFX mixer group when its settings are
            // present.
            if (MMSoundManager.HasInstance && MMSoundManager.Instance.settingsSo != null) source.outputAudioMixerGroup = MMSoundManager.Instance.settingsSo.SfxAudioMixerGroup;
            source.transform.position = position; source.clip = _sounds[index]; source.volume = volume; source.loop = loop; source.Play();
        }
        private static void Shake(float duration, float amplitude) { if (Application.isPlaying) MMCameraShakeEvent.Trigger(duration, amplitude, 30f, 1f, 1f, 0f, false, null, false); }
        private static void StopSound(AudioSource source) { if (source != null) source.Stop(); }
        private void StopAmbience() { StopSound(_ambience); }
        /// <summary>
        /// Mute is restored only if the source still exists and still holds the recorded clip. The
        /// list is then cleared so repeated calls do nothing.
        /// </summary>
        private void RestoreMusic() { foreach (var music in _music) if (music.Source != null && music.Source.clip == music.Clip) music.Source.mute = music.Muted; _music.Clear(); }
        /// <summary>
        /// Returns to the constructed state so a cached encounter can be reused: it stops every
        /// sound, restores music, hides all lines and the label, and forgets the eyes.
        /// </summary>
        public void Reset()
        {
            ClearHazards();
            StopAmbience();
            RestoreMusic();
            foreach (var audio in _audio) StopSound(audio);
            _phase = 0; _elapsed = 0; _deathTime = -1; _labelTime = 0; _lastImpact = -10f; _label.gameObject.SetActive(false);
            for (var i = 0; i < 4; i++) { _eyes[i] = null; _alive[i] = false; _eyePositions[i] = Vector3.zero; _tethers[i].enabled = _shieldArcs[i].enabled = false; }
            foreach (var effect in _effects) effect.Line.enabled = false;
        }
    }
}
