namespace Sling
{
    using UnityEngine;

    // Coordinate conversions between world space and a transform's local frame.
    internal readonly struct Frame
    {
        private readonly Matrix4x4 _toWorld;
        private readonly Matrix4x4 _toLocal;

        private Frame(Matrix4x4 toWorld, Matrix4x4 toLocal)
        {
            _toWorld = toWorld;
            _toLocal = toLocal;
        }

        // Capture a transform's local to world and world to local matrices.
        internal static Frame Of(Transform t)
        {
            return new Frame(t.localToWorldMatrix, t.worldToLocalMatrix);
        }

        // World position, forward, and up.
        internal V3 Position => new(_toWorld.m03, _toWorld.m13, _toWorld.m23);
        /// <summary>
        /// Columns 2 and 1 of the local-to-world matrix are the local z and y axes in world space;
        /// normalizing drops any scale on the transform.
        /// </summary>
        internal V3 Forward => new V3(_toWorld.m02, _toWorld.m12, _toWorld.m22).Normalized;
        internal V3 Up => new V3(_toWorld.m01, _toWorld.m11, _toWorld.m21).Normalized;

        // Convert a point between this local frame and world space.
        internal V3 ToWorld(V3 p)
        {
            // The point is treated as having w = 1, so translation applies and the projective row
            // is ignored; affine matrices only.
            return Mul(in _toWorld, p);
        }

        internal V3 ToLocal(V3 p)
        {
            return Mul(in _toLocal, p);
        }

        /// <summary>
        /// Ignoring the bottom row is exact for Unity transform matrices, which are always affine.
        /// </summary>
        private static V3 Mul(in Matrix4x4 m, V3 p)
        {
            return new V3(
                (m.m00 * p.x) + (m.m01 * p.y) + (m.m02 * p.z) + m.m03,
                (m.m10 * p.x) + (m.m11 * p.y) + (m.m12 * p.z) + m.m13,
                (m.m20 * p.x) + (m.m21 * p.y) + (m.m22 * p.z) + m.m23
            );
        }
    }
}
