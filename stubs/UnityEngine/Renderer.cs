// Stand-in for the engine's renderer (Unity), which is not rebuilt: drawing calls do nothing, and
// textures keep their size and settings.
namespace UnityEngine
{
	/// <summary>
	/// Drawing types whose calls do nothing: GL methods, ReadPixels and Apply are empty, Rect drops
	/// its arguments and Ortho returns a default matrix, where Unity draws, copies pixels and keeps
	/// values.
	/// </summary>
	public enum FilterMode
	{
		Point,
		Bilinear
	}

	public enum TextureWrapMode
	{
		Repeat,
		Clamp
	}

	public enum RenderTextureFormat
	{
		ARGB32
	}

	public enum TextureFormat
	{
		ARGB32
	}

	public struct Rect
	{
		public Rect(float x, float y, float width, float height)
		{
		}
	}

	public struct Matrix4x4
	{
		public static Matrix4x4 Ortho(float left, float right, float bottom, float top, float zNear, float zFar)
		{
			return new Matrix4x4();
		}
	}

	public class Material : Object
	{
		public int passCount;

		public bool SetPass(int pass)
		{
			return pass < passCount;
		}
	}

	public class Texture : Object
	{
		public int width;
		public int height;
		public int anisoLevel;
		public FilterMode filterMode;
		public TextureWrapMode wrapMode;
	}

	public class RenderTexture : Texture
	{
		public static RenderTexture active;

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
		{
			return new RenderTexture { width = width, height = height };
		}

		public static void ReleaseTemporary(RenderTexture temp)
		{
		}
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height, TextureFormat format, bool mipChain)
		{
			this.width = width;
			this.height = height;
		}

		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
		{
		}

		public void Apply(bool updateMipmaps)
		{
		}
	}

	public static class GL
	{
		public const int QUADS = 7;

		public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
		{
		}

		public static void PushMatrix()
		{
		}

		public static void PopMatrix()
		{
		}

		public static void LoadIdentity()
		{
		}

		public static void LoadProjectionMatrix(Matrix4x4 mat)
		{
		}

		public static void Viewport(Rect pixelRect)
		{
		}

		public static void Begin(int mode)
		{
		}

		public static void End()
		{
		}

		public static void TexCoord(Vector3 v)
		{
		}

		public static void Vertex3(float x, float y, float z)
		{
		}
	}
}
