// Stand-in for Unity's animation: an Animator with its controller's clips, and the Playables graph that keeps the
// times, speeds and weights it is given. No pose is sampled from the (blank) clips.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationClip : Object { public float length; }
    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips = new AnimationClip[0]; }
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController; public AnimatorCullingMode cullingMode; public bool applyRootMotion; public float speed = 1;
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }
    public sealed class PlayableNode { internal double Time, Speed = 1; public AnimationClip Clip; public float[] Weights = new float[0]; public PlayableNode[] Inputs = new PlayableNode[0]; public GraphData Graph; }
    public sealed class GraphData { internal string Name; public bool Alive = true, Playing; public DirectorUpdateMode Mode; public int Evaluations; }
    public struct PlayableGraph
    {
        internal GraphData data;
        public static PlayableGraph Create(string name) => new PlayableGraph { data = new GraphData { Name = name } };
        public bool IsValid() => data != null && data.Alive;
        public void SetTimeUpdateMode(DirectorUpdateMode mode) { data.Mode = mode; }
        public void Play() { data.Playing = true; }
        public void Stop() { data.Playing = false; }
        public void Evaluate() => Evaluate(0f);
        /// <summary>
        /// Only counts the call: deltaTime is ignored, so no node's time moves; in Unity,
        /// Evaluate(deltaTime) advances the graph's playables by deltaTime and applies the result
        /// to the outputs' targets.
        /// </summary>
        public void Evaluate(float deltaTime) { if (!IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid."); data.Evaluations++; }
        public void Destroy() { if (data != null) data.Alive = false; }
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            PlayableNode dst = destination.Node; if (dst.Inputs.Length <= destinationInputPort) { Array.Resize(ref dst.Inputs, destinationInputPort + 1); Array.Resize(ref dst.Weights, destinationInputPort + 1); }
            dst.Inputs[destinationInputPort] = source.Node; return true;
        }
    }
    public interface IPlayable { PlayableNode Node { get; } }
    public static class PlayableExtensions
    {
        public static void SetTime<U>(this U p, double t) where U : struct, IPlayable { p.Node.Time = t; }
        public static void SetSpeed<U>(this U p, double s) where U : struct, IPlayable { p.Node.Speed = s; }
        public static void SetInputWeight<U>(this U p, int input, float w) where U : struct, IPlayable { if (p.Node.Weights.Length <= input) Array.Resize(ref p.Node.Weights, input + 1); p.Node.Weights[input] = w; }
        public static float GetInputWeight<U>(this U p, int input) where U : struct, IPlayable => input < p.Node.Weights.Length ? p.Node.Weights[input] : 0;
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;
    public struct AnimationMixerPlayable : IPlayable
    {
        PlayableNode node; public PlayableNode Node => node;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable { node = new PlayableNode { Graph = graph.data, Weights = new float[inputCount], Inputs = new PlayableNode[inputCount] } };
    }
    public struct AnimationClipPlayable : IPlayable
    {
        PlayableNode node; public PlayableNode Node => node;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { node = new PlayableNode { Graph = graph.data, Clip = clip } };
    }
    public struct AnimationPlayableOutput
    {
        public Animator Target; internal PlayableNode Source;
        /// <summary>
        /// The graph and name are ignored, so the output is not part of the graph; in Unity the
        /// output is created in the graph and evaluating it drives the target Animator.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { Target = target };
        public void SetSourcePlayable<V>(V playable) where V : struct, IPlayable { Source = playable.Node; }
    }
}
