/*
 * Runs plug-in commands through the host program: Run feeds a script to Main through Console.In,
 * captures Console.Out, then lists the entities left in the active document's current space in the
 * order the space yields them. Measurements rounds dimension values to six places so lists compare
 * exactly; angular values come back in radians while printed values are in degrees. The host
 * collection keeps these tests from running in parallel, as they swap the process-wide console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Itjp.Ijcad.ApplicationServices.Core;
using Itjp.Ijcad.DatabaseServices;
using Xunit;

namespace UpdCommandTests
{
    /// <summary>
    /// The plug-in's commands as the host runs them: the script is typed at the host's command
    /// prompt, then the drawing and the messages are read back.
    /// </summary>
    [Collection("host")]
    public class CommandTests
    {
        /// <summary>
        /// Prefix of each printed result, followed by the measured value, e.g. the prefix then 100.
        /// </summary>
        private const string DimValue = "寸法値 = ";

        private static (string Output, List<Entity> Entities) Run(string script)
        {
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            var output = new StringWriter();
            try
            {
                Console.SetIn(new StringReader(script));
                Console.SetOut(output);
                CadHost.Program.Main(new string[0]);
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            var entities = new List<Entity>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in space)
                {
                    // Erased objects are skipped, so only what is left in the drawing is returned.
                    if (!id.IsErased)
                    {
                        entities.Add((Entity)tr.GetObject(id, OpenMode.ForRead));
                    }
                }
            }
            return (output.ToString(), entities);
        }

        private static List<double> Measurements(List<Entity> entities)
        {
            return entities.OfType<Dimension>().Select(d => Math.Round(d.Measurement, 6)).ToList();
        }

        [Fact]
        public void DimLinearByTwoPointsAddsRotatedDimension()
        {
            // Two extension points, then the dimension line location: 0,0 to 100,0 measures 100
            // and the line lies at y = 20.
            var (output, entities) = Run("IJDIMLINEAR\n0,0\n100,0\n50,20\n");
            var dim = Assert.IsType<RotatedDimension>(Assert.Single(entities));
            Assert.Equal(100, dim.Measurement, 6);
            Assert.Equal(20, dim.DimLinePoint.Y, 6);
            Assert.Contains(DimValue + "100", output);
        }

        [Fact]
        public void DimLinearByObjectMeasuresLineSegmentCircleAndPreselection()
        {
            // Object picks: the line at 50,0 gives 100, the polyline's vertical segment picked at
            // 300,30 gives 60, the circle of radius 10 gives its diameter 20, and the line
            // preselected with SELECT needs only a location and gives 100.
            var (_, entities) = Run(
                "LINE\n0,0\n100,0\n\n" +
                "IJDIMLINEAR\nO\n50,0\n50,20\n" +
                "PLINE\n200,0\n300,0\n300,60\n\n" +
                "IJDIMLINEAR\nO\n300,30\n330,30\n" +
                "CIRCLE\n500,0\n10\n" +
                "IJDIMLINEAR\nO\n510,0\n500,30\n" +
                "SELECT\n50,0\n\nIJDIMLINEAR\n50,-20\n");
            Assert.Equal(new List<double> { 100, 60, 20, 100 }, Measurements(entities));
        }

        [Fact]
        public void DimLinearEnterContinuesLastDimension()
        {
            // Enter at the first prompt continues the last linear dimension: the new one starts at
            // its second point (100,0), keeps its line at y = 20, and 150,0 gives 50.
            var (output, entities) = Run("IJDIMLINEAR\n0,0\n100,0\n50,20\nIJDIMLINEAR\n\n150,0\n");
            Assert.Equal(new List<double> { 100, 50 }, Measurements(entities));
            var next = (RotatedDimension)entities[1];
            Assert.Equal(100, next.XLine1Point.X, 6);
            Assert.Equal(20, next.DimLinePoint.Y, 6);
            Assert.Contains(DimValue + "50", output);
        }

        [Fact]
        public void DimContinueChainsUndoesAndSelectsNewBase()
        {
            // 100,20 picks the base; 150,0 adds 50, 200,0 adds 50 and U takes it back, 250,0 then
            // measures 100 from 150, and S prompts for a new base before Enter ends.
            var (output, entities) = Run(
                "IJDIMLINEAR\n0,0\n100,0\n50,20\n" +
                "IJDIMCONTINUE\n100,20\n150,0\n200,0\nU\n250,0\nS\n\n");
            Assert.Equal(new List<double> { 100, 50, 100 }, Measurements(entities));
            Assert.Equal(150, ((RotatedDimension)entities[2]).XLine1Point.X, 6);
            Assert.Contains("継続する寸法を選択", output.Substring(output.LastIndexOf(DimValue)));
        }

        [Fact]
        public void DimLinearReportsNothingToContinueMissAndUnusableObject()
        {
            // Enter with no linear dimension to continue, a pick at empty space and a pick on the
            // aligned dimension each print their message, and ^C ends the command with nothing
            // added.
            var (output, entities) = Run(
                "IJDIMLINEAR\n\n" +
                "DIMALIGNED\n0,0\n100,0\n50,20\n" +
                "IJDIMLINEAR\nO\n500,500\n50,20\n^C\n");
            Assert.Contains("継続する長さ寸法がありません。", output);
            Assert.Contains("オブジェクトが見つかりません。", output);
            Assert.Contains("このオブジェクトには寸法記入できません。", output);
            Assert.IsType<AlignedDimension>(Assert.Single(entities));
        }

        [Fact]
        public void DimContinueRefusesZeroLengthStepAndOtherEntities()
        {
            // 50,-50 picks the line and is refused, 100,20 picks the dimension, and the second
            // 150,0 would be a zero-length step and is refused.
            var (output, entities) = Run(
                "LINE\n0,-50\n100,-50\n\n" +
                "IJDIMLINEAR\n0,0\n100,0\n50,20\n" +
                "IJDIMCONTINUE\n50,-50\n100,20\n150,0\n150,0\n\n");
            Assert.Contains("長さ寸法、平行寸法、角度寸法または座標寸法を選択してください。", output);
            Assert.Contains("長さ 0 の寸法は作成できません。", output);
            Assert.Equal(new List<double> { 100, 50 }, Measurements(entities));
        }

        [Fact]
        public void DimContinueFromAlignedAngularAndOrdinateBases()
        {
            var (output, entities) = Run(
                "DIMALIGNED\n0,0\n100,100\n-10,10\n" +
                "IJDIMCONTINUE\n100,100\n200,200\n\n\n" +
                "DIMANGULAR\n1000,0\n1100,0\n1000,100\n1050,50\n" +
                "IJDIMCONTINUE\n1000,100\n900,0\n\n\n" +
                "DIMANGULAR2L\n2000,0\n2100,0\n2000,0\n2000,100\n2050,50\n" +
                "IJDIMCONTINUE\n2000,100\n1900,0\n\n\n" +
                "DIMORDINATE\n30,400\n30,480\n" +
                "IJDIMCONTINUE\n30,450\n70,400\n\n\n");
            // Each base command is followed by one continuation, so the odd indices are the added
            // dimensions.
            var added = entities.Where((e, i) => i % 2 == 1).ToList();
            Assert.IsType<RotatedDimension>(added[0]);
            Assert.IsType<Point3AngularDimension>(added[1]);
            Assert.IsType<Point3AngularDimension>(added[2]);
            Assert.IsType<OrdinateDimension>(added[3]);
            // From (100,100) to (200,200) is √(100² + 100²) = √20000 ≈ 141.421356, added as a
            // rotated dimension; each angular step is a right angle, π/2 here but printed as 90.
            Assert.Equal(new List<double> { Math.Round(Math.Sqrt(20000), 6), Math.Round(Math.PI / 2, 6), Math.Round(Math.PI / 2, 6), 70 },
                Measurements(added));
            Assert.Contains(DimValue + "90", output);
            Assert.Contains(DimValue + "70", output);
        }

        [Theory]
        [InlineData(0, "0", 2)]
        [InlineData(1, "DL", 4)]
        public void DimContinueModeTakesStyleAndLayerOfBaseOrCurrent(int mode, string layer, int dimdec)
        {
            var (_, entities) = Run(
                "SETVAR\nDIMLAYER\nDL\n" +
                "IJDIMLINEAR\n0,0\n100,0\n50,20\n" +
                "SETVAR\nDIMLAYER\n.\nSETVAR\nDIMDEC\n2\nSETVAR\nDIMCONTINUEMODE\n" + mode + "\n" +
                "IJDIMCONTINUE\n100,20\n150,0\n\n\n");
            Assert.Equal("DL", entities[0].Layer);
            Assert.Equal(layer, entities[1].Layer);
            Assert.Equal(dimdec, ((Dimension)entities[1]).Dimdec);
        }

        [Fact]
        public void EscLeavesNothingBehind()
        {
            // Esc at the object pick and at the continuation pick must add nothing, leaving the
            // line and the one dimension.
            var (_, entities) = Run(
                "LINE\n0,0\n100,0\n\n" +
                "IJDIMLINEAR\nO\n50,0\n^C\n" +
                "IJDIMLINEAR\n0,0\n100,0\n50,20\n" +
                "IJDIMCONTINUE\n100,20\n^C\n");
            Assert.IsType<Line>(entities[0]);
            Assert.Equal(new List<double> { 100 }, Measurements(entities));
            Assert.Equal(2, entities.Count);
        }

        [Fact]
        public void MathExRoundsNegativesAndTakesVerticalLinesAsParallel()
        {
            // Call picks the overload by the runtime argument types, and results are compared as
            // objects, so Round must return an int and IsParallel a bool.
            var mathEx = Type.GetType("UpdCommand.Utility.MathEx, UpdCommand", true);
            object Call(string name, params object[] args) =>
                mathEx.GetMethod(name, args.Select(a => a.GetType()).ToArray()).Invoke(null, args);
            Assert.Equal(-2, Call("Round", -1.7));
            Assert.Equal(-1, Call("Round", -1.2));
            Assert.Equal(2, Call("Round", 1.5));
            Assert.Equal(true, Call("IsParallel", 1.0, 0.0, 2.0, 0.0));
            Assert.Equal(false, Call("IsParallel", 1.0, 0.0, 0.0, 1.0));
        }
    }
}
