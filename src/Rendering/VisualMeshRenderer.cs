/*
 * Draws one uploaded mesh with the visual shader. It first sets the per-mesh uniforms: transforms,
 * texture unit, texture offset, and key and fill light directions derived from the camera. It then
 * binds the mesh's vertex array and issues one DrawArrays per draw call, each after setting that
 * call's texture, fallback color and shading flags. The passed program must declare these uniform
 * names. Afterwards the program and the last texture binding stay set, while the vertex array is
 * unbound.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Rendering;

internal static class VisualMeshRenderer
{
    internal static void Draw(MeshGpu data, Matrix4 model, bool brightLighting, Vector2 textureOffset,
        Matrix4 _view, Matrix4 _projection, int _visualShaderProgram, Vector3 _cameraPosition, Vector3 _cameraTarget)
    {
        // OpenTK uses row vectors, so model * view * projection applies the model transform first.
        Matrix4 mvp = model * _view * _projection;

        GL.UseProgram(_visualShaderProgram);
        // Unit 0 is both activated and given to uTexture, so every BindTexture below lands on the
        // unit the sampler reads.
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.Uniform1(GL.GetUniformLocation(_visualShaderProgram, "uTexture"), 0);
        GL.UniformMatrix4(GL.GetUniformLocation(_visualShaderProgram, "uMVP"), false, ref mvp);
        GL.UniformMatrix4(GL.GetUniformLocation(_visualShaderProgram, "uModel"), false, ref model);
        GL.UniformMatrix4(GL.GetUniformLocation(_visualShaderProgram, "uView"), false, ref _view);
        GL.Uniform2(GL.GetUniformLocation(_visualShaderProgram, "uTextureOffset"), textureOffset);
        int lightDirectionLoc = GL.GetUniformLocation(_visualShaderProgram, "uLightDir");
        // Unit vector pointing from the target back toward the camera.
        Vector3 cameraForward = Vector3.Normalize(_cameraPosition - _cameraTarget);
        // Bright lighting follows the camera tilted upward: cameraForward (0, 0, 1) plus (0, 0.8,
        // 0) normalizes to about (0, 0.62, 0.78); otherwise a fixed, unnormalized (0.5, 1, 0.3) is
        // used.
        Vector3 lightDirection = brightLighting
            ? Vector3.Normalize(cameraForward + (Vector3.UnitY * .8f))
            : new Vector3(.5f, 1.0f, .3f);
        GL.Uniform3(lightDirectionLoc, lightDirection);
        // The fill light is set in both modes and tilts the camera direction down by 0.25 before
        // normalizing.
        GL.Uniform3(GL.GetUniformLocation(_visualShaderProgram, "uFillLightDir"),
            Vector3.Normalize(cameraForward - (Vector3.UnitY * .25f)));
        GL.Uniform1(GL.GetUniformLocation(_visualShaderProgram, "uActorLighting"), brightLighting ? 1 : 0);

        // Most per-draw-call locations are looked up once here, before the loop; uTextureGenerated
        // and uOpacity are looked up on each call.
        int useTextureLoc = GL.GetUniformLocation(_visualShaderProgram, "uUseTexture");
        GL.BindVertexArray(data.Vao);
        int useFallbackColorLoc = GL.GetUniformLocation(_visualShaderProgram, "uUseFallbackColor");
        int fallbackColorLoc = GL.GetUniformLocation(_visualShaderProgram, "uFallbackColor");
        int blendTextureWithShadeLoc = GL.GetUniformLocation(_visualShaderProgram, "uBlendTextureWithShade");
        int textureAddressSLoc = GL.GetUniformLocation(_visualShaderProgram, "uTextureAddressS");
        int textureAddressTLoc = GL.GetUniformLocation(_visualShaderProgram, "uTextureAddressT");
        int lightingEnabledLoc = GL.GetUniformLocation(_visualShaderProgram, "uLightingEnabled");
        int decalTextureLoc = GL.GetUniformLocation(_visualShaderProgram, "uDecalTexture");

        foreach (DrawCall drawCall in data.DrawCalls)
        {
            DrawCall trackedDrawCall = drawCall;
            GL.Uniform1(blendTextureWithShadeLoc, trackedDrawCall.BlendTextureWithShade ? 1 : 0);
            GL.Uniform1(textureAddressSLoc, (int)trackedDrawCall.TextureAddressS);
            GL.Uniform1(textureAddressTLoc, (int)trackedDrawCall.TextureAddressT);
            GL.Uniform1(lightingEnabledLoc, trackedDrawCall.LightingEnabled ? 1 : 0);
            GL.Uniform1(decalTextureLoc, trackedDrawCall.DecalTexture ? 1 : 0);
            GL.Uniform1(
                GL.GetUniformLocation(_visualShaderProgram, "uTextureGenerated"),
                trackedDrawCall.TextureGenerated ? 1 : 0);
            GL.Uniform1(GL.GetUniformLocation(_visualShaderProgram, "uOpacity"), trackedDrawCall.Opacity);

            // A TextureId of 0 or below means untextured. A textured call still sets
            // uFallbackColor, to white when Color is null, but switches it off through
            // uUseFallbackColor.
            if (trackedDrawCall.TextureId > 0)
            {
                GL.Uniform1(useTextureLoc, 1);
                GL.Uniform1(useFallbackColorLoc, 0);
                GL.Uniform3(fallbackColorLoc, trackedDrawCall.Color ?? Vector3.One);
                GL.BindTexture(TextureTarget.Texture2D, trackedDrawCall.TextureId);
            }
            else
            {
                GL.Uniform1(useTextureLoc, 0);
                // An untextured call without a Color sets both flags to 0, so the shader uses
                // neither a texture nor the fallback color.
                if (trackedDrawCall.Color.HasValue)
                {
                    GL.Uniform1(useFallbackColorLoc, 1);
                    GL.Uniform3(fallbackColorLoc, trackedDrawCall.Color.Value);
                }
                else
                {
                    GL.Uniform1(useFallbackColorLoc, 0);
                }

                // Binding 0 keeps the previous call's texture from staying bound on unit 0.
                GL.BindTexture(TextureTarget.Texture2D, 0);
            }

            // StartIndex and VertexCount are counted in vertices of the bound array, three per
            // triangle.
            GL.DrawArrays(PrimitiveType.Triangles, trackedDrawCall.StartIndex, trackedDrawCall.VertexCount);
        }

        // Unbinding the array stops later GL calls from changing this mesh's vertex array state.
        GL.BindVertexArray(0);
    }
}
