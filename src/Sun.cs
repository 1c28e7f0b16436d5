/*
 * Draws the sun as a textured quad. FillVertexBuffer turns a square of side dAng into a plane that
 * faces along the light vector, centred one unit from the origin in the direction given by pitch
 * and yaw. UpdateEffect then shifts it to the camera so the sun keeps that direction from the
 * viewer. SetYawPitch stores new angles and refills the buffers once CreateVertexBuffer has made
 * them.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
	public class Sun : GenericSceneObject
	{
		float pitchAngle, yawAngle;
		/// <summary>
		/// Side length of the quad at unit distance, so it spans about 12 degrees.
		/// </summary>
		float dAng;
		public Vector3 colorMod;

		public Sun()
		{
			vertexType = typeof(UserVertexFormats.PTvertex);
			vertexFormat = UserVertexFormats.PTvertex.FVF;
			elements = UserVertexFormats.PTvertex.elements;
			vertexSizePerVertex = UserVertexFormats.PTvertex.sizePerVert;
			effectFilename = "suntech.fx";
			textureFilename = "groundsea/sun1.png";
			vertexCount = 4;
			indicesCount = 6;
			triangleCount = 2;

			// Pitch π/2 places the sun straight up until SetYawPitch is called.
			pitchAngle = FMath.PI/2;
			yawAngle = 0f;

			dAng = FMath.PI/15;
			isVisible = true;

			colorMod = new Vector3(1, 1, 1);
		}

		public void SetYawPitch(float pitch, float yaw, Vector3 lightVec)
		{
			pitchAngle = pitch;
			yawAngle = yaw;
			if (vertexBuffer!=null)
				FillVertexBuffer(lightVec);
		}

		public void FillVertexBuffer(Vector3 lightVec)
		{
			Vector3 v1 = new Vector3(-dAng/2,-dAng/2,0f);
			Vector3 v2 = new Vector3(-dAng/2, dAng/2,0f);
			Vector3 v3 = new Vector3( dAng/2, dAng/2,0f);
			Vector3 v4 = new Vector3( dAng/2,-dAng/2,0f);

			// Unit direction from pitch and yaw. Pitch 0 with yaw 0 gives (1,0,0), and pitch π/2
			// gives (0,1,0).
			Vector3 camVec = new Vector3(FMath.Cos(pitchAngle)*FMath.Cos(yawAngle),
				FMath.Sin(pitchAngle), FMath.Cos(pitchAngle)*FMath.Sin(yawAngle));
			Vector3 l = lightVec;
			l.Normalize();
			// l1 and l2 are perpendicular to l, so the first three rows of M turn the quad's XY
			// plane to face along lightVec. The fourth row moves its centre to camVec.
			Vector3 l1 = Vector3.Cross(FMath.Up(), l);
			l1.Normalize();
			Vector3 l2 = Vector3.Cross(l, l1);
			l2.Normalize();

			Matrix M = new Matrix();
			M.M11 = l1.X; M.M12 = l1.Y; M.M13 = l1.Z;
			M.M21 = l2.X; M.M22 = l2.Y; M.M23 = l2.Z;
			M.M31 = l.X; M.M32 = l.Y; M.M33 = l.Z;
			M.M41 = camVec.X; M.M42 = camVec.Y; M.M43 = camVec.Z;
			M.M44 = 1;

			v1 = Vector3.TransformCoordinate(v1, M);
			v2 = Vector3.TransformCoordinate(v2, M);
			v3 = Vector3.TransformCoordinate(v3, M);
			v4 = Vector3.TransformCoordinate(v4, M);

			UserVertexFormats.PTvertex[] pData;

			pData = (UserVertexFormats.PTvertex[])vertexBuffer.Lock(0, 0);
			pData[0].position = v1; pData[1].position = v2;
			pData[2].position = v3; pData[3].position = v4;
			pData[0].tex0 = new Vector2(0, 0);
			pData[1].tex0 = new Vector2(0, 1);
			pData[2].tex0 = new Vector2(1, 1);
			pData[3].tex0 = new Vector2(1, 0);
			vertexBuffer.Unlock();

			GraphicsStream iStream = indexBuffer.Lock(0,0,0);
			// Two triangles, (0,1,3) and (1,2,3), share the diagonal from corner 1 to corner 3.
			iStream.Write((short)0);
			iStream.Write((short)1);
			iStream.Write((short)3);
			iStream.Write((short)1);
			iStream.Write((short)2);
			iStream.Write((short)3);
			indexBuffer.Unlock();
		}

		/// <summary>
		/// Buffers are remade only when they are missing or disposed, and FillVertexBuffer must
		/// then run to give them content.
		/// </summary>
		public void CreateVertexBuffer(Device device)
		{
			if (vertexDeclaration == null)
			{
				vertexDeclaration = new VertexDeclaration(device, elements);
			}
			if ((vertexBuffer != null) && (!vertexBuffer.Disposed))
				return;
			vertexBuffer = new VertexBuffer(vertexType, vertexCount, device, Usage.Dynamic | Usage.WriteOnly, vertexFormat, Pool.Default);
			CommonTasks.AddVB(vertexBuffer);
			indexBuffer = new IndexBuffer(typeof(short), indicesCount, device, Usage.Dynamic | Usage.WriteOnly, Pool.Default);
			CommonTasks.AddIB(indexBuffer);
		}

		public override void UpdateEffect(Camera camera, LightProperties light, Counter counter)
		{
			try
			{
				// Translates by the full camera position, including height, so the quad stays one
				// unit from the eye.
				effect.SetValue("WVP", Matrix.Translation(camera.pos) * camera.viewProj);
				effect.SetValue("tex0", texture);
				effect.SetValue("colorMod", FMath.Vector3To4Vec(light.sunColorMod));

			}
			catch (Exception)
			{
			}
		}
	}
}
