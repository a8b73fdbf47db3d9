using System;
using Itjp.Ijcad.Geometry;

namespace UpdCommand.Utility
{
    /// <summary>
    /// 座標系の変換 (WCS, UCS, OCS)
    /// </summary>
    internal static class CoordConverter
    {
        /// <summary>
        /// UCS から WCS への変換行列
        /// </summary>
        public static Matrix3d UcsToWcs()
        {
            return Util.Editor().CurrentUserCoordinateSystem;
        }

        /// <summary>
        /// WCS から UCS への変換行列
        /// </summary>
        public static Matrix3d WcsToUcs()
        {
            return UcsToWcs().Inverse();
        }

        /// <summary>
        /// UCS の Z 軸 (WCS)
        /// </summary>
        public static Vector3d UcsZAxis()
        {
            return UcsToWcs().CoordinateSystem3d.Zaxis;
        }

        /// <summary>
        /// WCS のベクトルを、法線の OCS の X 軸から測った回転角に変換
        /// </summary>
        /// <param name="normal"></param>
        /// <param name="vec"></param>
        /// <returns></returns>
        public static double WcsVecToOcsRot(Vector3d normal, Vector3d vec)
        {
            var ocs = vec.TransformBy(Matrix3d.WorldToPlane(normal));
            return Math.Atan2(ocs.Y, ocs.X);
        }

        /// <summary>
        /// 法線の OCS の回転角を WCS の単位ベクトルに変換
        /// </summary>
        /// <param name="normal"></param>
        /// <param name="rotation"></param>
        /// <returns></returns>
        public static Vector3d OcsRotToWcsVec(Vector3d normal, double rotation)
        {
            return Vector3d.XAxis.RotateBy(rotation, Vector3d.ZAxis).TransformBy(Matrix3d.PlaneToWorld(normal));
        }
    }
}
