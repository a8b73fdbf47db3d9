/*
 * A drag-jig framework. DrawJigN implements the DrawJig sampling and drawing loop once, and the
 * four subclasses differ only in which JigPrompts call their Acquire makes: point, distance, angle
 * or string. Behaviour comes from an Actions object supplied by the caller. Before each
 * acquisition the jig reads the object's Options, then stores the accepted value in LastValue and
 * calls OnUpdate, and the host later asks it to Draw. Each subclass declares an empty JigActions,
 * so callers derive from the Actions type whose TOptions and TValue match that prompt.
 */
using Itjp.Ijcad.EditorInput;
using Itjp.Ijcad.Geometry;
using Itjp.Ijcad.GraphicsInterface;

namespace UpdCommand.Utility
{
    /// <summary>
    /// JIG の共通部分: 入力ごとに値を受け取り、更新して描画する
    /// </summary>
    internal abstract class DrawJigN<TOptions, TValue> : DrawJig
    {
        /// <summary>
        /// JIG の動作 (オプション、描画、更新、最後の入力値)
        /// </summary>
        public abstract class Actions
        {
            /// <summary>
            /// Read again on every sample, so a change made in OnUpdate takes effect on the next
            /// acquisition.
            /// </summary>
            public abstract TOptions Options { get; set; }

            /// <summary>
            /// Set only after a sample returns OK. Before the first accepted input it holds the
            /// default of TValue, such as null for strings.
            /// </summary>
            public TValue LastValue { get; set; }

            public abstract bool Draw(WorldGeometry geometry);

            public abstract void OnUpdate();
        }

        /// <summary>
        /// Supplied once at construction and shared by Sampler and WorldDraw; it is the only path
        /// by which an acquired value reaches the drawing code.
        /// </summary>
        private readonly Actions _actions;

        protected DrawJigN(Actions actions)
        {
            _actions = actions;
        }

        /// <summary>
        /// Implementations must assign value on every path, even when the prompt fails, because the
        /// out parameter requires it. Sampler ignores the value unless the status is OK.
        /// </summary>
        protected abstract PromptResult Acquire(JigPrompts prompts, TOptions options, out TValue value);

        /// <summary>
        /// This never reports NoChange, so every accepted sample counts as a change and OnUpdate
        /// runs even when the value is the same as before.
        /// </summary>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            // Any status other than OK, including a keyword or an empty reply, ends the drag as
            // Cancel, and LastValue and OnUpdate are then left untouched.
            var res = Acquire(prompts, _actions.Options, out var value);
            if (res.Status != PromptStatus.OK)
            {
                return SamplerStatus.Cancel;
            }
            _actions.LastValue = value;
            _actions.OnUpdate();
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            // Drawing is delegated entirely, and the boolean from Actions.Draw goes back to the
            // host unchanged.
            return _actions.Draw(draw.Geometry);
        }
    }

    /// <summary>
    /// 点の JIG
    /// </summary>
    internal class PointDrawJigN : DrawJigN<JigPromptPointOptions, Point3d>
    {
        public abstract class JigActions : Actions
        {
        }

        public PointDrawJigN(JigActions actions) : base(actions)
        {
        }

        protected override PromptResult Acquire(JigPrompts prompts, JigPromptPointOptions options, out Point3d value)
        {
            var res = prompts.AcquirePoint(options);
            value = res.Value;
            return res;
        }
    }

    /// <summary>
    /// 距離の JIG
    /// </summary>
    internal class DistanceDrawJigN : DrawJigN<JigPromptDistanceOptions, double>
    {
        public abstract class JigActions : Actions
        {
        }

        public DistanceDrawJigN(JigActions actions) : base(actions)
        {
        }

        protected override PromptResult Acquire(JigPrompts prompts, JigPromptDistanceOptions options, out double value)
        {
            var res = prompts.AcquireDistance(options);
            value = res.Value;
            return res;
        }
    }

    /// <summary>
    /// 角度の JIG
    /// </summary>
    internal class AngleDrawJigN : DrawJigN<JigPromptAngleOptions, double>
    {
        public abstract class JigActions : Actions
        {
        }

        public AngleDrawJigN(JigActions actions) : base(actions)
        {
        }

        protected override PromptResult Acquire(JigPrompts prompts, JigPromptAngleOptions options, out double value)
        {
            var res = prompts.AcquireAngle(options);
            value = res.Value;
            return res;
        }
    }

    /// <summary>
    /// 文字の JIG
    /// </summary>
    internal class StringDrawJigN : DrawJigN<JigPromptStringOptions, string>
    {
        public abstract class JigActions : Actions
        {
        }

        public StringDrawJigN(JigActions actions) : base(actions)
        {
        }

        protected override PromptResult Acquire(JigPrompts prompts, JigPromptStringOptions options, out string value)
        {
            var res = prompts.AcquireString(options);
            // A string prompt's text is in StringResult rather than in a Value property.
            value = res.StringResult;
            return res;
        }
    }
}
