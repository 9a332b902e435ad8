/*
 * Turns a VisualMesh into one interleaved vertex buffer plus a list of draw calls, each a
 * contiguous run of triangles sharing texture and render state. Visible submeshes are flattened
 * first, then triangles are sorted by texture name and grouped, and each emitted vertex is written
 * as 12 floats. When the mesh is the edited scene, it also records the emitted vertices in GPU
 * order and keeps a CPU copy of the buffer. The caller's GL handles are created on first use and
 * reused after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using Sm64DecompLevelViewer.Models;
using Sm64DecompLevelViewer.Services;

namespace Sm64DecompLevelViewer.Rendering;

internal static class VisualMeshUploader
{
    internal static void Upload(
        VisualMesh _visualMesh,
        TextureLoader _textureLoader,
        VisualMesh editedScene,
        List<ModelVertex> meshGpuOrder,
        ref int _visualVao,
        ref int _visualVbo,
        ref int _visualVertexCount,
        List<DrawCall> _drawCalls,
        ref float[] meshGpuData,
        ref bool meshPositionsDirty)
    {
        try
        {
            // An empty mesh clears the draw calls and zeroes the count, leaving the existing GL
            // buffers untouched so the draw is skipped.
            if (_visualMesh == null || (_visualMesh.Triangles.Count == 0 && _visualMesh.SubMeshes.Count == 0))
            {
                _visualVertexCount = 0;
                _drawCalls.Clear();
                return;
            }

            List<ModelTriangle> trianglesToRender = new();
            List<ModelVertex> verticesToRender = new();

            if (_visualMesh.SubMeshes.Count > 0)
            {
                foreach (var sm in _visualMesh.SubMeshes)
                {
                    if (!sm.IsVisible) continue;
                    // Each submesh's indices are local, so they are shifted by the number of
                    // vertices already gathered: after a first submesh of 40 vertices, index 0 of
                    // the next becomes 40. Hidden submeshes are left out entirely.
                    int offset = verticesToRender.Count;
                    verticesToRender.AddRange(sm.Vertices);
                    foreach (var tri in sm.Triangles)
                    {
                        trianglesToRender.Add(new ModelTriangle(tri.V1 + offset, tri.V2 + offset, tri.V3 + offset, tri.TextureName) { TextureOffset = tri.TextureOffset });
                    }
                }
            }
            else
            {
                // Without submeshes, the mesh's own lists are used directly rather than copied.
                trianglesToRender = _visualMesh.Triangles;
                verticesToRender = _visualMesh.Vertices;
            }

            if (trianglesToRender.Count == 0)
            {
                _visualVertexCount = 0;
                _drawCalls.Clear();
                return;
            }

            // OrderBy is a stable sort, so triangles keep their relative order within a texture,
            // and null names sort as empty strings. Sorting makes same-texture triangles adjacent
            // so they can share a draw call.
            var sortedTriangles = trianglesToRender.OrderBy(t => t.TextureName ?? "").ToList();

            var vertexData = new List<float>();
            // Reference comparison: only the caller's scene mesh, not water or actor meshes, fills
            // meshGpuOrder and meshGpuData.
            var isMainMesh = (_visualMesh == editedScene);
            if (isMainMesh) meshGpuOrder.Clear();
            _drawCalls.Clear();

            string currentTextureName = null;
            string currentShadeLightSymbol = null;
            bool currentBlendTextureWithShade = false;
            TextureAddressMode currentTextureAddressS = TextureAddressMode.Repeat;
            TextureAddressMode currentTextureAddressT = TextureAddressMode.Repeat;
            bool currentLightingEnabled = true, currentDecal = false, currentGenerated = false;
            float currentOpacity = -1f;
            DrawCall? currentCall = null;

            foreach (var tri in sortedTriangles)
            {
                // Triangles that index past the vertex list are dropped without affecting the
                // rest.
                if (tri.V1 >= verticesToRender.Count || tri.V2 >= verticesToRender.Count || tri.V3 >= verticesToRender.Count) continue;

                // If texture changed, end current group and start a new one
                if (tri.TextureName != currentTextureName || tri.ShadeLightSymbol != currentShadeLightSymbol ||
                    tri.BlendTextureWithShade != currentBlendTextureWithShade ||
                    tri.TextureAddressS != currentTextureAddressS || tri.TextureAddressT != currentTextureAddressT ||
                    tri.LightingEnabled != currentLightingEnabled || tri.DecalTexture != currentDecal ||
                    tri.TextureGenerated != currentGenerated || tri.Opacity != currentOpacity ||
                    currentCall == null)
                {
                    // Any change in the compared state starts a new call. The -1 initial opacity
                    // and the null currentCall make the first triangle always start one.
                    if (currentCall != null)
                    {
                        _drawCalls.Add(currentCall.Value);
                    }

                    int glTextureId = 0;
                    Vector3? fallbackColor = null;

                    // A texture name resolves either to a texture file, loaded to a GL id, or to a
                    // light group colour used as the fallback. A name found in neither leaves id 0
                    // and no colour.
                    if (tri.TextureName != null)
                    {
                        if (_visualMesh.TexturePaths.TryGetValue(tri.TextureName, out var tPath))
                        {
                            glTextureId = _textureLoader?.LoadTexture(tPath) ?? 0;
                        }
                        else if (_visualMesh.LightGroupColors.TryGetValue(tri.TextureName, out var gCol))
                        {
                            fallbackColor = gCol;
                        }
                    }

                    // A shade light colour overrides any fallback colour taken from the texture
                    // name.
                    if (tri.ShadeLightSymbol != null && _visualMesh.LightGroupColors.TryGetValue(tri.ShadeLightSymbol, out var shadeColor))
                    {
                        fallbackColor = shadeColor;
                    }

                    // StartIndex counts vertices, not floats: after two triangles vertexData holds
                    // 72 floats, so the next call starts at 6. DrawCall is a nullable struct, so
                    // the running count is raised below by building a full copy, and any field
                    // added to DrawCall has to be carried over in both places.
                    currentCall = new DrawCall
                    {
                        StartIndex = vertexData.Count / 12,
                        VertexCount = 0,
                        TextureId = glTextureId,
                        Color = fallbackColor,
                        BlendTextureWithShade = tri.BlendTextureWithShade,
                        TextureAddressS = tri.TextureAddressS,
                        TextureAddressT = tri.TextureAddressT,
                        TextureGenerated = tri.TextureGenerated,
                        LightingEnabled = tri.LightingEnabled,
                        DecalTexture = tri.DecalTexture,
                        Opacity = tri.Opacity
                    };

                    currentTextureName = tri.TextureName;
                    currentShadeLightSymbol = tri.ShadeLightSymbol;
                    currentBlendTextureWithShade = tri.BlendTextureWithShade;
                    currentTextureAddressS = tri.TextureAddressS;
                    currentTextureAddressT = tri.TextureAddressT;
                    currentLightingEnabled = tri.LightingEnabled;
                    currentDecal = tri.DecalTexture;
                    currentGenerated = tri.TextureGenerated;
                    currentOpacity = tri.Opacity;
                }

                // Vertices are emitted per triangle corner with no index buffer, so a vertex
                // shared by several triangles is written once per use.
                var verticesToAdd = new[] { verticesToRender[tri.V1], verticesToRender[tri.V2], verticesToRender[tri.V3] };
                foreach (var v in verticesToAdd)
                {
                    if (isMainMesh) meshGpuOrder.Add(v);
                    vertexData.Add((float)v.X);
                    vertexData.Add((float)v.Y);
                    vertexData.Add((float)v.Z);

                    var normalized = v.GetNormalizedNormal();
                    vertexData.Add(normalized.Item1);
                    vertexData.Add(normalized.Item2);
                    vertexData.Add(normalized.Item3);

                    // S and T are divided by 32 to give texel coordinates; the shader then adds
                    // half a texel and divides by the texture size.
                    vertexData.Add(v.S / 32.0f + tri.TextureOffset.X);
                    vertexData.Add(v.T / 32.0f + tri.TextureOffset.Y);

                    vertexData.Add(v.VertexColor.X);
                    vertexData.Add(v.VertexColor.Y);
                    vertexData.Add(v.VertexColor.Z);
                    vertexData.Add(v.VertexColor.W);
                }

                // Increment draw call vertex count
                currentCall = new DrawCall
                {
                    StartIndex = currentCall.Value.StartIndex,
                    VertexCount = currentCall.Value.VertexCount + 3,
                    TextureId = currentCall.Value.TextureId,
                    Color = currentCall.Value.Color,
                    BlendTextureWithShade = currentCall.Value.BlendTextureWithShade,
                    TextureAddressS = currentCall.Value.TextureAddressS,
                    TextureAddressT = currentCall.Value.TextureAddressT,
                    LightingEnabled = currentCall.Value.LightingEnabled,
                    TextureGenerated = currentCall.Value.TextureGenerated,
                    DecalTexture = currentCall.Value.DecalTexture,
                    Opacity = currentCall.Value.Opacity
                };
            }

            // Add last draw call
            if (currentCall != null)
            {
                // The last group is flushed after the loop, since inside it a group is flushed
                // only on a state change.
                _drawCalls.Add(currentCall.Value);
            }

            // Twelve floats per vertex: 3 position, 3 normal, 2 texture coordinate and 4 colour.
            _visualVertexCount = vertexData.Count / 12;
            // When every triangle was skipped there is nothing to send, and the old buffer
            // contents stay in place.
            if (_visualVertexCount == 0) return;

            if (_visualVao == 0) _visualVao = GL.GenVertexArray();
            if (_visualVbo == 0) _visualVbo = GL.GenBuffer();

            GL.BindVertexArray(_visualVao);
            GL.BindBuffer(BufferTarget.ArrayBuffer, _visualVbo);
            if (isMainMesh)
            {
                // The CPU copy and the cleared dirty flag are set only for the edited scene,
                // before the GPU upload.
                meshGpuData = vertexData.ToArray();
                meshPositionsDirty = false;
            }
            // BufferData respecifies the whole buffer at its new size each time, so growth and
            // shrinkage need no special case.
            GL.BufferData(BufferTarget.ArrayBuffer, vertexData.Count * sizeof(float), vertexData.ToArray(), BufferUsageHint.DynamicDraw);

            // Attribute 0: Position (Vec3)
            GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 12 * sizeof(float), 0);
            GL.EnableVertexAttribArray(0);

            // Attribute 1: Normal (Vec3)
            GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, 12 * sizeof(float), 3 * sizeof(float));
            GL.EnableVertexAttribArray(1);

            // Attribute 2: TexCoords (Vec2)
            GL.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, 12 * sizeof(float), 6 * sizeof(float));
            GL.EnableVertexAttribArray(2);

            // Attribute 3: Color (Vec4)
            GL.VertexAttribPointer(3, 4, VertexAttribPointerType.Float, false, 12 * sizeof(float), 8 * sizeof(float));
            GL.EnableVertexAttribArray(3);

            // The attribute pointers are stored in the vertex array, so unbinding the array buffer
            // here does not detach it.
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            GL.BindVertexArray(0);
        }
        catch (Exception ex)
        {
            // Any failure is logged and the count is zeroed so the mesh is not drawn; the draw
            // calls built so far are left as they were.
            Console.WriteLine($"ERROR in UploadVisualMeshData: {ex.Message}");
            _visualVertexCount = 0;
        }
    }
}
