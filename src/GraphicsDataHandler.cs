namespace RollinCoaster
{
	using System;
	using System.IO;
	using System.Globalization;
	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;


	/// <summary>
	/// Load geometrical data of meshes from other editors.
	/// </summary>
	public class GraphicsDataHandler
	{
		/// <summary>
		/// Mesh properties.
		/// </summary>
		public Material[] material;
		public Texture[] texture;
		public Vector3[] vPosition;
		public Vector3[] vNormal;
		public Vector2[] vTex;
		public short[] vIndex;
		public int[] materialIndices;
		public int vertexCount;
		public int triangleCount;
		public int indicesCount;
	
		
		/// <summary>
		/// Reads float data from 3dsmax export.
		/// </summary>
		/// <param name="sr">StreamReader source.</param>
		/// <param name="numLinesToSkipFirst">Number of lines to skip before reading.</param>
		/// <returns>Float data.</returns>
		public float[] readFloatArray(StreamReader sr, int numLinesToSkipFirst)
		{
			// Parses comma-separated floats until a line starting with "};". The last field of
			// each line is skipped, so every value needs a trailing comma. At most 20000 values
			// fit, or the index runs past the array.
			float[] returnValues, dummy;
			int a=0;
			string s;			
			char[] delimiters = new char[] { ',' };			
			NumberFormatInfo format;
			const int maxLength = 20000;
					
			format = new NumberFormatInfo();
			// A fixed "." separator keeps parsing independent of the machine's culture.
			format.NumberDecimalSeparator = ".";

			dummy = new float[maxLength];
			
			for(int n=0; n<numLinesToSkipFirst; n++)
				s = sr.ReadLine();
			
			a = 0;
			s = sr.ReadLine();
			while(!s.StartsWith("};"))
			{
				string[] values = s.Split(delimiters);

				// Length-1 drops the text after the last comma on each line.
				for(int i=0; i<values.Length-1; i++)
				{
					string valuestring;
					valuestring=values[i];
					valuestring=valuestring.Trim();
										
					double d;
					d = Convert.ToDouble(valuestring, format);
					dummy[a++] = (float)d;
				}
				
				s = sr.ReadLine();
			} // end of while.

			returnValues = new float[a];
			for(int n=0; n<a; n++)
			{
				returnValues[n] = dummy[n];
			}

			return returnValues;
		}

		/// <summary>
		/// Reads integer data from 3dsmax export.
		/// </summary>
		/// <param name="sr">StreamReader source.</param>
		/// <param name="numLinesToSkipFirst">Number of lines to skip before reading.</param>
		/// <returns>Integer data.</returns>
		public int[] readIntArray(StreamReader sr, int numLinesToSkipFirst)
		{
			// Same layout as readFloatArray, limited to 50000 values; parsing uses the current
			// culture.
			int[] returnValues, dummy;
			int a=0;
			string s;			
			char[] delimiters = new char[] { ',' };			
			const int maxLength = 50000;
								
			dummy = new int[maxLength];

			for(int n=0; n<numLinesToSkipFirst; n++)
				s = sr.ReadLine();
			
			a = 0;
			s = sr.ReadLine();
			while(!s.StartsWith("};"))
			{
				string[] values = s.Split(delimiters);

				for(int i=0; i<values.Length-1; i++)
				{
					dummy[a++] = Convert.ToInt32(values[i]);
				}
				
				s = sr.ReadLine();
			} // end of while.

			returnValues = new int[a];
			for(int n=0; n<a; n++)
			{
				returnValues[n] = dummy[n];
			}

			return returnValues;
		}

		/// <summary>
		/// Reads the data from a file.
		/// </summary>
		/// <param name="filename">Name of the file.</param>
		public void LoadFromFile(string filename)
		{
			float[] vert, norm, texc;
			int[] index, mId;

			using (StreamReader sr = new StreamReader(@filename))
			{
				// The sections are read in a fixed order: positions, normals, texture coordinates,
				// indices and material ids, each after a set number of header lines.
				vert = readFloatArray(sr, 8);
				// Three floats per vertex; normals and texture coordinates are indexed by this
				// count, so they must hold at least as many entries.
				vertexCount = vert.Length/3;
										
				norm = readFloatArray(sr, 2);
				texc = readFloatArray(sr, 2);
									
				index = readIntArray(sr, 2);
				indicesCount = index.Length;
				triangleCount = indicesCount/3; 

				mId = readIntArray(sr, 2);
				materialIndices = mId;

				int maxMat = 0;
				for(int m=0; m<mId.Length; m++)
				{
					if(mId[m]>maxMat)
					{
						maxMat = mId[m];
					}
				}
				// At least one material slot is always allocated, even when ids are all zero or
				// absent.
				if(maxMat<1)
					maxMat=1;

				material = new Microsoft.DirectX.Direct3D.Material[maxMat];
				texture = new Microsoft.DirectX.Direct3D.Texture[maxMat];

				vPosition = new Vector3[vertexCount];
				vNormal = new Vector3[vertexCount];
				vTex = new Vector2[vertexCount];
				vIndex = new short[indicesCount];

				for(int i=0; i<vertexCount; i++)
				{
					vPosition[i] = new Vector3(vert[i*3+0], vert[i*3+1], vert[i*3+2]);
					vNormal[i] = new Vector3(norm[i*3+0], norm[i*3+1], norm[i*3+2]);
					vTex[i] = new Vector2(texc[i*2+0], texc[i*2+1]);
				}

				for(int i=0; i<indicesCount; i++)
				{
					// Indices are narrowed to 16 bits, so values above 32767 wrap.
					vIndex[i] = (short)index[i];
				}
			} // end of using
		}
	} // end of class GraphicsDataHandler.
	
}
