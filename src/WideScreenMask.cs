/*
 * Draws two horizontal bars over the bottom and top of the view and tracks a timed transition into
 * and out of the masked state. The geometry is fixed at construction as eight positions spanning
 * -1 to 1, and FillVertexBuffer copies it into the inherited vertex and index buffers.
 * StartMasking and StartUnmasking record times from counter.timeSecsTrue and set flags,
 * UpdateMasking clears the transition flags once maskRollTime has passed, and UpdateEffect hands
 * the flags and times to the effect each frame.
 */
namespace RollinCoaster
{
	using System;
	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;
	using Microsoft.DirectX.DirectInput;

	public class WideScreenMask:GenericSceneObject
	{
		public Vector3[] vertPos;
		public short[] indices;
		public float maskStartTime;
		/// <summary>
		/// isMasked stays true during masking, the masked hold and unmasking, and is false only
		/// when fully unmasked; isMasking and isUnmasking mark the transitions.
		/// </summary>
		public bool isMasked, isMasking;
		public float maskStopTime;
		public bool isUnmasking;
		public float maskRollTime;
	
		public WideScreenMask()
		{
			// Both times stay at float.MinValue until a Start method sets them, and the effect
			// receives them unchanged.
			maskStartTime = float.MinValue;
			maskStopTime = float.MinValue;
			maskRollTime = 1.5f;

			isMasked = false;
			isMasking = false;
			isUnmasking = false;
			
			this.effectFilename = "widemasktech.fx";
			this.vertexType = typeof(UserVertexFormats.Position);
			this.vertexFormat = UserVertexFormats.Position.FVF;
			this.elements = UserVertexFormats.Position.elements;
			this.vertexSizePerVertex = UserVertexFormats.Position.sizePerVert;
			
			this.vertexCount = 8;
			this.indicesCount = 12;
			this.triangleCount = 4;

			this.isVisible = true;

			// Each bar is 0.2 tall: the bottom one spans y -1 to -0.8 and the top one 0.8 to 1,
			// both across x -1 to 1.
			float height = 0.2f;

			vertPos = new Vector3[8];
			vertPos[0] = new Vector3(-1, -1, 0); // Front bottom left.
			vertPos[1] = new Vector3(-1, -1+height, 0); // Front top left.
			vertPos[2] = new Vector3(1, -1+height, 0); // Front top right.
			vertPos[3] = new Vector3(1, -1, 0); // Front bottom right.
			vertPos[4] = new Vector3(-1, 1, 0); // Back bottom left.
			vertPos[5] = new Vector3(1, 1, 0); // Back bottom right.
			vertPos[6] = new Vector3(1, 1-height, 0); // Back top right.
			vertPos[7] = new Vector3(-1, 1-height, 0); // Back top left.

			indices = new short[12];
			int i = 0;
			// Two triangles per bar, with the same winding on both bars, make the 12 indices and 4
			// triangles set above.
			indices[i++] = 0;
			indices[i++] = 1;
			indices[i++] = 2;

			indices[i++] = 0;
			indices[i++] = 2;
			indices[i++] = 3;

			indices[i++] = 4;
			indices[i++] = 5;
			indices[i++] = 6;

			indices[i++] = 4;
			indices[i++] = 6;
			indices[i++] = 7;
		}

		/// <summary>
		/// Jumps straight to a final state without a transition, unlike StartMasking and
		/// StartUnmasking.
		/// </summary>
		public void SetIsMasked()
		{
			isMasking = false;
			isUnmasking = false;
			isMasked = true;
		}
		
		public void SetIsUnmasked()
		{
			isMasking = false;
			isUnmasking = false;
			isMasked = false;
		}

		public void StartMasking(Counter counter)
		{
			maskStartTime = counter.timeSecsTrue;
			isMasking = true;
			isMasked = true;
			isUnmasking = false;
		}

		public void StartUnmasking(Counter counter)
		{
			// Unmasking stores its end time rather than its start; started at 20 seconds with the
			// default 1.5 roll, it ends after 21.5.
			maskStopTime = counter.timeSecsTrue + maskRollTime;
			isMasked = true;
			isMasking = false;
			isUnmasking = true;
		}

		public void UpdateMasking(Counter counter)
		{
			// Nothing changes once fully unmasked. Masking started at 10 seconds ends its
			// transition after 11.5, leaving isMasked set.
			if(!isMasked)
				return;

			if(isUnmasking & counter.timeSecsTrue > maskStopTime)
			{
				isMasked = false;
				isUnmasking = false;
				isMasking = false;
			}
			else if(isMasking & counter.timeSecsTrue > maskStartTime + maskRollTime)
			{
				isMasked = true;
				isUnmasking = false;
				isMasking = false;
			}
		}

		/// <summary>
		/// Fillls position buffer.
		/// </summary>
		public void FillVertexBuffer()
		{
			// Both buffers come from the base class and must already hold room for 8 positions and
			// 12 16-bit indices.
			UserVertexFormats.Position[] vertices = 
				(UserVertexFormats.Position[])vertexBuffer.Lock(0, 0);
			
			for(int i=0; i<vertPos.Length; i++)
			{
				vertices[i].position = vertPos[i];				
			}
			
			vertexBuffer.Unlock();

			// Fill the index buffer.
			GraphicsStream gs = 
				indexBuffer.Lock(0, 0, LockFlags.None);

			for(int i=0; i<indices.Length; i++)
			{
				gs.Write(indices[i]);
			}

			indexBuffer.Unlock();
		}


		/// <summary>
		/// Updates effect parameters.
		/// </summary>
		/// <param name="camera">The corresponding camera.</param>
		/// <param name="light">The light object.</param>
		public override void UpdateEffect(Camera camera, LightProperties light, Counter counter)
		{
			try
			{
				// Exceptions from SetValue are caught and ignored, so the remaining parameters are
				// skipped for that frame.
				effect.SetValue("timeSecs", counter.timeSecsTrue);
				effect.SetValue("isMasking", this.isMasking);
				effect.SetValue("isUnmasking", this.isUnmasking);

				effect.SetValue("maskStartTime", this.maskStartTime);
				effect.SetValue("maskStopTime", this.maskStopTime);
				effect.SetValue("maskRollTime", this.maskRollTime);
			}
			catch(Exception)
			{
			}
		} // end of UpdateEffect.
	}
}
