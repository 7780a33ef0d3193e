/*
 * Draws a 2-pixel border as four quads: bottom and top strips span the full width, and left and
 * right strips fit between them, so no corner is drawn twice.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BetterQueue
{
    /// <summary>Draws the outline of its rect: the border of the carried queue tile.</summary>
    internal sealed class QueueFrame : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = GetPixelAdjustedRect(); float width = 2;
            Quad(mesh, rect.xMin, rect.yMin, rect.xMax, rect.yMin + width);
            Quad(mesh, rect.xMin, rect.yMax - width, rect.xMax, rect.yMax);
            Quad(mesh, rect.xMin, rect.yMin + width, rect.xMin + width, rect.yMax - width);
            Quad(mesh, rect.xMax - width, rect.yMin + width, rect.xMax, rect.yMax - width);
        }

        /// <summary>
        /// Adds a rectangle as four vertices (bottom-left, top-left, top-right, bottom-right) and
        /// two triangles that share the first and third.
        /// </summary>
        void Quad(VertexHelper mesh, float left, float bottom, float right, float top)
        {
            int v = mesh.currentVertCount;
            mesh.AddVert(new Vector2(left, bottom), color, Vector2.zero); mesh.AddVert(new Vector2(left, top), color, Vector2.zero);
            mesh.AddVert(new Vector2(right, top), color, Vector2.zero); mesh.AddVert(new Vector2(right, bottom), color, Vector2.zero);
            mesh.AddTriangle(v, v + 1, v + 2); mesh.AddTriangle(v, v + 2, v + 3);
        }
    }
}
