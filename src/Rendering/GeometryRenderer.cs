using System.Collections.Generic;
using StbImageSharp;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using Sm64DecompLevelViewer.Models;
using Sm64DecompLevelViewer.Services;

namespace Sm64DecompLevelViewer.Rendering;

/// <summary>
/// Per-actor mesh, animation and GPU buffers; LastFrame -1 means no frame has been uploaded yet.
/// </summary>
internal sealed class LevelActorAsset
{
    public VisualMesh Mesh;
    public MarioAnimation Animation;
    public MeshGpu Gpu = new();
    public int LastFrame = -1;
}

/// <summary>
/// Only the buffer and VAO are freed; textures referenced by DrawCalls are not deleted here.
/// </summary>
internal sealed class MeshGpu
{
    public List<DrawCall> DrawCalls = [];
    public int Vao;
    public int Vbo;
    public int VertexCount;

    public void Dispose()
    {
        if (Vao != 0) GL.DeleteVertexArray(Vao);
        if (Vbo != 0) GL.DeleteBuffer(Vbo);
    }
}
