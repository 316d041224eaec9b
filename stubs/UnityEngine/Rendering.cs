// Stand-in for Unity's rendering, sound and editor attributes. Not Unity: nothing is drawn or played;
// each call keeps what the code set (materials, blits, command buffers, clips) so a run can read it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
  public enum RenderingPath { Forward, DeferredShading }
  [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2 }
  public enum RenderTextureFormat { R8 }
  public enum RenderTextureReadWrite { Linear }
  public enum FilterMode { Bilinear }
  public enum CursorLockMode { None, Locked }

  public class Camera : Behaviour
  {
    public int pixelWidth = 640, pixelHeight = 360;
    public bool hdr;
    public RenderingPath actualRenderingPath;
    public DepthTextureMode depthTextureMode;
    readonly List<(CameraEvent, CommandBuffer)> _buffers = new List<(CameraEvent, CommandBuffer)>();

    public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.Add((evt, buffer));
    public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.Remove((evt, buffer));
    public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => _buffers.Where(b => b.Item1 == evt).Select(b => b.Item2).ToArray();
  }

  public class Shader : Object
  {
    static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

    /// <summary>
    /// Always gives a new Shader with that name; Unity's Shader.Find gives null when no shader has
    /// the name.
    /// </summary>
    public static Shader Find(string name) => new Shader { name = name };

    public static int PropertyToID(string name)
    {
      if (!ids.ContainsKey(name))
        ids[name] = ids.Count + 1;
      return ids[name];
    }
  }

  public class Material : Object
  {
    readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    List<string> _keywords = new List<string>();

    public Material(Shader shader) { name = shader ? shader.name : ""; }

    public string[] shaderKeywords { get => _keywords.ToArray(); set => _keywords = new List<string>(value ?? new string[0]); }
    public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
    public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    public void SetFloat(string name, float value) => _values[name] = value;
    public void SetInt(string name, int value) => _values[name] = value;
    public void SetVector(string name, Vector4 value) => _values[name] = value;
    public void SetTexture(string name, Texture value) => _values[name] = value;
    /// <summary>
    /// A name that was never set throws KeyNotFoundException here, where Unity returns a value
    /// instead of throwing.
    /// </summary>
    public float GetFloat(string name) => (float) _values[name];
    public int GetInt(string name) => (int) _values[name];
  }

  public class Mesh : Object { }
  public class MeshFilter : Component { }

  public class Texture : Object
  {
    public int width, height;
  }

  public class RenderTexture : Texture
  {
    public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }

    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
    {
      var texture = new RenderTexture(width, height, depthBuffer);
      Graphics.Log.Add(("GetTemporary", null, texture, null, -1));
      return texture;
    }

    public static void ReleaseTemporary(RenderTexture temp) => Graphics.Log.Add(("ReleaseTemporary", temp, null, null, -1));
  }

  public static class Graphics
  {
    /// <summary>This frame's blits and temporary textures, in order.</summary>
    public static readonly List<(string call, Texture source, Texture destination, Material material, int pass)> Log =
      new List<(string, Texture, Texture, Material, int)>();

    public static void Blit(Texture source, RenderTexture dest, Material mat = null, int pass = -1) => Log.Add(("Blit", source, dest, mat, pass));
  }

  public class Renderer : Behaviour { }

  public class SpriteRenderer : Renderer
  {
    public Color color = Color.white;
  }

  public class LineRenderer : Renderer
  {
    readonly List<Vector3> _positions = new List<Vector3>();

    public int positionCount
    {
      get => _positions.Count;
      set
      {
        while (_positions.Count < value) _positions.Add(Vector3.zero);
        _positions.RemoveRange(value, _positions.Count - value);
      }
    }

    public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    public Vector3 GetPosition(int index) => _positions[index];
  }

  public class Animator : Behaviour
  {
    readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
    public void SetBool(string name, bool value) => _bools[name] = value;
    public bool GetBool(string name) => _bools.TryGetValue(name, out var value) && value;
  }

  public class AudioClip : Object { }

  public class AudioSource : Behaviour
  {
    /// <summary>The last clip any source played.</summary>
    public static AudioClip LastPlayed { get; internal set; }
    public void PlayOneShot(AudioClip clip) => LastPlayed = clip;
  }

  public class AudioListener : Behaviour
  {
    public static float volume = 1;
  }

  public static class Cursor
  {
    public static CursorLockMode lockState;
    public static bool visible = true;
  }

  public static class Debug
  {
    public static readonly List<string> Messages = new List<string>();
    public static void Log(object message) => Messages.Add(message?.ToString());
    /// <summary>
    /// Draws nothing; Unity draws the ray in the Scene view.
    /// </summary>
    public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
  }

  [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
  public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
  public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
  public class ExecuteInEditMode : Attribute { }
  public class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }
  /// <summary>
  /// Does nothing here; in Unity, adding a script with this attribute also adds the required
  /// component.
  /// </summary>
  public class RequireComponent : Attribute { public RequireComponent(Type requiredComponent) { } }
  public class ImageEffectOpaque : Attribute { }
}

namespace UnityEngine.Rendering
{
  public enum CameraEvent { BeforeReflections }
  public enum BuiltinRenderTextureType { CameraTarget, GBuffer0 }

  public struct RenderTargetIdentifier
  {
    readonly string _name;
    RenderTargetIdentifier(string name) { _name = name; }
    public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier("#" + nameID);
    public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type.ToString());
    public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex ? tex.name : "none");
    public override string ToString() => _name;
  }

  /// <summary>Keeps its commands as text, in order.</summary>
  public class CommandBuffer
  {
    public string name;
    public readonly List<string> commands = new List<string>();

    public void Clear() => commands.Clear();
    public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
      commands.Add($"GetTemporaryRT #{nameID} {width}x{height}");
    public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) => commands.Add($"Blit {source} {dest} pass {pass}");
    public void SetGlobalVector(string name, Vector4 value) => commands.Add($"SetGlobalVector {name} ({value.x}, {value.y})");
    public void ReleaseTemporaryRT(int nameID) => commands.Add($"ReleaseTemporaryRT #{nameID}");
    public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) => commands.Add($"SetRenderTarget {string.Join(",", colors)} {depth}");
    public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => commands.Add($"DrawMesh pass {shaderPass}");
  }
}
