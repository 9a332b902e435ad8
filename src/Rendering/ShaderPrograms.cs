/*
 * Holds the GLSL sources for three scene programs (flat collision, textured visual mesh, and
 * vertex-coloured object boxes), plus the helper that compiles and links any vertex and fragment
 * pair, which the skybox uses too.
 */
using System;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace Sm64DecompLevelViewer.Rendering;

internal static class ShaderPrograms
{
    /// <summary>
    /// Position only, with one flat colour for every fragment; callers supply uMVP.
    /// </summary>
    internal static int CreateCollisionShader()
    {
        var vertexSource = @"
            #version 330 core
            layout(location = 0) in vec3 aPosition;
            uniform mat4 uMVP;
            void main()
            {
                gl_Position = uMVP * vec4(aPosition, 1.0);
            }
        ";

        var fragmentSource = @"
            #version 330 core
            out vec4 FragColor;
            void main()
            {
                FragColor = vec4(0.0, 1.0, 0.0, 1.0); // Green wireframe
            }
        ";

        return CompileShaderProgram(vertexSource, fragmentSource);
    }

    /// <summary>
    /// Reads the 12-float layout written by VisualMeshUploader: position, normal, texture
    /// coordinate in texels, and RGBA colour. vEnvironmentUv maps the view-space normal's x and y
    /// from -1..1 to 0..1 with y flipped, for triangles that use generated texture coordinates.
    /// </summary>
    internal static int CreateVisualShader()
    {
        var vertexSource = @"
            #version 330 core
            layout(location = 0) in vec3 aPosition;
            layout(location = 1) in vec3 aNormal;
            layout(location = 2) in vec2 aTexCoord;
            layout(location = 3) in vec4 aColor;
            
            uniform mat4 uMVP;
            uniform mat4 uModel;
            uniform mat4 uView;
            
            out vec3 vNormal;
            out vec3 vPosition;
            out vec2 vTexCoord;
            out vec4 vColor;
            out vec2 vEnvironmentUv;
            
            void main()
            {
                gl_Position = uMVP * vec4(aPosition, 1.0);
                vNormal = mat3(uModel) * aNormal;
                vPosition = aPosition;
                vTexCoord = aTexCoord;
                vColor = aColor;
                // Preview the generated reflection coordinates from view-space normals.
                vec3 viewNormal = normalize(mat3(uView) * vNormal);
                vEnvironmentUv = (viewNormal.xy * vec2(1.0, -1.0) + vec2(1.0)) * 0.5;
            }
        ";

        // Texture coordinates arrive in texels; adding half a texel and the offset, then dividing
        // by the texture size, gives 0..1 UVs. addressCoordinate mirrors when the mode is 2 (1.25
        // becomes 0.75), and any nonzero mode clamps half a texel inside the edge, while mode 0 is
        // left to the sampler. Lighting is 0.3 ambient plus 0.7 of the diffuse term; for actors it
        // is 0.55 plus 0.35 key and 0.2 fill, capped at 1; and it is 1 when lighting is off or the
        // texture is a decal. Fragments with alpha under 0.1 are discarded.
        var fragmentSource = @"
            #version 330 core
            in vec3 vNormal;
            in vec3 vPosition;
            in vec2 vTexCoord;
            in vec4 vColor;
            in vec2 vEnvironmentUv;
            
            uniform vec3 uLightDir;
            uniform vec3 uFillLightDir;
            uniform bool uActorLighting;
            uniform sampler2D uTexture;
            uniform bool uUseTexture;
            uniform vec3 uFallbackColor;
            uniform bool uUseFallbackColor;
            uniform bool uBlendTextureWithShade;
            uniform int uTextureAddressS;
            uniform int uTextureAddressT;
            uniform bool uLightingEnabled;
            uniform bool uDecalTexture;
            uniform bool uTextureGenerated;
            uniform float uOpacity;
            uniform vec2 uTextureOffset;
            
            out vec4 FragColor;
            
            float addressCoordinate(float value, float texels, int mode)
            {
                if (mode == 2) value = 1.0 - abs(mod(value, 2.0) - 1.0);
                if (mode != 0) value = clamp(value, 0.5 / texels, 1.0 - 0.5 / texels);
                return value;
            }

            void main()
            {
                vec3 norm = normalize(vNormal);
                vec3 lightDir = normalize(uLightDir);
                
                float diff = max(dot(norm, lightDir), 0.0);
                float ambient = 0.3;
                float lighting = ambient + diff * 0.7;
                if (uActorLighting)
                    lighting = min(1.0, 0.55 + diff * 0.35 + max(dot(norm, normalize(uFillLightDir)), 0.0) * 0.2);
                if (!uLightingEnabled || uDecalTexture) lighting = 1.0;
                
                vec4 texColor = uUseFallbackColor ? vec4(uFallbackColor, 1.0) : vec4(0.7, 0.7, 0.8, 1.0);
                if (uUseTexture)
                {
                    vec2 texels = vec2(textureSize(uTexture, 0));
                    vec2 uv = (vTexCoord + vec2(0.5) + uTextureOffset) / texels;
                    if (uTextureGenerated) uv = vEnvironmentUv;
                    uv.x = addressCoordinate(uv.x, texels.x, uTextureAddressS);
                    uv.y = addressCoordinate(uv.y, texels.y, uTextureAddressT);
                    texColor = texture(uTexture, uv);
                    if (!uBlendTextureWithShade && !uDecalTexture)
                        texColor *= uLightingEnabled ? vec4(uFallbackColor, 1.0) : vColor;
                }
                else if (!uLightingEnabled) texColor = vColor;
                if (uUseTexture && uBlendTextureWithShade)
                    texColor = vec4(mix(uFallbackColor, texColor.rgb, texColor.a), 1.0);
                if (texColor.a < 0.1) discard;

                vec3 color = texColor.rgb * lighting;
                FragColor = vec4(color, texColor.a * uOpacity);
            }
        ";

        return CompileShaderProgram(vertexSource, fragmentSource);
    }

