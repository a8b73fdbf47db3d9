/*
 * Implements the user-input interface by forwarding each prompt to the editor returned by
 * Util.Editor(). The Get methods pass their options straight through and return the editor's
 * result unchanged, status included, so callers still check for cancel or error themselves. The
 * Acquire methods build a drag jig from the supplied action set and run it with the editor's Drag.
 * They return the generic prompt result, not the jig's value, so callers read the picked value
 * through the actions they passed in.
 */
using Itjp.Ijcad.ApplicationServices.Core;
using Itjp.Ijcad.Colors;
using Itjp.Ijcad.EditorInput;
using Itjp.Ijcad.Geometry;

#pragma warning disable PC_P002
#pragma warning disable CS1591 // XML コメントがないパブリック型またはメンバーの警告を非表示にする
namespace UpdCommand.Utility
{
    internal class UserInputBase : IUserInputBase
    {
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            return Util.Editor().GetPoint(options);
        }
        public PromptDoubleResult GetDistance(PromptDistanceOptions options)
        {
            return Util.Editor().GetDistance(options);
        }

        public PromptDoubleResult GetAngle(PromptAngleOptions options)
        {
            return Util.Editor().GetAngle(options);
        }
        public PromptResult GetKeyword(PromptKeywordOptions options)
        {
            // Forwards to the editor's GetKeywords method; the chosen keyword comes back as the
            // result's string.
            return Util.Editor().GetKeywords(options);
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            return Util.Editor().GetDouble(options);
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            return Util.Editor().GetInteger(options);
        }

        public PromptResult GetString(PromptStringOptions options)
        {
            return Util.Editor().GetString(options);
        }

        public PromptPointResult GetCorner(PromptCornerOptions options)
        {
            return Util.Editor().GetCorner(options);
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            return Util.Editor().GetEntity(options);
        }

        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options)
        {
            return Util.Editor().GetNestedEntity(options);
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            return Util.Editor().GetSelection(options);
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filters)
        {
            // The filter limits which entities the selection can return; the options still control
            // the prompt text and selection behaviour.
            return Util.Editor().GetSelection(options, filters);
        }

        public PromptResult AcquirePoint(PointDrawJigN.JigActions options)
        {
            // A new jig is built on every call, so no drag state carries over from one prompt to
            // the next.
            PointDrawJigN jig = new PointDrawJigN(options);
            return Util.Editor().Drag(jig);
        }

        public PromptResult AcquireDistance(DistanceDrawJigN.JigActions options)
        {
            DistanceDrawJigN jig = new DistanceDrawJigN(options);
            // Same pattern as AcquirePoint, with a distance jig driven by its own action set.
            return Util.Editor().Drag(jig);
        }

        public PromptResult AcquireAngle(AngleDrawJigN.JigActions options)
        {
            AngleDrawJigN jig = new AngleDrawJigN(options);
            return Util.Editor().Drag(jig);
        }

        public PromptResult AcquireString(StringDrawJigN.JigActions options)
        {
            StringDrawJigN jig = new StringDrawJigN(options);
            return Util.Editor().Drag(jig);
        }

        public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options)
        {
            return Util.Editor().GetFileNameForOpen(options);
        }
    }
}
#pragma warning restore CS1591 // XML コメントがないパブリック型またはメンバーの警告を非表示にする
#pragma warning restore PC_P002
