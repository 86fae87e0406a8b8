// Stand-in for UnityEngine (engine): particle systems, their modules and their renderer.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    // Particles are counted while they live; they are not moved or drawn.
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public MinMaxCurve(float constant) : this() { this.constant = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            /// <summary>
            /// Curve modes are not evaluated in this stub: anything but TwoConstants yields
            /// constantMax, where Unity would sample the curve.
            /// </summary>
            internal float Pick() => mode == ParticleSystemCurveMode.TwoConstants ? Random.Range(constantMin, constantMax) : constantMax;
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct EmitParams
        {
            internal bool HasLifetime;
            float _life;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public bool applyShapeToPosition { get; set; }
            public float startLifetime { get => _life; set { _life = value; HasLifetime = true; } }
        }

        internal class Settings
        {
            internal ParticleSystemScalingMode ScalingMode = ParticleSystemScalingMode.Local;
            internal ParticleSystemSimulationSpace Space;
            internal bool Loop = true, PlayOnAwake = true, Emission = true;
            internal int MaxParticles = 1000;
            internal MinMaxCurve Lifetime = 5f, Size = 1f, Speed = 5f, Gravity = 0f;
            internal MinMaxGradient Color = UnityEngine.Color.white;
            internal Settings Copy() => (Settings)MemberwiseClone();
        }

        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public ParticleSystemScalingMode scalingMode { get => s.ScalingMode; set => s.ScalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.Space; set => s.Space = value; }
            public bool loop { get => s.Loop; set => s.Loop = value; }
            public bool playOnAwake { get => s.PlayOnAwake; set => s.PlayOnAwake = value; }
            public int maxParticles { get => s.MaxParticles; set => s.MaxParticles = value; }
            public MinMaxCurve startLifetime { get => s.Lifetime; set => s.Lifetime = value; }
            public MinMaxCurve startSize { get => s.Size; set => s.Size = value; }
            public MinMaxCurve startSpeed { get => s.Speed; set => s.Speed = value; }
            public MinMaxCurve gravityModifier { get => s.Gravity; set => s.Gravity = value; }
            public MinMaxGradient startColor { get => s.Color; set => s.Color = value; }
        }

        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled { get => s.Emission; set => s.Emission = value; }
        }

        Settings _s = new Settings();
        List<float> _deaths = new List<float>();

        public MainModule main { get { Own(); return new MainModule(_s); } }
        public EmissionModule emission { get { Own(); return new EmissionModule(_s); } }
        internal int Alive { get { _deaths.RemoveAll(t => t <= Time.time); return _deaths.Count; } }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            Own();
            // withChildren is ignored here, while Unity also stops child systems. StopEmitting
            // leaves live particles counted until their lifetimes run out.
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _deaths.Clear();
        }
        public void Clear() => _deaths.Clear();
        public void Emit(EmitParams emitParams, int count)
        {
            Own();
            // Only the lifetime from the emit parameters is used. Position, velocity and start
            // size, which Unity applies to each particle, are dropped.
            for (int i = 0; i < count && Alive < _s.MaxParticles; i++)
                _deaths.Add(Time.time + (emitParams.HasLifetime ? emitParams.startLifetime : _s.Lifetime.Pick()));
        }

        // The engine adds the renderer together with the system.
        void Own() { if (gameObject != null && GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>(); }

        internal override object CopyForClone()
        {
            var c = (ParticleSystem)base.CopyForClone();
            c._s = _s.Copy();
            c._deaths = new List<float>();
            return c;
        }
    }
}
