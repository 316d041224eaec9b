/*
 * Renders screen-space ambient obscurance in one of two ways. When ambient-only mode is set and
 * the camera uses HDR with deferred shading, a command buffer attached before reflections renders
 * obscurance into a temporary R8 texture, blurs it and draws a quad into GBuffer0 and the camera
 * target, and OnRenderImage then only copies the image. Otherwise OnRenderImage renders, blurs and
 * composites obscurance every frame with temporary textures. Update compares the settings and
 * camera size with the last applied snapshot and, on any change, rebuilds the material, the
 * command buffer and its contents.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Kino
{
  /// <summary>
  /// Screen-space ambient obscurance image effect.
  /// Works either as a full image effect or, with deferred shading and HDR, on ambient lighting only.
  /// </summary>
  [ExecuteInEditMode]
  [AddComponentMenu("Kino Image Effects/Obscurance")]
  [RequireComponent(typeof(Camera))]
  public class Obscurance : MonoBehaviour
  {
    /// <summary>
    /// Each preset maps to a fixed count in sampleCountValue; Variable uses the serialized count
    /// instead.
    /// </summary>
    public enum SampleCount
    {
      Lowest,
      Low,
      Medium,
      High,
      Variable
    }

    [Tooltip("Halves the resolution of the effect to increase performance.")]
    [SerializeField]
    bool _downsampling;

    [SerializeField]
    [Tooltip("If checked, the effect only affects ambient lighting.")]
    bool _ambientOnly;

    [SerializeField]
    Shader _aoShader;

    Material _aoMaterial;

    CommandBuffer _aoCommands;

    [SerializeField]
    Mesh _quadMesh;

    [SerializeField]
    [Tooltip("Degree of darkness produced by the effect.")]
    [Range(0, 4)]
    float _intensity = 1;

    [SerializeField]
    [Tooltip("Radius of sample points, which affects extent of darkened areas.")]
    float _radius = 0.3f;

    [SerializeField]
    [Tooltip("Number of sample points, which affects quality and performance.")]
    SampleCount _sampleCount = SampleCount.Medium;

    /// <summary>
    /// Read only when sampleCount is Variable, and then clamped to between 1 and 256.
    /// </summary>
    [SerializeField]
    int _sampleCountValue = 24;

    [Tooltip("Number of iterations of the blur filter.")]
    [SerializeField]
    [Range(0, 4)]
    int _blurIterations = 2;

    /// <summary>
    /// Snapshot of the settings last applied; its zeroed default differs from any camera with a
    /// nonzero pixel size, so the first Update performs a reset.
    /// </summary>
    PropertyObserver propertyObserver;

    public float intensity
    {
      get { return _intensity; }
      set { _intensity = value; }
    }

    public float radius
    {
      // Floored so the shader never gets a zero or negative radius: 0 becomes 0.0001.
      get { return Mathf.Max(_radius, 0.0001f); }
      set { _radius = value; }
    }

    public SampleCount sampleCount
    {
      get { return _sampleCount; }
      set { _sampleCount = value; }
    }

    public int sampleCountValue
    {
      get
      {
        switch(_sampleCount)
        {
          case SampleCount.Lowest: return 3;
          case SampleCount.Low: return 6;
          case SampleCount.Medium: return 12;
          case SampleCount.High: return 20;
          default: return Mathf.Clamp(_sampleCountValue, 1, 256);
        }
      }
      set { _sampleCountValue = value; }
    }

    public int blurIterations
    {
      get { return _blurIterations; }
      set { _blurIterations = value; }
    }

    public bool downsampling
    {
      get { return _downsampling; }
      set { _downsampling = value; }
    }

    public bool ambientOnly
    {
      // Reports true only when HDR and deferred shading allow the command buffer path; otherwise
      // the full image effect runs even if the option is checked.
      get { return _ambientOnly && targetCamera.hdr && IsGBufferAvailable; }
      set { _ambientOnly = value; }
    }

    Material aoMaterial
    {
      get
      {
        // Created on first use and destroyed in OnDisable; DontSave keeps it out of saved scenes.
        if(_aoMaterial == null)
        {
          var shader = Shader.Find("Hidden/Kino/Obscurance");
          _aoMaterial = new Material(shader);
          _aoMaterial.hideFlags = HideFlags.DontSave;
        }
        return _aoMaterial;
      }
    }

    CommandBuffer aoCommands
    {
      get
      {
        if(_aoCommands == null)
        {
          _aoCommands = new CommandBuffer();
          _aoCommands.name = "Kino.Obscurance";
        }
        return _aoCommands;
      }
    }

    Camera targetCamera
    {
      get { return GetComponent<Camera>(); }
    }

    bool IsGBufferAvailable
    {
      get { return targetCamera.actualRenderingPath == RenderingPath.DeferredShading; }
    }

    void BuildAOCommands()
    {
      var commands = aoCommands;

      // The pixel size is baked into the buffer when it is built, which is why the observer tracks
      // camera size and rebuilds on resize.
      var width = targetCamera.pixelWidth;
      var height = targetCamera.pixelHeight;
      var format = RenderTextureFormat.R8;
      var readWrite = RenderTextureReadWrite.Linear;

      if(downsampling)
      {
        // Integer halving: a 1921 pixel width becomes 960.
        width /= 2;
        height /= 2;
      }

      var material = aoMaterial;

      var aoTexture = Shader.PropertyToID("_ObscuranceTexture");
      commands.GetTemporaryRT(aoTexture, width, height, 0, FilterMode.Bilinear, format, readWrite);
      // Pass 0 writes obscurance into the R8 texture without any source texture.
      commands.Blit((Texture) null, aoTexture, material, 0);

      if(blurIterations > 0)
      {
        var blurTexture = Shader.PropertyToID("_ObscuranceBlurTexture");
        commands.GetTemporaryRT(blurTexture, width, height, 0, FilterMode.Bilinear, format, readWrite);

        // Each iteration blurs horizontally into the blur texture and vertically back, so the
        // result always ends in aoTexture; 2 iterations mean 4 blits.
        for(int i = 0; i < blurIterations; i++)
        {
          commands.SetGlobalVector("_BlurVector", Vector2.right);
          commands.Blit(aoTexture, blurTexture, material, 1);
          commands.SetGlobalVector("_BlurVector", Vector2.up);
          commands.Blit(blurTexture, aoTexture, material, 1);
        }

        commands.ReleaseTemporaryRT(blurTexture);
      }

      var targets = new RenderTargetIdentifier[]
      {
        BuiltinRenderTextureType.GBuffer0,
        BuiltinRenderTextureType.CameraTarget
      };
      // Both GBuffer0 and the camera target are bound at once, with the camera target supplying
      // depth, and pass 3 draws the quad into them.
      commands.SetRenderTarget(targets, BuiltinRenderTextureType.CameraTarget);
      commands.DrawMesh(_quadMesh, Matrix4x4.identity, material, 0, 3);

      // Temporary textures are requested and released inside the buffer, so they exist only while
      // it executes.
      commands.ReleaseTemporaryRT(aoTexture);
    }

    void ExecuteAOPass(RenderTexture source, RenderTexture destination)
    {
      var width = source.width;
      var height = source.height;
      var format = RenderTextureFormat.R8;
      var readWrite = RenderTextureReadWrite.Linear;

      if(downsampling)
      {
        width /= 2;
        height /= 2;
      }

      var material = aoMaterial;

      // Allocated every frame on this path and released at the end of the method.
      var aoTexture = RenderTexture.GetTemporary(width, height, 0, format, readWrite);
      Graphics.Blit((Texture) null, aoTexture, material, 0);

      if(blurIterations > 0)
      {
        var blurTexture = RenderTexture.GetTemporary(width, height, 0, format, readWrite);

        for(int i = 0; i < blurIterations; i++)
        {
          material.SetVector("_BlurVector", Vector2.right);
          Graphics.Blit(aoTexture, blurTexture, material, 1);
          material.SetVector("_BlurVector", Vector2.up);
          Graphics.Blit(blurTexture, aoTexture, material, 1);
        }

        RenderTexture.ReleaseTemporary(blurTexture);
      }

      // The composite pass 2 reads the blurred obscurance through this texture name.
      material.SetTexture("_ObscuranceTexture", aoTexture);
      Graphics.Blit(source, destination, material, 2);

      RenderTexture.ReleaseTemporary(aoTexture);
    }

    void UpdateMaterialProperties()
    {
      var material = aoMaterial;
      // Keywords are cleared each call so a variant chosen for an earlier camera path or sample
      // count does not linger.
      material.shaderKeywords = null;

      material.SetFloat("_Intensity", intensity);
      material.SetFloat("_Radius", radius);
      material.SetFloat("_TargetScale", downsampling ? 0.5f : 1);

      if(IsGBufferAvailable)
        material.EnableKeyword("_SOURCE_GBUFFER");

      // Lowest is chosen by a shader keyword; every other setting passes its count as an integer.
      if(sampleCount == SampleCount.Lowest)
        material.EnableKeyword("_SAMPLECOUNT_LOWEST");
      else
        material.SetInt("_SampleCount", sampleCountValue);
    }

    void OnEnable()
    {
      // The command buffer is attached here empty or as last built; Update fills it after a reset.
      if(ambientOnly)
        targetCamera.AddCommandBuffer(CameraEvent.BeforeReflections, aoCommands);

      // Without a G-buffer the shader needs the camera's depth-normals texture.
      if(!IsGBufferAvailable)
        targetCamera.depthTextureMode |= DepthTextureMode.DepthNormals;
    }

    void OnDisable()
    {
      if(_aoMaterial != null)
        DestroyImmediate(_aoMaterial);
      // Nulling both fields makes the lazy getters create fresh objects on next access.
      _aoMaterial = null;

      if(_aoCommands != null)
        targetCamera.RemoveCommandBuffer(CameraEvent.BeforeReflections, _aoCommands);
      _aoCommands = null;
    }

    void Update()
    {
      if(propertyObserver.CheckNeedsReset(this, targetCamera))
      {
        // Disable then enable detaches the old buffer and material and attaches a new empty
        // buffer, which the lines below clear and build before the snapshot is taken.
        OnDisable();
        OnEnable();

        if(ambientOnly)
        {
          aoCommands.Clear();
          BuildAOCommands();
        }

        propertyObserver.Update(this, targetCamera);
      }

      // On the command buffer path OnRenderImage skips UpdateMaterialProperties, so intensity,
      // radius and sample count are pushed here every frame.
      if(ambientOnly)
        UpdateMaterialProperties();
    }

    /// <summary>
    /// Runs after opaque geometry, so transparent objects are not darkened.
    /// </summary>
    [ImageEffectOpaque]
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
      if(ambientOnly)
      {
        // Obscurance was already applied by the command buffer, so the image is only copied
        // through.
        Graphics.Blit(source, destination);
      }
      else
      {
        UpdateMaterialProperties();
        ExecuteAOPass(source, destination);
      }
    }

    struct PropertyObserver
    {
      int _blurIterations;
      bool _downsampling;
      bool _ambientOnly;
      int _pixelWidth;
      int _pixelHeight;

      public bool CheckNeedsReset(Obscurance target, Camera camera)
      {
        // Only settings baked into the command buffer are compared; intensity, radius and sample
        // count are material values set every frame and need no rebuild.
        return _blurIterations != target.blurIterations ||
               _downsampling != target.downsampling ||
               _ambientOnly != target.ambientOnly ||
               _pixelWidth != camera.pixelWidth ||
               _pixelHeight != camera.pixelHeight;
      }

      public void Update(Obscurance target, Camera camera)
      {
        _blurIterations = target.blurIterations;
        _downsampling = target.downsampling;
        _ambientOnly = target.ambientOnly;
        _pixelWidth = camera.pixelWidth;
        _pixelHeight = camera.pixelHeight;
      }
    }
  }
}
