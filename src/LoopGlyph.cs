/*
 * Builds a repeat symbol mesh from two thick 140-degree arcs on opposite sides of a ring, each
 * ending in a triangular arrowhead. Everything is sized from the smaller side of the rect, so the
 * symbol stays round in any rect.
 */
using UnityEngine;

namespace BetterQueue
{
    /// <summary>Draws two circular arcs with arrowheads as a repeat symbol.</summary>
    internal sealed class LoopGlyph : UnityEngine.UI.MaskableGraphic
    {
        /// <summary>
        /// The arcs run from 20 to 160 and from 200 to 340 degrees, leaving 40-degree gaps at left
        /// and right where the arrowheads sit.
        /// </summary>
        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh)
        {
            mesh.Clear();
            var rect = GetPixelAdjustedRect();
            float size = Mathf.Min(rect.width, rect.height);
            Arc(mesh, rect.center, size, 20, 160);
            Arc(mesh, rect.center, size, 200, 340);
        }

        private void Arc(UnityEngine.UI.VertexHelper mesh, Vector2 center, float size, float start, float end)
        {
            // The ring radius is 0.35 of size and the band half-width is 0.055 of size. A 40-pixel
            // glyph therefore has radius 14 and a band from 11.8 to 16.2.
            const int steps = 20; float ring = size * .35f, width = size * .055f;
            // Each of the 20 segments is a quad between two angles at inner and outer radius,
            // split into two triangles. A 140-degree arc steps 7 degrees per segment.
            for (int i = 0; i < steps; i++)
            {
                float a = Mathf.Lerp(start, end, i / (float)steps) * Mathf.Deg2Rad;
                float b = Mathf.Lerp(start, end, (i + 1f) / steps) * Mathf.Deg2Rad;
                var first = new Vector2(Mathf.Cos(a), Mathf.Sin(a)); var second = new Vector2(Mathf.Cos(b), Mathf.Sin(b));
                int v = mesh.currentVertCount;
                mesh.AddVert(center + first * (ring - width), color, Vector2.zero); mesh.AddVert(center + first * (ring + width), color, Vector2.zero);
                mesh.AddVert(center + second * (ring + width), color, Vector2.zero); mesh.AddVert(center + second * (ring - width), color, Vector2.zero);
                mesh.AddTriangle(v, v + 1, v + 2); mesh.AddTriangle(v, v + 2, v + 3);
            }
            // Here direction is radial and right is the tangent in the arc's increasing-angle
            // travel. The point lies 0.15 size ahead along the tangent and the base 0.08 behind
            // it, 0.15 to each side radially, so the head points onward past the arc's end.
            float endAngle = end * Mathf.Deg2Rad, across = size * .15f, along = size * .08f;
            var direction = new Vector2(Mathf.Cos(endAngle), Mathf.Sin(endAngle)); var right = new Vector2(-direction.y, direction.x);
            var tip = center + direction * ring; int h = mesh.currentVertCount;
            mesh.AddVert(tip + right * across, color, Vector2.zero); mesh.AddVert(tip - right * along + direction * across, color, Vector2.zero); mesh.AddVert(tip - right * along - direction * across, color, Vector2.zero);
            mesh.AddTriangle(h, h + 1, h + 2);
        }
    }
}