    /// <summary>
    /// Draws position with per-vertex colour and no lighting, matching the boxes built by
    /// GeometryRenderer.UploadBox.
    /// </summary>
    internal static int CreateObjectShader()
    {
        var vertexSource = @"
            #version 330 core
            layout(location = 0) in vec3 aPosition;
            layout(location = 1) in vec3 aColor;
            
            uniform mat4 uMVP;
            
            out vec3 vColor;
            
            void main()
            {
                gl_Position = uMVP * vec4(aPosition, 1.0);
                vColor = aColor;
            }
        ";

        var fragmentSource = @"
            #version 330 core
            in vec3 vColor;
            
            out vec4 FragColor;
            
            void main()
            {
                FragColor = vec4(vColor, 1.0);
            }
        ";

        return CompileShaderProgram(vertexSource, fragmentSource);
    }

    /// <summary>
    /// Compile and link failures are only written to the console, and the program id is returned in
    /// either case.
    /// </summary>
    internal static int CompileShaderProgram(string vertexSource, string fragmentSource)
    {
        var vertexShader = GL.CreateShader(ShaderType.VertexShader);
        GL.ShaderSource(vertexShader, vertexSource);
        GL.CompileShader(vertexShader);
        GL.GetShader(vertexShader, ShaderParameter.CompileStatus, out var vertexStatus);
        if (vertexStatus == 0)
        {
            var log = GL.GetShaderInfoLog(vertexShader);
            Console.WriteLine($"Vertex Shader Error: {log}");
        }

        var fragmentShader = GL.CreateShader(ShaderType.FragmentShader);
        GL.ShaderSource(fragmentShader, fragmentSource);
        GL.CompileShader(fragmentShader);
        GL.GetShader(fragmentShader, ShaderParameter.CompileStatus, out var fragmentStatus);
        if (fragmentStatus == 0)
        {
            var log = GL.GetShaderInfoLog(fragmentShader);
            Console.WriteLine($"Fragment Shader Error: {log}");
        }

        var program = GL.CreateProgram();
        GL.AttachShader(program, vertexShader);
        GL.AttachShader(program, fragmentShader);
        GL.LinkProgram(program);
        GL.GetProgram(program, GetProgramParameterName.LinkStatus, out var linkStatus);
        if (linkStatus == 0)
        {
            var log = GL.GetProgramInfoLog(program);
            Console.WriteLine($"Shader Program Link Error: {log}");
        }

        // Deleting the shader objects after linking is allowed: GL keeps them alive while they are
        // attached, and the program holds the linked code.
        GL.DeleteShader(vertexShader);
        GL.DeleteShader(fragmentShader);

        return program;
    }
}
