// Stand-in of the CAD host's jig API (Itjp.Ijcad.EditorInput): jigs, the prompts a jig's sampler asks,
// their options, input controls and object snap modes.
using System;
using Itjp.Ijcad.Geometry;
using Itjp.Ijcad.GraphicsInterface;

namespace Itjp.Ijcad.EditorInput
{
    public enum SamplerStatus
    {
        OK,
        NoChange,
        Cancel
    }

    /// <summary>
    /// Only four of the host's input controls are defined, at the host's values; flags such as the
    /// zero and negative response checks are missing.
    /// </summary>
    [Flags]
    public enum UserInputControls
    {
        NullResponseAccepted = 2,
        Accept3dCoordinates = 0x80,
        AcceptOtherInputString = 0x800,
        DisableDirectDistanceInput = 0x8000
    }

    [Flags]
    public enum ObjectSnapMasks
    {
        End = 1,
        Middle = 2,
        Center = 4,
        Node = 8,
        Quadrant = 0x10,
        Intersection = 0x20,
        Insertion = 0x40,
        Perpendicular = 0x80,
        Tangent = 0x100,
        Near = 0x200,
        Quick = 0x400,
        Apint = 0x800,
        Immediate = 0x10000,
        AllowTangent = 0x20000,
        DisablePerpendicular = 0x40000,
        RelativeCartesian = 0x80000,
        RelativePolar = 0x100000,
        NoneOverride = 0x200000
    }

    public abstract class Jig
    {
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
    }

    public abstract class DrawJig : Jig
    {
        protected internal abstract bool WorldDraw(WorldDraw draw);
    }

    public abstract class JigPrompts
    {
        public abstract PromptPointResult AcquirePoint(JigPromptPointOptions options);
        public abstract PromptDoubleResult AcquireDistance(JigPromptDistanceOptions options);
        public abstract PromptDoubleResult AcquireAngle(JigPromptAngleOptions options);
        public abstract PromptResult AcquireString(JigPromptStringOptions options);
    }

    public abstract class JigPromptOptions : PromptOptions
    {
        protected JigPromptOptions(string message) : base(message)
        {
        }

        public UserInputControls UserInputControls { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public class JigPromptPointOptions : JigPromptOptions
    {
        public JigPromptPointOptions() : base("")
        {
        }

        public JigPromptPointOptions(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Only parameterless constructors exist for the distance, angle and string options here; the
    /// host's classes also take the prompt message.
    /// </summary>
    public class JigPromptDistanceOptions : JigPromptOptions
    {
        public JigPromptDistanceOptions() : base("")
        {
        }
    }

    public class JigPromptAngleOptions : JigPromptOptions
    {
        public JigPromptAngleOptions() : base("")
        {
        }
    }

    public class JigPromptStringOptions : JigPromptOptions
    {
        public JigPromptStringOptions() : base("")
        {
        }
    }
}
