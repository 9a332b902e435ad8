/*
 * Shows a level in an OpenTK window whose update, draw and buffer swap are driven one step at a
 * time by a host through Start and Frame, rather than by Run. The area mesh, its water and the
 * collision wireframe are re-uploaded only after SetScene or SceneChanged marks them dirty. Each
 * frame draws the skybox first, then the terrain, the optional collision, every undeleted object
 * and each intro pose through DrawActor, and finally the preview Actor. Loaded actor models are
 * cached per model name and re-uploaded only when their animation frame changes. The camera fields
 * feed both the view matrix and Ray, so picking and drawing share one 45-degree projection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StbImageSharp;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
using Sm64DecompLevelViewer.Models;
using Sm64DecompLevelViewer.Services;

namespace Sm64DecompLevelViewer.Rendering;

/// <summary>
/// Per-model cache entry holding the mesh that gets posed in place, its clip (which may be null),
/// its GPU buffers and the last frame uploaded. LastFrame starts at -1 so the first Animate call
/// always uploads.
/// </summary>
internal sealed class LevelActorAsset
{
    public VisualMesh Mesh;
    public MarioAnimation Animation;
    public MeshGpu Gpu = new();
    public int LastFrame = -1;
}

/// <summary>
/// GL handles and draw-call ranges for one uploaded mesh. A zero handle means nothing has been
/// created yet, and Dispose relies on that to skip the deletion.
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

/// <summary>
/// What a click hit: the nearest object box, the nearest terrain point (collision first, else the
/// visual mesh) and the nearest visual and collision triangle indices (-1 for none).
/// </summary>
internal readonly record struct PickResult(LevelObject? Object, Vector3? Point, int Triangle, int CollisionTriangle);

/// <summary>
/// The level's GL view: the area's visual mesh, water, skybox, optional collision, and each object
/// as its actor model (or a box while it loads or has none). The host window drives it with Frame,
/// so GL, input and the host's edits all stay on one thread. Yaw and pitch are in degrees; the
/// camera orbits Target at Distance.
/// </summary>
internal sealed class GeometryRenderer : GameWindow
{
    public event Action<PickResult>? Picked;
    public List<LevelObject> Objects;
    public LevelObject? Selected;
    public bool ShowCollision;
    public IReadOnlyList<IntroActorPose> Poses = [];
    public LevelActorAsset? Actor;
    /// <summary>
    /// Yaw 45 and Pitch 30 start the camera diagonally above Target. Distance is in the same world
    /// units as the mesh vertices.
    /// </summary>
    public float Yaw = 45, Pitch = 30, Distance = 3000;
    public Vector3 Target;

    private readonly string _projectRoot;
    private readonly string? _levelDirectory;
    private readonly string _skybox;
    private readonly LevelObjectPlacement _placement;
    private readonly AnimationParser _animations = new();
    private readonly Dictionary<string, LevelActorAsset> _assets = [];
    /// <summary>
    /// VisualMeshUploader fills this only when the uploaded mesh is _visualMesh itself. It holds
    /// one entry per emitted GPU vertex, so a shared vertex appears once for each triangle that
    /// uses it.
    /// </summary>
    private readonly List<ModelVertex> _meshGpuOrder = [];
    private readonly MeshGpu _scene = new(), _water = new();
    private VisualMesh _visualMesh;
    private CollisionMesh? _collisionMesh;
    private TextureLoader _textureLoader;
    private LevelActorPreloader? _preloader;
    private LevelSkyboxRenderer? _sky;
    private Matrix4 _view, _projection;
    private int _visualShaderProgram, _collisionShader, _objectShader;
    private int _collisionVao, _collisionVbo, _collisionVertexCount, _boxVao, _boxVbo, _selectedVao, _selectedVbo;
    /// <summary>
    /// CPU copy of the main scene's vertex buffer at 12 floats per vertex, replaced on each upload
    /// of _visualMesh.
    /// </summary>
    private float[] _meshGpuData = [];
    /// <summary>
    /// _sceneDirty starts true so the first Frame uploads everything. Either flag triggers the
    /// re-upload in OnRenderFrame, and the uploader clears _meshPositionsDirty after it uploads the
    /// main scene.
    /// </summary>
    private bool _meshPositionsDirty, _sceneDirty = true;
    private double _time;

    public GeometryRenderer(string root, VisualMesh scene, CollisionMesh? collision, List<LevelObject> objects, string? levelDirectory)
        : base(GameWindowSettings.Default, new NativeWindowSettings { Title = "Level 3D view", ClientSize = new(1024, 720) })
    {
        _projectRoot = root;
        _levelDirectory = levelDirectory;
        _visualMesh = scene;
        _collisionMesh = collision;
        Objects = objects;
        _placement = new LevelObjectPlacement(root);
        _textureLoader = new TextureLoader(root);
        // The skybox is the panorama named by the level's skybox segment load, e.g.
        // _water_skybox_mio0SegmentRomStart gives textures/skyboxes/water.png.
        string script = levelDirectory == null ? "" : Path.Combine(levelDirectory, "script.c");
        // When script.c is missing or has no match, Groups[1].Value is empty and the skybox
        // renderer draws nothing.
        _skybox = File.Exists(script) ? Regex.Match(File.ReadAllText(script), @"_(\w+)_skybox_\w*SegmentRomStart").Groups[1].Value : "";
        // The camera starts above the middle of the collision, or of the mesh when there is none.
        var points = collision?.Vertices.Select(v => new Vector3(v.X, v.Y, v.Z)).ToList() ?? [];
        if (points.Count == 0) points = scene.Vertices.Select(v => new Vector3(v.X, v.Y, v.Z)).ToList();
        // Target is the centre of the axis-aligned bounds: min (-100, 0, -200) and max (300, 50,
        // 200) give (100, 25, 0). With no vertices at all, Target stays at the origin.
        if (points.Count > 0) Target = (points.Aggregate(Vector3.ComponentMin) + points.Aggregate(Vector3.ComponentMax)) / 2;
    }

    public Vector3 CameraPosition
    {
        get
        {
            float yaw = MathHelper.DegreesToRadians(Yaw), pitch = MathHelper.DegreesToRadians(Pitch);
            // Spherical offset from Target, where Yaw turns in the XZ plane and Pitch lifts toward
            // +Y. Yaw 0, Pitch 0 and Distance 3000 put the camera at Target + (3000, 0, 0); Yaw 90
            // puts it at Target + (0, 0, 3000).
            return Target + new Vector3(MathF.Cos(pitch) * MathF.Cos(yaw), MathF.Sin(pitch), MathF.Cos(pitch) * MathF.Sin(yaw)) * Distance;
        }
    }

    /// <summary>Places the camera at position looking at target.</summary>
    public void LookAt(Vector3 position, Vector3 target)
    {
        var offset = position - target;
        Target = target;
        // Inverts CameraPosition. Clamping Distance to at least 1 keeps the division below finite,
        // and clamping the sine guards Asin against rounding just past ±1. Unlike a mouse drag,
        // the pitch here is not limited to ±89.
        Distance = Math.Max(1, offset.Length);
        Pitch = MathF.Asin(Math.Clamp(offset.Y / Distance, -1, 1)) * 180 / MathF.PI;
        Yaw = MathF.Atan2(offset.Z, offset.X) * 180 / MathF.PI;
    }

    /// <summary>Replaces the scene (after a reload) or marks the current one edited in place.</summary>
    public void SetScene(VisualMesh scene, CollisionMesh? collision) { _visualMesh = scene; _collisionMesh = collision; _sceneDirty = true; }
    public void SceneChanged() => _sceneDirty = true;

    /// <summary>Creates the GL state; called once by the host instead of Run's own load.</summary>
    public void Start() { MakeCurrent(); OnLoad(); }

    /// <summary>One update and draw; the host calls it from its timer.</summary>
    public void Frame(double seconds)
    {
        // MakeCurrent comes first because the host may have another context current. Update, then
        // render, then SwapBuffers mirrors one step of Run's loop.
        MakeCurrent();
        OnUpdateFrame(new FrameEventArgs(seconds));
        OnRenderFrame(new FrameEventArgs(seconds));
        SwapBuffers();
    }

    protected override void OnLoad()
    {
        base.OnLoad();
        _visualShaderProgram = ShaderPrograms.CreateVisualShader();
        _collisionShader = ShaderPrograms.CreateCollisionShader();
        _objectShader = ShaderPrograms.CreateObjectShader();
        _sky = new LevelSkyboxRenderer();
        if (_levelDirectory != null) _preloader = new LevelActorPreloader(_projectRoot, _levelDirectory);
        (_boxVao, _boxVbo) = UploadBox(new Vector3(.9f, .2f, .2f));
        (_selectedVao, _selectedVbo) = UploadBox(new Vector3(1, 1, 0));
        // Depth testing stays on for the whole view; the skybox renderer turns it off only for its
        // own pass and then restores it.
        GL.Enable(EnableCap.DepthTest);
    }

    protected override void OnResize(ResizeEventArgs args)
    {
        base.OnResize(args);
        GL.Viewport(0, 0, args.Width, args.Height);
    }

    protected override void OnUpdateFrame(FrameEventArgs args)
    {
        base.OnUpdateFrame(args);
        _time += args.Time;
        var keys = KeyboardState;
        // Each axis is +1, -1, or 0 when both or neither key is held. D/A, E/Q and W/S give the X,
        // Y and Z components passed with Yaw to LevelCameraNavigation.Movement, along with a rate
        // of 2000, the frame time and the Shift and Control states.
        float Axis(Keys plus, Keys minus) => (keys.IsKeyDown(plus) ? 1 : 0) - (keys.IsKeyDown(minus) ? 1 : 0);
        Target += LevelCameraNavigation.Movement(Yaw, new Vector3(Axis(Keys.D, Keys.A), Axis(Keys.E, Keys.Q), Axis(Keys.W, Keys.S)),
            2000, (float)args.Time, keys.IsKeyDown(Keys.LeftShift), keys.IsKeyDown(Keys.LeftControl));
    }

    protected override void OnMouseDown(MouseButtonEventArgs args)
    {
        base.OnMouseDown(args);
        // Only a left press picks. The result goes to subscribers of Picked and is not applied to
        // Selected here.
        if (args.Button == MouseButton.Left) Picked?.Invoke(Pick(MouseState.Position));
    }

    /// <summary>Right drag turns the camera, middle drag pans it.</summary>
    protected override void OnMouseMove(MouseMoveEventArgs args)
    {
        base.OnMouseMove(args);
        if (MouseState.IsButtonDown(MouseButton.Right))
        {
            Yaw += args.Delta.X * .3f;
            // Turns 0.3 degrees per pixel. Pitch stops at ±89 so the view direction never lines up
            // with the UnitY up vector given to Matrix4.LookAt.
            Pitch = Math.Clamp(Pitch + args.Delta.Y * .3f, -89, 89);
        }
        if (MouseState.IsButtonDown(MouseButton.Middle))
            Target += LevelCameraNavigation.Pan(Yaw, Pitch, Distance, ClientSize.Y, args.Delta);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs args)
    {
        base.OnMouseWheel(args);
        Distance = LevelCameraNavigation.Zoom(Distance, args.OffsetY, KeyboardState.IsKeyDown(Keys.LeftControl));
    }

    protected override void OnRenderFrame(FrameEventArgs args)
    {
        base.OnRenderFrame(args);
        // A re-upload rebuilds the scene, water and collision buffers together. Water is rebuilt
        // only when collision exists, so without collision _water keeps whatever was uploaded
        // before.
        if (_sceneDirty || _meshPositionsDirty)
        {
            _sceneDirty = false;
            Upload(_visualMesh, _scene);
            if (_collisionMesh != null) Upload(LevelWaterBuilder.Build(_projectRoot, _visualMesh, _collisionMesh), _water);
            UploadCollision();
        }
        float aspect = ClientSize.X / (float)Math.Max(1, ClientSize.Y);
        Vector3 position = CameraPosition;
        _view = Matrix4.LookAt(position, Target, Vector3.UnitY);
        // OpenTK matrices compose left to right: model, then view, then projection. The 45-degree
        // field of view must match Ray and the skybox shader, and the near plane of 10 and far
        // plane of 100000 bound what is visible.
        _projection = Matrix4.CreatePerspectiveFieldOfView(MathHelper.DegreesToRadians(45), aspect, 10, 100000);
        GL.ClearColor(.1f, .1f, .12f, 1);
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        // The sky is drawn first with depth writes off, so everything drawn after it covers it.
        _sky?.Draw(_projectRoot, _skybox, _textureLoader, position, Target, aspect);
        Draw(_scene, Matrix4.Identity, false);
        Draw(_water, Matrix4.Identity, false);
        if (ShowCollision && _collisionVertexCount > 0)
        {
            // Collision vertices are already in world space, so only view and projection are
            // applied.
            Matrix4 mvp = _view * _projection;
            GL.UseProgram(_collisionShader);
            GL.UniformMatrix4(GL.GetUniformLocation(_collisionShader, "uMVP"), false, ref mvp);
            GL.BindVertexArray(_collisionVao);
            GL.DrawArrays(PrimitiveType.Triangles, 0, _collisionVertexCount);
            GL.BindVertexArray(0);
        }
        foreach (var obj in Objects.Where(o => !o.IsDeleted))
            DrawActor(obj.ModelName, _placement.Position(obj, _collisionMesh), new Vector3(obj.RX, obj.RY, obj.RZ), -1, obj == Selected);
        foreach (var pose in Poses)
            DrawActor(pose.ModelName, pose.Position, pose.Rotation, pose.AnimationFrame, false);
        if (Actor != null)
        {
            // Runs at 30 frames per second of _time: after 2.5 seconds the frame is 75, which
            // Animate wraps by the clip length.
            Animate(Actor, (int)(_time * 30));
            Draw(Actor.Gpu, Matrix4.Identity, true);
        }
    }

    /// <summary>
    /// The ray through a pixel of the client area, for the 45-degree view the projection uses.
    /// </summary>
    public (Vector3 Origin, Vector3 Direction) Ray(Vector2 pixel)
    {
        Vector3 position = CameraPosition;
        var forward = Vector3.Normalize(Target - position);
        var right = Vector3.Cross(forward, Vector3.UnitY);
        // Looking straight up or down makes forward parallel to UnitY, so the cross product
        // vanishes and UnitX stands in for the right vector.
        if (right.LengthSquared < .001f) right = Vector3.UnitX;
        right = Vector3.Normalize(right);
        var up = Vector3.Cross(right, forward);
        // Converts the pixel to normalised device coordinates, with y flipped because pixel rows
        // grow downward. The centre pixel gives (0, 0), a ray straight along forward; the top-left
        // corner gives (-1, 1).
        float x = 2 * pixel.X / Math.Max(1, ClientSize.X) - 1, y = 1 - 2 * pixel.Y / Math.Max(1, ClientSize.Y);
        float aspect = ClientSize.X / (float)Math.Max(1, ClientSize.Y), tan = MathF.Tan(MathHelper.DegreesToRadians(22.5f));
        // tan 22.5° is half the 45-degree vertical field of view, and x is widened by the aspect
        // ratio so the ray matches the projection used for drawing.
        return (position, Vector3.Normalize(forward + (right * (x * aspect) + up * y) * tan));
    }

    public PickResult Pick(Vector2 pixel)
    {
        var (origin, direction) = Ray(pixel);
        LevelObject? hitObject = null;
        float objectDistance = float.MaxValue, visualDistance = float.MaxValue, collisionDistance = float.MaxValue;
        foreach (var obj in Objects.Where(o => !o.IsDeleted))
            if (RayIntersections.RayIntersectsBox(origin, direction, _placement.Position(obj, _collisionMesh), 50, out float d) && d < objectDistance)
                (hitObject, objectDistance) = (obj, d);
        // Triangle indices follow MeshEditSession's order: submesh vertices and triangles in turn.
        var vertices = _visualMesh.SubMeshes.Count == 0 ? _visualMesh.Vertices : _visualMesh.SubMeshes.SelectMany(s => s.Vertices).ToList();
        var triangles = _visualMesh.SubMeshes.Count == 0 ? _visualMesh.Triangles : _visualMesh.SubMeshes.SelectMany(s => s.Triangles).ToList();
        int triangle = -1, collisionTriangle = -1;
        Vector3 V(ModelVertex v) => new(v.X, v.Y, v.Z);
        for (int i = 0; i < triangles.Count; i++)
        {
            var t = triangles[i];
            // Triangles whose largest index lies outside the vertex list are skipped rather than
            // throwing.
            if (Math.Max(t.V1, Math.Max(t.V2, t.V3)) < vertices.Count
                && RayIntersections.RayIntersectsTriangle(origin, direction, V(vertices[t.V1]), V(vertices[t.V2]), V(vertices[t.V3]), out float d) && d < visualDistance)
                (triangle, visualDistance) = (i, d);
        }
        if (_collisionMesh != null)
        {
            // Collision triangles are searched separately, so the result reports both the nearest
            // visual and the nearest collision triangle.
            Vector3 C(int i) => new(_collisionMesh.Vertices[i].X, _collisionMesh.Vertices[i].Y, _collisionMesh.Vertices[i].Z);
            for (int i = 0; i < _collisionMesh.Triangles.Count; i++)
            {
                var t = _collisionMesh.Triangles[i];
                if (RayIntersections.RayIntersectsTriangle(origin, direction, C(t.V1), C(t.V2), C(t.V3), out float d) && d < collisionDistance)
                    (collisionTriangle, collisionDistance) = (i, d);
            }
        }
        // An object behind the terrain is not picked.
        float terrain = Math.Min(visualDistance, collisionDistance);
        // With no terrain hit, terrain is float.MaxValue, so any object hit is kept.
        if (objectDistance > terrain) hitObject = null;
        // The surface point prefers the collision hit and falls back to the visual one. It is null
        // when the ray hits neither.
        Vector3? point = collisionTriangle >= 0 ? origin + direction * collisionDistance
            : triangle >= 0 ? origin + direction * visualDistance : null;
        return new PickResult(hitObject, point, triangle, collisionTriangle);
    }

    /// <summary>
    /// Draws a model at a world position with rotations in degrees, applied Z, X then Y as the game
    /// does. Models still loading, failed or unknown are drawn as boxes, and the selection is boxed
    /// in yellow. A frame of -1 follows the clock.
    /// </summary>
    private void DrawActor(string model, Vector3 position, Vector3 rotation, int frame, bool selected)
    {
        // In row-vector order the leftmost matrix acts first, so a vertex is turned about Z, then
        // X, then Y, and moved last.
        Matrix4 transform = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(rotation.Z)) * Matrix4.CreateRotationX(MathHelper.DegreesToRadians(rotation.X))
            * Matrix4.CreateRotationY(MathHelper.DegreesToRadians(rotation.Y)) * Matrix4.CreateTranslation(position);
        // A model still loading, or a TryGet that succeeds with a null result, falls through to
        // the box.
        if (_preloader != null && _preloader.TryGet(model, out var loaded) && loaded is { } actor)
        {
            // Assets are cached per model name, so all instances of a model share one posed mesh
            // and GPU buffer. Instances at different frames make Animate re-upload every time the
            // frame differs from the last one.
            if (!_assets.TryGetValue(model, out var asset)) _assets[model] = asset = new LevelActorAsset { Mesh = actor.Item1, Animation = actor.Item2 };
            Animate(asset, frame < 0 ? (int)(_time * 30) : frame);
            Draw(asset.Gpu, transform, true);
            // A selected actor also gets the highlight box around it.
            if (!selected) return;
        }
        // The unit cube from UploadBox is scaled by 50, giving the half size of 50 that Pick tests
        // against.
        Matrix4 mvp = Matrix4.CreateScale(new Vector3(50)) * transform * _view * _projection;
        GL.UseProgram(_objectShader);
        GL.UniformMatrix4(GL.GetUniformLocation(_objectShader, "uMVP"), false, ref mvp);
        GL.BindVertexArray(selected ? _selectedVao : _boxVao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 36);
        GL.BindVertexArray(0);
    }

    /// <summary>Poses the asset at a frame of its clip and re-uploads it when the frame changed.</summary>
    private void Animate(LevelActorAsset asset, int frame)
    {
        // Math.Max keeps a clip with zero frames from dividing by zero, and with no clip the frame
        // is fixed at 0, so a static model uploads once. For example, frame 75 on a 40-frame clip
        // poses frame 35.
        frame = asset.Animation == null ? 0 : frame % Math.Max(1, asset.Animation.FrameCount);
        if (frame == asset.LastFrame) return;
        if (asset.Animation != null) _animations.ApplyFrame(asset.Mesh, asset.Animation, frame);
        Upload(asset.Mesh, asset.Gpu);
        asset.LastFrame = frame;
    }

    private void Draw(MeshGpu gpu, Matrix4 model, bool bright)
    {
        // Meshes with nothing uploaded, including one whose upload failed, are skipped.
        if (gpu.VertexCount > 0)
            VisualMeshRenderer.Draw(gpu, model, bright, Vector2.Zero, _view, _projection, _visualShaderProgram, CameraPosition, Target);
    }

    /// <summary>
    /// Passes _visualMesh as the edited scene, so only the area mesh records _meshGpuOrder and
    /// _meshGpuData; water and actor uploads leave them alone.
    /// </summary>
    private void Upload(VisualMesh mesh, MeshGpu gpu) =>
        VisualMeshUploader.Upload(mesh, _textureLoader, _visualMesh, _meshGpuOrder, ref gpu.Vao, ref gpu.Vbo, ref gpu.VertexCount, gpu.DrawCalls, ref _meshGpuData, ref _meshPositionsDirty);

    private void UploadCollision()
    {
        // Collision is expanded to unindexed triangles at three floats per corner, so the vertex
        // count is data.Count / 3; for example, 100 triangles give 300 vertices.
        var data = new List<float>();
        if (_collisionMesh != null)
            foreach (var t in _collisionMesh.Triangles)
                foreach (int i in new[] { t.V1, t.V2, t.V3 })
                    data.AddRange(new float[] { _collisionMesh.Vertices[i].X, _collisionMesh.Vertices[i].Y, _collisionMesh.Vertices[i].Z });
        // Handles are created once and the buffer data is respecified on every call. An empty list
        // leaves a count of 0, which makes OnRenderFrame skip the draw.
        if (_collisionVao == 0) _collisionVao = GL.GenVertexArray();
        if (_collisionVbo == 0) _collisionVbo = GL.GenBuffer();
        GL.BindVertexArray(_collisionVao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _collisionVbo);
        GL.BufferData(BufferTarget.ArrayBuffer, data.Count * sizeof(float), data.ToArray(), BufferUsageHint.DynamicDraw);
        GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 3 * sizeof(float), 0);
        GL.EnableVertexAttribArray(0);
        GL.BindVertexArray(0);
        _collisionVertexCount = data.Count / 3;
    }

    /// <summary>A cube of half size 1 in one colour, position then colour per vertex.</summary>
    private static (int Vao, int Vbo) UploadBox(Vector3 color)
    {
        var data = new List<float>();
        // Corners 0 to 3 form the bottom face (y = -1) and 4 to 7 the top. The formulas below give
        // corner 0 (-1, -1, -1), 1 (1, -1, -1), 2 (1, -1, 1) and 3 (-1, -1, 1). The 36 indices
        // make 12 triangles, two per face.
        int[] faces = [0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7];
        foreach (int i in faces)
            data.AddRange(new[] { (i & 1) == (i >> 1 & 1) ? -1f : 1f, i < 4 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, color.X, color.Y, color.Z });
        int vao = GL.GenVertexArray(), vbo = GL.GenBuffer();
        GL.BindVertexArray(vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
        GL.BufferData(BufferTarget.ArrayBuffer, data.Count * sizeof(float), data.ToArray(), BufferUsageHint.DynamicDraw);
        // The stride is six floats: attribute 0 is position and attribute 1 is colour, the layout
        // the object shader reads.
        GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 6 * sizeof(float), 0);
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, 6 * sizeof(float), 3 * sizeof(float));
        GL.EnableVertexAttribArray(1);
        GL.BindVertexArray(0);
        return (vao, vbo);
    }

    public override void Dispose()
    {
        // Releases the helpers and the mesh buffers before base.Dispose tears down the window and
        // its context.
        _preloader?.Dispose();
        _sky?.Dispose();
        _scene.Dispose();
        _water.Dispose();
        foreach (var asset in _assets.Values) asset.Gpu.Dispose();
        base.Dispose();
    }
}
