/*
 * Builds, per loaded scene, a network of damaging electrical arcs between registered equipment
 * nodes. Nodes call Register, which creates one controller GameObject per scene on first use and
 * keys it by scene handle; any membership change marks the network dirty. Each LateUpdate prunes
 * invalid nodes, rebuilds the arcs if dirty, then ticks every arc. A rebuild groups active nodes
 * by NetworkId and joins each group with a shortest-link spanning tree, one ElectricalArc per
 * link. Each arc owns a GameObject with a line, a trigger edge collider and a damage component,
 * and switches them on and off to a looping rhythm taken from one endpoint.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Runs this component's Unity callbacks, LateUpdate included, before scripts left at the
    /// default order of 0, so arcs are rebuilt and ticked ahead of those scripts' late updates in
    /// the same frame.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class FaultyElectricalNetworkController : MonoBehaviour
    {
        /// <summary>
        /// Name given to the one controller GameObject created in each scene.
        /// </summary>
        private const string RuntimeObjectName = "[Faulty Electrical Network]";
        /// <summary>
        /// Looked up only when an arc's source node has no RayMaterial of its own; the result is
        /// cached in _fallbackMaterial.
        /// </summary>
        private const string FallbackShaderName = "CashRPG/Faulty Electrical Ray";

        /// <summary>
        /// At most one controller per scene, keyed by Scene.handle. Entries are removed in
        /// OnDestroy and the whole map is cleared at subsystem registration.
        /// </summary>
        private static readonly Dictionary<int, FaultyElectricalNetworkController> ControllersByScene = new Dictionary<int, FaultyElectricalNetworkController>();
        /// <summary>
        /// Each rhythm is a loop of on/off steps with base durations in seconds, later divided by
        /// the driving node's tempo. This one lasts 0.55 + 1.15 = 1.7 s per cycle at tempo 1.
        /// </summary>
        private static readonly RhythmStep[] SlowPulsePattern = new RhythmStep[]
        {
            new RhythmStep(true, 0.55f),
            new RhythmStep(false, 1.15f)
        };
        /// <summary>
        /// One cycle is 0.38 s on and 0.62 s off, exactly 1.0 s at tempo 1.
        /// </summary>
        private static readonly RhythmStep[] RegularPattern = new RhythmStep[]
        {
            new RhythmStep(true, 0.38f),
            new RhythmStep(false, 0.62f)
        };
        /// <summary>
        /// Also returned for any rhythm value not matched in ResolveRhythmPattern. Cycle: 0.22 +
        /// 0.16 + 0.22 + 0.9 = 1.5 s at tempo 1.
        /// </summary>
        private static readonly RhythmStep[] DoublePulsePattern = new RhythmStep[]
        {
            new RhythmStep(true, 0.22f),
            new RhythmStep(false, 0.16f),
            new RhythmStep(true, 0.22f),
            new RhythmStep(false, 0.9f)
        };
        /// <summary>
        /// Three bursts of uneven length per 2.1 s cycle at tempo 1.
        /// </summary>
        private static readonly RhythmStep[] SyncopatedPattern = new RhythmStep[]
        {
            new RhythmStep(true, 0.3f),
            new RhythmStep(false, 0.18f),
            new RhythmStep(true, 0.16f),
            new RhythmStep(false, 0.36f),
            new RhythmStep(true, 0.3f),
            new RhythmStep(false, 0.8f)
        };
        /// <summary>
        /// Three equal 0.14 s bursts, then a 0.62 s rest: 1.28 s per cycle at tempo 1.
        /// </summary>
        private static readonly RhythmStep[] RapidTriplePattern = new RhythmStep[]
        {
            new RhythmStep(true, 0.14f),
            new RhythmStep(false, 0.12f),
            new RhythmStep(true, 0.14f),
            new RhythmStep(false, 0.12f),
            new RhythmStep(true, 0.14f),
            new RhythmStep(false, 0.62f)
        };
        /// <summary>
        /// Burst lengths vary (0.1, 0.32, 0.12 s) within a 1.27 s cycle at tempo 1.
        /// </summary>
        private static readonly RhythmStep[] UnstablePattern = new RhythmStep[]
        {
            new RhythmStep(true, 0.1f),
            new RhythmStep(false, 0.08f),
            new RhythmStep(true, 0.32f),
            new RhythmStep(false, 0.17f),
            new RhythmStep(true, 0.12f),
            new RhythmStep(false, 0.48f)
        };

        /// <summary>
        /// Nodes registered in this scene, with no duplicates. The list can still hold destroyed or
        /// disabled nodes until PruneInvalidNodes removes them.
        /// </summary>
        private readonly List<FaultyElectricalEquipmentNode> _nodes = new List<FaultyElectricalEquipmentNode>();
        /// <summary>
        /// All arcs currently alive. Every rebuild disposes them and creates new ones.
        /// </summary>
        private readonly List<ElectricalArc> _arcs = new List<ElectricalArc>();
        /// <summary>
        /// Scratch map from NetworkId to that network's active nodes, reused and cleared on each
        /// rebuild. Ordinal comparison means IDs must match exactly, case included.
        /// </summary>
        private readonly Dictionary<string, List<FaultyElectricalEquipmentNode>> _groups = new Dictionary<string, List<FaultyElectricalEquipmentNode>>(System.StringComparer.Ordinal);

        /// <summary>
        /// Handle of the scene this controller serves. OnDestroy needs it to remove its own
        /// registry entry.
        /// </summary>
        private int _sceneHandle;
        /// <summary>
        /// Set by node registration and removal, by pruning and by MarkDirty. The next LateUpdate
        /// consumes it.
        /// </summary>
        private bool _networkDirty;
        /// <summary>
        /// Created lazily by ResolveMaterial and shared by every arc that falls back to it.
        /// Destroyed in OnDestroy.
        /// </summary>
        private Material _fallbackMaterial;

        /// <summary>
        /// Empties the static registry when the subsystem registers, so a new play session in the
        /// same domain never finds controllers left from the previous one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            ControllersByScene.Clear();
        }

        /// <summary>
        /// Entry point for nodes. It ignores null nodes and nodes whose GameObject has no valid
        /// scene, then finds or creates that scene's controller and adds the node.
        /// </summary>
        internal static void Register(FaultyElectricalEquipmentNode node)
        {
            if (node == null || !node.gameObject.scene.IsValid())
            {
                return;
            }

            FaultyElectricalNetworkController controller = GetOrCreateController(node.gameObject.scene);
            if (controller != null)
            {
                controller.RegisterNode(node);
            }
        }

        /// <summary>
        /// Unlike Register, this never creates a controller. A node whose scene has none is
        /// ignored.
        /// </summary>
        internal static void Unregister(FaultyElectricalEquipmentNode node)
        {
            if (node == null)
            {
                return;
            }

            int sceneHandle = node.gameObject.scene.handle;
            FaultyElectricalNetworkController controller;
            if (ControllersByScene.TryGetValue(sceneHandle, out controller) && controller != null)
            {
                controller.UnregisterNode(node);
            }
        }

        /// <summary>
        /// Schedules a rebuild on the next LateUpdate of the controller for this scene handle. It
        /// does nothing if that scene has no controller.
        /// </summary>
        internal static void MarkDirty(int sceneHandle)
        {
            FaultyElectricalNetworkController controller;
            if (ControllersByScene.TryGetValue(sceneHandle, out controller) && controller != null)
            {
                controller._networkDirty = true;
            }
        }

        private static FaultyElectricalNetworkController GetOrCreateController(Scene scene)
        {
            int sceneHandle = scene.handle;
            FaultyElectricalNetworkController existing;
            // Unity's overloaded null check treats a destroyed controller still in the map as
            // missing, so a new one replaces it below.
            if (ControllersByScene.TryGetValue(sceneHandle, out existing) && existing != null)
            {
                return existing;
            }

            GameObject runtimeObject = new GameObject(RuntimeObjectName);
            // A new GameObject is created in the active scene, so it is moved into the node's
            // scene. That way it unloads with that scene and matches the handle it is stored
            // under.
            SceneManager.MoveGameObjectToScene(runtimeObject, scene);
            FaultyElectricalNetworkController controller = runtimeObject.AddComponent<FaultyElectricalNetworkController>();
            // Set right after AddComponent, before anything can destroy the object, because
            // OnDestroy depends on it to clean up the registry.
            controller._sceneHandle = sceneHandle;
            ControllersByScene[sceneHandle] = controller;
            return controller;
        }

        /// <summary>
        /// The Contains check keeps each node in the list once, however many times Register is
        /// called.
        /// </summary>
        private void RegisterNode(FaultyElectricalEquipmentNode node)
        {
            if (node == null || _nodes.Contains(node))
            {
                return;
            }

            _nodes.Add(node);
            _networkDirty = true;
        }

        /// <summary>
        /// Nodes that were not in the list are ignored.
        /// </summary>
        private void UnregisterNode(FaultyElectricalEquipmentNode node)
        {
            if (!_nodes.Remove(node))
            {
                return;
            }

            // Arcs touching the removed node are hidden at once, so they stop rendering and
            // damaging before the next LateUpdate rebuild replaces them.
            for (int i = 0; i < _arcs.Count; i++)
            {
                ElectricalArc arc = _arcs[i];
                if (arc.Contains(node))
                {
                    arc.SetVisibleAndDangerous(false);
                }
            }

            _networkDirty = true;
        }

        /// <summary>
        /// The order matters: pruning can dirty the network, the rebuild must happen before ticking
        /// so new arcs get their first tick this frame, and ticking then applies the rhythm.
        /// </summary>
        private void LateUpdate()
        {
            if (PruneInvalidNodes())
            {
                _networkDirty = true;
            }

            if (_networkDirty)
            {
                RebuildNetwork();
            }

            // Read once so every arc advances against the same timestamp this frame.
            float time = Time.time;
            for (int i = 0; i < _arcs.Count; i++)
            {
                _arcs[i].Tick(time);
            }
        }

        /// <summary>
        /// Returns true if any node was removed. A node dropped here, for example because it was
        /// disabled, rejoins only through another Register call.
        /// </summary>
        private bool PruneInvalidNodes()
        {
            return _nodes.RemoveAll(node => node == null || !node.isActiveAndEnabled) > 0;
        }

        private void RebuildNetwork()
        {
            // Cleared before rebuilding, so a MarkDirty raised while arcs are disposed or created
            // stays set and triggers one more rebuild next frame.
            _networkDirty = false;
            // Every rebuild destroys all arc GameObjects and creates fresh ones, each with a new
            // random seed and a restarted rhythm.
            DisposeArcs();
            _groups.Clear();

            for (int i = 0; i < _nodes.Count; i++)
            {
                FaultyElectricalEquipmentNode node = _nodes[i];
                if (node == null || !node.isActiveAndEnabled)
                {
                    continue;
                }

                List<FaultyElectricalEquipmentNode> group;
                if (!_groups.TryGetValue(node.NetworkId, out group))
                {
                    group = new List<FaultyElectricalEquipmentNode>();
                    _groups.Add(node.NetworkId, group);
                }

                group.Add(node);
            }

            // Each NetworkId group is linked only within itself; no arc ever joins two different
            // groups.
            foreach (List<FaultyElectricalEquipmentNode> group in _groups.Values)
            {
                BuildMinimumSpanningTree(group);
            }
        }

        /// <summary>
        /// Prim's algorithm. It starts from the node with the lowest instance ID, then repeatedly
        /// adds the shortest link allowed by CanConnectTo from a connected node to an unconnected
        /// one. Example: A(0,0), B(3,0), C(3,4). The squared distances from A are 9 to B and 25 to
        /// C, so B joins first. Then B–C is 16 against A–C at 25, giving arcs A–B and B–C. Each
        /// pass rescans all pairs.
        /// </summary>
        private void BuildMinimumSpanningTree(List<FaultyElectricalEquipmentNode> group)
        {
            if (group == null || group.Count < 2)
            {
                return;
            }

            // Stable sorting makes equal-distance edge choices independent of scene hierarchy order.
            group.Sort((left, right) => left.GetInstanceID().CompareTo(right.GetInstanceID()));
            // Indexed like the sorted group; index 0 is the tree's starting root.
            bool[] connected = new bool[group.Count];
            connected[0] = true;
            int connectedCount = 1;

            while (connectedCount < group.Count)
            {
                int bestFrom = -1;
                int bestTo = -1;
                float bestDistance = float.PositiveInfinity;

                for (int from = 0; from < group.Count; from++)
                {
                    if (!connected[from])
                    {
                        continue;
                    }

                    for (int to = 0; to < group.Count; to++)
                    {
                        if (connected[to] || !group[from].CanConnectTo(group[to]))
                        {
                            continue;
                        }

                        // Squared length keeps the same ordering as true distance without a square
                        // root.
                        float distance = (group[from].ConnectionPosition - group[to].ConnectionPosition).sqrMagnitude;
                        // A strict comparison keeps the first pair found on ties, which is the
                        // lowest from-index and then the lowest to-index in instance-ID order.
                        if (distance >= bestDistance)
                        {
                            continue;
                        }

                        bestDistance = distance;
                        bestFrom = from;
                        bestTo = to;
                    }
                }

                // Marking the lowest-index unconnected node without an arc raises connectedCount
                // on every pass, so the loop always ends. Later passes may still link other nodes
                // from it.
                if (bestTo < 0)
                {
                    // Defensive recovery for a defined node that is inactive or otherwise unable to bridge.
                    // Such a node has no valid connection under the safety rule, so it becomes its own component.
                    for (int node = 0; node < group.Count; node++)
                    {
                        if (!connected[node])
                        {
                            connected[node] = true;
                            connectedCount++;
                            break;
                        }
                    }

                    continue;
                }

                connected[bestTo] = true;
                connectedCount++;
                // The already-connected node becomes the source. Its material and all its width,
                // damage, point-count and jitter settings shape the arc.
                _arcs.Add(new ElectricalArc(this, group[bestFrom], group[bestTo], ResolveMaterial(group[bestFrom])));
            }
        }

        /// <summary>
        /// Resolution order: the node's own RayMaterial, then the cached fallback, then a new
        /// material built from the fallback shader. It returns null when that shader cannot be
        /// found, and the arc then gets no material.
        /// </summary>
        private Material ResolveMaterial(FaultyElectricalEquipmentNode node)
        {
            if (node != null && node.RayMaterial != null)
            {
                return node.RayMaterial;
            }

            if (_fallbackMaterial != null)
            {
                return _fallbackMaterial;
            }

            // Shader.Find only finds shaders that are present in the running build.
            Shader shader = Shader.Find(FallbackShaderName);
            if (shader == null)
            {
                return null;
            }

            _fallbackMaterial = new Material(shader) { name = "Runtime Faulty Electrical Ray" };
            return _fallbackMaterial;
        }

        /// <summary>
        /// Disposing each arc hides it and reports silence to its endpoints before the list is
        /// emptied.
        /// </summary>
        private void DisposeArcs()
        {
            for (int i = 0; i < _arcs.Count; i++)
            {
                _arcs[i].Dispose();
            }

            _arcs.Clear();
        }

        /// <summary>
        /// Arcs are destroyed and the runtime fallback material is released with the controller.
        /// </summary>
        private void OnDestroy()
        {
            DisposeArcs();
            if (_fallbackMaterial != null)
            {
                Destroy(_fallbackMaterial);
            }

            FaultyElectricalNetworkController registered;
            // The entry is removed only if it still points to this instance, so a newer controller
            // stored under the same handle is left in place.
            if (ControllersByScene.TryGetValue(_sceneHandle, out registered) && registered == this)
            {
                ControllersByScene.Remove(_sceneHandle);
            }
        }

        /// <summary>
        /// One step of a rhythm: whether the arc is live, and its base length in seconds before
        /// tempo and jitter are applied.
        /// </summary>
        private readonly struct RhythmStep
        {
            internal readonly bool Active;
            internal readonly float Duration;

            internal RhythmStep(bool active, float duration)
            {
                Active = active;
                Duration = duration;
            }
        }

        /// <summary>
        /// One live link between two nodes. It is a plain class, not a component, that owns a child
        /// GameObject holding the renderer, the trigger collider and the damage component.
        /// </summary>
        private sealed class ElectricalArc
        {
            /// <summary>
            /// Shader property that receives this arc's random seed through a property block.
            /// </summary>
            private static readonly int ArcSeedId = Shader.PropertyToID("_ArcSeed");

            private readonly FaultyElectricalNetworkController _owner;
            private readonly FaultyElectricalEquipmentNode _source;
            private readonly FaultyElectricalEquipmentNode _target;
            private readonly GameObject _gameObject;
            private readonly LineRenderer _lineRenderer;
            private readonly EdgeCollider2D _edgeCollider;
            private readonly FaultyElectricalArcDamage _damage;
            private readonly Vector3[] _linePoints;
            private readonly Vector2[] _colliderPoints;
            /// <summary>
            /// Random value in [0, 1000) sent to the shader, so arcs that share a material can
            /// still look different.
            /// </summary>
            private readonly float _seed;
            /// <summary>
            /// The endpoint whose rhythm, tempo, phase offset and timing variation drive this arc.
            /// </summary>
            private readonly FaultyElectricalEquipmentNode _rhythmNode;
            private readonly RhythmStep[] _rhythmSteps;
            /// <summary>
            /// Time at which an active arc next redraws its jagged line.
            /// </summary>
            private float _nextGeometryRefreshTime;
            /// <summary>
            /// Absolute time of the next rhythm step boundary.
            /// </summary>
            private float _nextRhythmStepTime;
            private int _rhythmStepIndex;
            private bool _zapActive;
            /// <summary>
            /// Last on/off state sent to the endpoints, so NotifyArcAudioState is called only on a
            /// real change.
            /// </summary>
            private bool _audioReportedActive;

            internal ElectricalArc(FaultyElectricalNetworkController owner, FaultyElectricalEquipmentNode source, FaultyElectricalEquipmentNode target, Material material)
            {
                _owner = owner;
                _source = source;
                _target = target;
                _seed = Random.Range(0f, 1000f);
                // One endpoint owns audible timing so two powered machines cannot add jittery stacked zaps.
                _rhythmNode = SelectRhythmDriver(source, target);
                _rhythmSteps = ResolveRhythmPattern(_rhythmNode.Rhythm);

                _gameObject = new GameObject("Electrical Arc (" + source.name + " -> " + target.name + ")");
                // Parented without keeping world position. RefreshGeometry writes points in the
                // controller's local space, which keeps the line and collider in line with it.
                _gameObject.transform.SetParent(owner.transform, false);
                // Layer 0 is Unity's Default layer, whatever layer the nodes are on.
                _gameObject.layer = 0;

                _lineRenderer = _gameObject.AddComponent<LineRenderer>();
                ConfigureLineRenderer(_lineRenderer, source, material, _seed);

                _edgeCollider = _gameObject.AddComponent<EdgeCollider2D>();
                _edgeCollider.isTrigger = true;
                // The edge radius thickens the trigger around the bolt so hits register near the
                // line, not only on it.
                _edgeCollider.edgeRadius = source.DamageRadius;

                _damage = _gameObject.AddComponent<FaultyElectricalArcDamage>();
                // Only the source node's damage settings apply to this arc.
                _damage.Configure(_edgeCollider, source.gameObject, source.Damage, source.DamageCooldown, source.InvincibilityDuration, source.KnockbackForce);

                // Both buffers match the source's point count and are reused on every redraw.
                _linePoints = new Vector3[source.RayPointCount];
                _colliderPoints = new Vector2[source.RayPointCount];
                // The rhythm phase is resolved first, so the first drawing and the first
                // visibility call already reflect the starting step.
                InitializeRhythm(Time.time);
                RefreshGeometry();
                // _audioReportedActive starts false, so an arc that starts live notifies both
                // endpoints, while one that starts off sends nothing.
                SetVisibleAndDangerous(_zapActive);
            }

            internal bool Contains(FaultyElectricalEquipmentNode node)
            {
                return _source == node || _target == node;
            }

            /// <summary>
            /// Called once per frame by the controller.
            /// </summary>
            internal void Tick(float now)
            {
                // A missing or disabled endpoint hides the arc and freezes its rhythm; the arc
                // itself is replaced only on the next rebuild.
                if (_source == null || _target == null || !_source.isActiveAndEnabled || !_target.isActiveAndEnabled)
                {
                    SetVisibleAndDangerous(false);
                    return;
                }

                AdvanceRhythm(now);
                // Redraws are throttled to the source's GeometryRefreshInterval and skipped
                // entirely while the arc is off.
                if (_zapActive && now >= _nextGeometryRefreshTime)
                {
                    RefreshGeometry();
                }
            }

            /// <summary>
            /// Turns the phase offset into a starting step and time left. Example with Regular
            /// (0.38 on, 0.62 off) and offset 0.5: the offset becomes 0.5 × 1.0 s = 0.5. That
            /// passes the 0.38 s step, so index 1 (off) starts with 0.12 already used, leaving 0.5
            /// s. At tempo 2 the next boundary is now + 0.25. No jitter is applied to this first
            /// step.
            /// </summary>
            private void InitializeRhythm(float now)
            {
                float cycleDuration = 0f;
                for (int i = 0; i < _rhythmSteps.Length; i++)
                {
                    cycleDuration += _rhythmSteps[i].Duration;
                }

                float offset = Mathf.Repeat(_rhythmNode.RhythmPhaseOffset, 1f) * cycleDuration;
                _rhythmStepIndex = 0;
                // The loop stops at the last step, so an offset equal to the full cycle still
                // lands inside the pattern.
                while (_rhythmStepIndex < _rhythmSteps.Length - 1 && offset >= _rhythmSteps[_rhythmStepIndex].Duration)
                {
                    offset -= _rhythmSteps[_rhythmStepIndex].Duration;
                    _rhythmStepIndex++;
                }

                RhythmStep step = _rhythmSteps[_rhythmStepIndex];
                _zapActive = step.Active;
                // The 0.02 s floor keeps the first boundary strictly in the future.
                float remaining = Mathf.Max(0.02f, step.Duration - offset);
                // Tempo is floored at 0.1, which avoids dividing by zero or a negative value. A
                // higher tempo means shorter steps.
                _nextRhythmStepTime = now + remaining / Mathf.Max(0.1f, _rhythmNode.RhythmTempo);
            }

            /// <summary>
            /// Walks through every step boundary passed since the last call, adding each new
            /// duration to the previous boundary rather than to now, so timing does not drift with
            /// frame rate. Visibility changes only when the active flag flips.
            /// </summary>
            private void AdvanceRhythm(float now)
            {
                int guard = 0;
                while (now >= _nextRhythmStepTime && guard < 32)
                {
                    _rhythmStepIndex = (_rhythmStepIndex + 1) % _rhythmSteps.Length;
                    RhythmStep step = _rhythmSteps[_rhythmStepIndex];
                    _nextRhythmStepTime += GetAdjustedStepDuration(step);
                    guard++;

                    if (_zapActive == step.Active)
                    {
                        continue;
                    }

                    _zapActive = step.Active;
                    SetVisibleAndDangerous(_zapActive);
                    if (_zapActive)
                    {
                        RefreshGeometry();
                    }
                }

                // After 32 steps in one call, as after a long freeze while an endpoint was
                // disabled, the schedule restarts from now instead of replaying the missed steps.
                if (guard >= 32)
                {
                    _nextRhythmStepTime = now + GetAdjustedStepDuration(_rhythmSteps[_rhythmStepIndex]);
                }
            }

            /// <summary>
            /// Example: a 0.3 s step with variation 0.2 and tempo 1.5. The jitter factor lies in
            /// [0.8, 1.2], so the result falls between 0.16 and 0.24 s. The result never drops
            /// below 0.02 s.
            /// </summary>
            private float GetAdjustedStepDuration(RhythmStep step)
            {
                float variation = _rhythmNode.RhythmTimingVariation;
                float jitter = variation > 0f ? 1f + Random.Range(-variation, variation) : 1f;
                return Mathf.Max(0.02f, step.Duration * jitter / Mathf.Max(0.1f, _rhythmNode.RhythmTempo));
            }

            /// <summary>
            /// Renderer, collider and damage follow the requested state on every call, but
            /// endpoints hear about it only when the state differs from the last report.
            /// </summary>
            internal void SetVisibleAndDangerous(bool active)
            {
                if (_lineRenderer != null)
                {
                    _lineRenderer.enabled = active;
                }

                if (_edgeCollider != null)
                {
                    _edgeCollider.enabled = active;
                }

                if (_damage != null)
                {
                    _damage.SetArcActive(active);
                }

                if (_audioReportedActive == active)
                {
                    return;
                }

                _audioReportedActive = active;
                if (_source != null)
                {
                    _source.NotifyArcAudioState(active);
                }

                if (_target != null)
                {
                    _target.NotifyArcAudioState(active);
                }
            }

            /// <summary>
            /// Builds the bolt in the controller's local space. Interior points are pushed sideways
            /// along the XY normal, scaled by sin(tπ), so both ends stay on the nodes. With 5
            /// points, t is 0, 0.25, 0.5, 0.75, 1, giving envelopes 0, 0.71, 1, 0.71, 0.
            /// </summary>
            private void RefreshGeometry()
            {
                if (_source == null || _target == null)
                {
                    return;
                }

                Vector3 sourceLocal = _owner.transform.InverseTransformPoint(_source.ConnectionPosition);
                Vector3 targetLocal = _owner.transform.InverseTransformPoint(_target.ConnectionPosition);
                Vector3 delta = targetLocal - sourceLocal;
                // When the endpoints nearly coincide, the direction is too short to normalize, so
                // up is used as the offset direction.
                Vector3 normal = delta.sqrMagnitude > 0.0001f
                    ? new Vector3(-delta.y, delta.x, 0f).normalized
                    : Vector3.up;

                for (int i = 0; i < _linePoints.Length; i++)
                {
                    float t = (float)i / (_linePoints.Length - 1);
                    Vector3 point = Vector3.Lerp(sourceLocal, targetLocal, t);

                    if (i > 0 && i < _linePoints.Length - 1)
                    {
                        float envelope = Mathf.Sin(t * Mathf.PI);
                        // The random offset lies within ±RayJitter of the source and changes on
                        // every redraw.
                        point += normal * Random.Range(-_source.RayJitter, _source.RayJitter) * envelope;
                    }

                    // Snapping after the jitter puts the drawn points on the sprite pixel grid.
                    // The collider takes the same x and y, so damage follows the visible bolt.
                    point = SnapToPixelGrid(point, _source.PixelsPerUnit);
                    _linePoints[i] = point;
                    _colliderPoints[i] = point;
                }

                _lineRenderer.positionCount = _linePoints.Length;
                _lineRenderer.SetPositions(_linePoints);
                _edgeCollider.points = _colliderPoints;
                // The next redraw is timed from now, whether this call came from Tick, a rhythm
                // switch or the constructor.
                _nextGeometryRefreshTime = Time.time + _source.GeometryRefreshInterval;
            }

            internal void Dispose()
            {
                // Re-enable sound quotas if the host is destroyed without a normal deactivation transition.
                SetVisibleAndDangerous(false);
                // Unity's null check covers a GameObject that was already destroyed together with
                // its parent controller.
                if (_gameObject != null)
                {
                    Destroy(_gameObject);
                }
            }

            /// <summary>
            /// Uses local space to match the points from RefreshGeometry. Zero corner and cap
            /// vertices give hard pixel edges, and the line faces the camera with lighting, shadows
            /// and motion vectors off. A property block carries the seed without creating a
            /// material instance for each arc.
            /// </summary>
            private static void ConfigureLineRenderer(LineRenderer lineRenderer, FaultyElectricalEquipmentNode source, Material material, float seed)
            {
                lineRenderer.useWorldSpace = false;
                lineRenderer.loop = false;
                lineRenderer.widthMultiplier = source.RayWidth;
                lineRenderer.numCornerVertices = 0;
                lineRenderer.numCapVertices = 0;
                lineRenderer.textureMode = LineTextureMode.Stretch;
                lineRenderer.alignment = LineAlignment.View;
                lineRenderer.generateLightingData = false;
                lineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lineRenderer.receiveShadows = false;
                lineRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                lineRenderer.sortingLayerName = source.SortingLayerName;
                lineRenderer.sortingOrder = source.SortingOrder;
                lineRenderer.sharedMaterial = material;
                MaterialPropertyBlock propertyBlock = new MaterialPropertyBlock();
                propertyBlock.SetFloat(ArcSeedId, seed);
                lineRenderer.SetPropertyBlock(propertyBlock);
            }

            /// <summary>
            /// Rounds x and y to the nearest 1/pixelsPerUnit; z is left as is. Example at 16 pixels
            /// per unit: 0.53 × 16 = 8.48 rounds to 8, giving 0.5. A value of zero or less turns
            /// snapping off.
            /// </summary>
            private static Vector3 SnapToPixelGrid(Vector3 position, float pixelsPerUnit)
            {
                if (pixelsPerUnit <= 0f)
                {
                    return position;
                }

                position.x = Mathf.Round(position.x * pixelsPerUnit) / pixelsPerUnit;
                position.y = Mathf.Round(position.y * pixelsPerUnit) / pixelsPerUnit;
                return position;
            }

            /// <summary>
            /// Picks the rhythm driver regardless of which end is the source. It compares priority
            /// first, then tempo, then the rhythm's enum value, and finally takes the lower
            /// instance ID. Example: equal priorities with tempos 1 and 1.5 make the 1.5 node the
            /// driver.
            /// </summary>
            private static FaultyElectricalEquipmentNode SelectRhythmDriver(FaultyElectricalEquipmentNode source, FaultyElectricalEquipmentNode target)
            {
                if (target.RhythmPriority != source.RhythmPriority)
                {
                    return target.RhythmPriority > source.RhythmPriority ? target : source;
                }

                if (!Mathf.Approximately(target.RhythmTempo, source.RhythmTempo))
                {
                    return target.RhythmTempo > source.RhythmTempo ? target : source;
                }

                if (target.Rhythm != source.Rhythm)
                {
                    return target.Rhythm > source.Rhythm ? target : source;
                }

                return source.GetInstanceID() <= target.GetInstanceID() ? source : target;
            }

            /// <summary>
            /// Returns the shared static arrays, which the arc only reads. DoublePulse has no case
            /// of its own and falls to the default.
            /// </summary>
            private static RhythmStep[] ResolveRhythmPattern(FaultyElectricalRhythm rhythm)
            {
                switch (rhythm)
                {
                    case FaultyElectricalRhythm.SlowPulse:
                        return SlowPulsePattern;
                    case FaultyElectricalRhythm.Regular:
                        return RegularPattern;
                    case FaultyElectricalRhythm.Syncopated:
                        return SyncopatedPattern;
                    case FaultyElectricalRhythm.RapidTriple:
                        return RapidTriplePattern;
                    case FaultyElectricalRhythm.Unstable:
                        return UnstablePattern;
                    default:
                        return DoublePulsePattern;
                }
            }
        }
    }
}
