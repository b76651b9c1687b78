/*
 * Renders a material into a new square Texture2D: each pass draws a unit quad that fills a
 * temporary render target, and those pixels are then read back. Afterwards the previous active
 * target is restored and the temporary target is released.
 */
using UnityEngine;

public class RenderToTexture
{
	public static Texture2D Do(Material material, int size)
	{
		RenderTexture temporary = RenderTexture.GetTemporary(size, size, 16, RenderTextureFormat.ARGB32);
		temporary.anisoLevel = 1;
		temporary.filterMode = FilterMode.Bilinear;
		temporary.wrapMode = TextureWrapMode.Clamp;
		// The previous target is saved because ReadPixels reads from the active target, so
		// restoring it must wait until after the read.
		RenderTexture active = RenderTexture.active;
		RenderTexture.active = temporary;
		// Clears to magenta at zero alpha, so pixels the material never draws come out
		// transparent.
		GL.Clear(clearDepth: true, clearColor: true, new Color(1f, 0f, 1f, 0f));
		GL.PushMatrix();
		GL.LoadIdentity();
		GL.LoadProjectionMatrix(Matrix4x4.Ortho(0f, 1f, 0f, 1f, 0f, 1f));
		GL.Viewport(new Rect(0f, 0f, size, size));
		for (int i = 0; i < material.passCount; i++)
		{
			material.SetPass(i);
			GL.Begin(GL.QUADS);
			GL.TexCoord(new Vector3(0f, 0f, 0f));
			GL.Vertex3(0f, 0f, 0f);
			GL.TexCoord(new Vector3(0f, 1f, 0f));
			GL.Vertex3(0f, 1f, 0f);
			GL.TexCoord(new Vector3(1f, 1f, 0f));
			GL.Vertex3(1f, 1f, 0f);
			GL.TexCoord(new Vector3(1f, 0f, 0f));
			GL.Vertex3(1f, 0f, 0f);
			GL.End();
		}
		GL.PopMatrix();
		Texture2D texture = new Texture2D(size, size, TextureFormat.ARGB32, false);
		texture.anisoLevel = 1;
		texture.filterMode = FilterMode.Bilinear;
		texture.wrapMode = TextureWrapMode.Clamp;
		texture.ReadPixels(new Rect(0f, 0f, size, size), 0, 0, recalculateMipMaps: false);
		texture.Apply(updateMipmaps: false);
		RenderTexture.active = active;
		RenderTexture.ReleaseTemporary(temporary);
		return texture;
	}
}
