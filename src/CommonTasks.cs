using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;


namespace RollinCoaster
{
	/// <summary>
	/// Tasks shared by many classes: binary reading and writing of arrays, vectors, colours,
	/// materials and input maps; bookkeeping of the device resources (textures, effects,
	/// vertex and index buffers) so they can all be released before a device reset; and small
	/// array, colour and text helpers.
	/// </summary>
	/// 
	public static class CommonTasks
	{
		#region device resources

		/// <summary>
		/// Every texture loaded through LoadTexture, disposed ones included until
		/// PurgeTexturesList drops them.
		/// </summary>
		public static Texture[] textures = new Texture[0];

		/// <summary>
		/// Every effect created through CreateEffect. Disposed ones are dropped when the next
		/// effect is created.
		/// </summary>
		public static Effect[] effects = new Effect[0];

		/// <summary>
		/// File name of each entry in textures that may be handed out again; null for entries
		/// loaded as temporary or forgotten by FlushTextureArray.
		/// </summary>
		private static string[] textureNames = new string[0];

		private static List<VertexBuffer> vertexBuffers = new List<VertexBuffer>();
		private static List<IndexBuffer> indexBuffers = new List<IndexBuffer>();

		/// <summary>
		/// Loads a texture relative to the texture folder, reusing an already loaded, live
		/// texture of the same file name.
		/// </summary>
		public static Texture LoadTexture(Device device, string filename)
		{
			return LoadTexture(device, filename, false);
		}

		/// <summary>
		/// Loads a texture relative to GameSetup.texturePath. A temporary texture is always read
		/// from file and is not kept for reuse, but it is still tracked so that DisposeTextures
		/// releases it. Returns null when the file cannot be loaded.
		/// </summary>
		public static Texture LoadTexture(Device device, string filename, bool isTemporaryTexture)
		{
			if (filename == null || filename == "") return null;
			PurgeTexturesList();
			if (!isTemporaryTexture)
			{
				for (int i = 0; i < textures.Length; i++)
				{
					if (textureNames[i] == filename) return textures[i];
				}
			}

			Texture texture;
			try
			{
				texture = TextureLoader.FromFile(device, GameSetup.executablePath + "/" + GameSetup.texturePath + "/" + filename);
			}
			catch (Exception e)
			{
				if (GameSetup.DEBUG)
					System.Windows.Forms.MessageBox.Show("Unable to load texture \"" + filename + "\": " + e.Message);
				return null;
			}
			if (texture == null) return null;

			textures = AddToArrayEnd(textures, texture);
			textureNames = AddToArrayEnd(textureNames, isTemporaryTexture ? null : filename);
			return texture;
		}

		/// <summary>
		/// Forgets which file each loaded texture came from, so the next LoadTexture reads the
		/// file again. The textures stay tracked, since objects may still draw with them.
		/// </summary>
		public static void FlushTextureArray()
		{
			textureNames = new string[textures.Length];
		}

		/// <summary>
		/// Drops disposed (and null) textures from the texture list.
		/// </summary>
		public static void PurgeTexturesList()
		{
			List<Texture> keptTextures = new List<Texture>();
			List<string> keptNames = new List<string>();
			for (int i = 0; i < textures.Length; i++)
			{
				if (textures[i] == null || textures[i].Disposed) continue;
				keptTextures.Add(textures[i]);
				keptNames.Add(textureNames[i]);
			}
			textures = keptTextures.ToArray();
			textureNames = keptNames.ToArray();
		}

		/// <summary>
		/// Disposes every tracked texture. The entries stay in the list until PurgeTexturesList,
		/// so IsDisposedTextures can check them.
		/// </summary>
		public static void DisposeTextures()
		{
			foreach (Texture texture in textures)
			{
				try
				{
					if (texture != null && !texture.Disposed) texture.Dispose();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// True when no tracked texture is alive.
		/// </summary>
		public static bool IsDisposedTextures()
		{
			foreach (Texture texture in textures)
			{
				if (texture != null && !texture.Disposed) return false;
			}
			return true;
		}

		/// <summary>
		/// Creates an effect from a file relative to GameSetup.effectPath and tracks it. Each call
		/// gives a new effect, because objects set their own parameters on it. Returns null when
		/// the effect cannot be created.
		/// </summary>
		public static Effect CreateEffect(Device device, string filename)
		{
			if (filename == null || filename == "") return null;
			Effect effect;
			string errors = "";
			try
			{
				effect = Effect.FromFile(device, GameSetup.executablePath + "/" + GameSetup.effectPath + "/" + filename,
										 null, ShaderFlags.None, null, out errors);
			}
			catch (Exception e)
			{
				if (GameSetup.DEBUG)
					System.Windows.Forms.MessageBox.Show("Unable to create effect \"" + filename + "\": " + e.Message + "\n" + errors);
				return null;
			}
			if (effect == null) return null;

			List<Effect> live = new List<Effect>();
			foreach (Effect e in effects)
			{
				if (e != null && !e.Disposed) live.Add(e);
			}
			live.Add(effect);
			effects = live.ToArray();
			return effect;
		}

		/// <summary>
		/// Disposes every tracked effect.
		/// </summary>
		public static void DisposeEffects()
		{
			foreach (Effect effect in effects)
			{
				try
				{
					if (effect != null && !effect.Disposed) effect.Dispose();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// True when no tracked effect is alive.
		/// </summary>
		public static bool IsDisposedEffects()
		{
			foreach (Effect effect in effects)
			{
				if (effect != null && !effect.Disposed) return false;
			}
			return true;
		}

		/// <summary>
		/// Tracks a vertex buffer so DisposeBuffers releases it.
		/// </summary>
		public static void AddVB(VertexBuffer vertexBuffer)
		{
			if (vertexBuffer != null && !vertexBuffers.Contains(vertexBuffer)) vertexBuffers.Add(vertexBuffer);
		}

		/// <summary>
		/// Stops tracking a vertex buffer; the caller disposes it.
		/// </summary>
		public static void RemoveVB(VertexBuffer vertexBuffer)
		{
			vertexBuffers.Remove(vertexBuffer);
		}

		public static int NumberOfVBs()
		{
			return vertexBuffers.Count;
		}

		/// <summary>
		/// Tracks an index buffer so DisposeBuffers releases it.
		/// </summary>
		public static void AddIB(IndexBuffer indexBuffer)
		{
			if (indexBuffer != null && !indexBuffers.Contains(indexBuffer)) indexBuffers.Add(indexBuffer);
		}

		/// <summary>
		/// Stops tracking an index buffer; the caller disposes it.
		/// </summary>
		public static void RemoveIB(IndexBuffer indexBuffer)
		{
			indexBuffers.Remove(indexBuffer);
		}

		public static int NumberOfIBs()
		{
			return indexBuffers.Count;
		}

		/// <summary>
		/// Disposes every tracked vertex and index buffer and drops those that were disposed, so
		/// the lists never hold a disposed buffer. Owners see Disposed and build new buffers.
		/// </summary>
		public static void DisposeBuffers()
		{
			foreach (VertexBuffer vertexBuffer in vertexBuffers)
			{
				try
				{
					if (!vertexBuffer.Disposed) vertexBuffer.Dispose();
				}
				catch (Exception)
				{
				}
			}
			foreach (IndexBuffer indexBuffer in indexBuffers)
			{
				try
				{
					if (!indexBuffer.Disposed) indexBuffer.Dispose();
				}
				catch (Exception)
				{
				}
			}
			vertexBuffers.RemoveAll(vb => vb.Disposed);
			indexBuffers.RemoveAll(ib => ib.Disposed);
		}

		/// <summary>
		/// True when no tracked vertex or index buffer is alive.
		/// </summary>
		public static bool IsDisposedBuffers()
		{
			return vertexBuffers.TrueForAll(vb => vb.Disposed) && indexBuffers.TrueForAll(ib => ib.Disposed);
		}

		#endregion

		#region binary writing and reading

		// Every array is written as a null flag (see WriteIsANullToBinary), and when not null its
		// length followed by the items. The readers below mirror the writers exactly.

		/// <summary>
		/// Writes the flag that marks a missing (null) object.
		/// </summary>
		public static void WriteIsANullToBinary(BinaryWriter w)
		{
			w.Write(true);
		}

		/// <summary>
		/// Writes the flag that marks a present object; its data must follow.
		/// </summary>
		public static void WriteIsNotANullToBinary(BinaryWriter w)
		{
			w.Write(false);
		}

		/// <summary>
		/// Reads a flag written by WriteIsANullToBinary or WriteIsNotANullToBinary; true means null.
		/// </summary>
		public static bool ReadIsANullFromBinary(BinaryReader r)
		{
			return r.ReadBoolean();
		}

		/// <summary>
		/// Writes the null flag and, for a non-null array, its length. Returns false for null.
		/// </summary>
		private static bool WriteArrayHeader(Array arr, BinaryWriter w)
		{
			if (arr == null)
			{
				WriteIsANullToBinary(w);
				return false;
			}
			WriteIsNotANullToBinary(w);
			w.Write(arr.Length);
			return true;
		}

		/// <summary>
		/// Reads the null flag and length written by WriteArrayHeader; -1 means null.
		/// </summary>
		private static int ReadArrayHeader(BinaryReader r)
		{
			if (ReadIsANullFromBinary(r)) return -1;
			int length = r.ReadInt32();
			// More items than remaining bytes means the file ends early; the loaders catch this.
			if (length < 0 || (r.BaseStream.CanSeek && length > r.BaseStream.Length - r.BaseStream.Position))
				throw new EndOfStreamException("Invalid array length: " + length.ToString());
			return length;
		}

		/// <summary>
		/// Reads the header written by WriteArrayHeader and then the items, each with readItem.
		/// </summary>
		private static T[] ArrayFromBinary<T>(BinaryReader r, Func<BinaryReader, T> readItem)
		{
			int length = ReadArrayHeader(r);
			if (length < 0) return null;
			T[] arr = new T[length];
			for (int i = 0; i < length; i++) arr[i] = readItem(r);
			return arr;
		}

		/// <summary>
		/// Strings are written with a flag of their own, since BinaryWriter cannot write null.
		/// </summary>
		public static void WriteToBinary(string[] arr, BinaryWriter w)
		{
			if (!WriteArrayHeader(arr, w)) return;
			foreach (string s in arr)
			{
				if (s == null)
					WriteIsANullToBinary(w);
				else
				{
					WriteIsNotANullToBinary(w);
					w.Write(s);
				}
			}
		}

		public static string[] StringArrayFromBinary(BinaryReader r)
		{
			return ArrayFromBinary(r, x => ReadIsANullFromBinary(x) ? null : x.ReadString());
		}

		public static void WriteToBinary(int[] arr, BinaryWriter w)
		{
			if (!WriteArrayHeader(arr, w)) return;
			foreach (int v in arr) w.Write(v);
		}

		public static int[] IntArrayFromBinary(BinaryReader r)
		{
			return ArrayFromBinary(r, x => x.ReadInt32());
		}

		public static void WriteToBinary(float[] arr, BinaryWriter w)
		{
			if (!WriteArrayHeader(arr, w)) return;
			foreach (float v in arr) w.Write(v);
		}

		public static float[] FloatArrayFromBinary(BinaryReader r)
		{
			return ArrayFromBinary(r, x => x.ReadSingle());
		}

		public static void WriteToBinary(bool[] arr, BinaryWriter w)
		{
			if (!WriteArrayHeader(arr, w)) return;
			foreach (bool v in arr) w.Write(v);
		}

		public static bool[] BoolArrayFromBinary(BinaryReader r)
		{
			return ArrayFromBinary(r, x => x.ReadBoolean());
		}

		/// <summary>
		/// Writes X, Y and Z.
		/// </summary>
		public static void WriteToBinary(Vector3 vec, BinaryWriter w)
		{
			w.Write(vec.X);
			w.Write(vec.Y);
			w.Write(vec.Z);
		}

		public static Vector3 Vec3FromBinary(BinaryReader r)
		{
			float x = r.ReadSingle();
			float y = r.ReadSingle();
			float z = r.ReadSingle();
			return new Vector3(x, y, z);
		}

		public static void WriteToBinary(Vector3[] arr, BinaryWriter w)
		{
			if (!WriteArrayHeader(arr, w)) return;
			foreach (Vector3 v in arr) WriteToBinary(v, w);
		}

		public static Vector3[] Vec3ArrayFromBinary(BinaryReader r)
		{
			return ArrayFromBinary(r, x => Vec3FromBinary(x));
		}

		/// <summary>
		/// Writes red, green, blue and alpha.
		/// </summary>
		public static void WriteToBinary(ColorValue color, BinaryWriter w)
		{
			w.Write(color.Red);
			w.Write(color.Green);
			w.Write(color.Blue);
			w.Write(color.Alpha);
		}

		public static ColorValue ColorValueFromBinary(BinaryReader r)
		{
			float red = r.ReadSingle();
			float green = r.ReadSingle();
			float blue = r.ReadSingle();
			float alpha = r.ReadSingle();
			return new ColorValue(red, green, blue, alpha);
		}

		/// <summary>
		/// Writes the ambient, diffuse, specular and emissive colours, then the specular sharpness.
		/// </summary>
		public static void WriteToBinary(Material material, BinaryWriter w)
		{
			WriteToBinary(material.AmbientColor, w);
			WriteToBinary(material.DiffuseColor, w);
			WriteToBinary(material.SpecularColor, w);
			WriteToBinary(material.EmissiveColor, w);
			w.Write(material.SpecularSharpness);
		}

		public static Material MaterialFromBinary(BinaryReader r)
		{
			Material material = new Material();
			material.AmbientColor = ColorValueFromBinary(r);
			material.DiffuseColor = ColorValueFromBinary(r);
			material.SpecularColor = ColorValueFromBinary(r);
			material.EmissiveColor = ColorValueFromBinary(r);
			material.SpecularSharpness = r.ReadSingle();
			return material;
		}

		/// <summary>
		/// Joystick button map, one action per button, stored as ints.
		/// </summary>
		public static void WriteToBinary(JoystickHandler.Action[] arr, BinaryWriter w)
		{
			if (!WriteArrayHeader(arr, w)) return;
			foreach (JoystickHandler.Action a in arr) w.Write((int)a);
		}

		public static JoystickHandler.Action[] JoystickActionFromBinary(BinaryReader r)
		{
			return ArrayFromBinary(r, x => (JoystickHandler.Action)x.ReadInt32());
		}

		/// <summary>
		/// Keyboard map, one DirectInput key per KeyboardHandler.Keys entry, stored as ints.
		/// </summary>
		public static void WriteToBinary(Microsoft.DirectX.DirectInput.Key[] arr, BinaryWriter w)
		{
			if (!WriteArrayHeader(arr, w)) return;
			foreach (Microsoft.DirectX.DirectInput.Key k in arr) w.Write((int)k);
		}

		public static Microsoft.DirectX.DirectInput.Key[] KeyArrayFromBinary(BinaryReader r)
		{
			return ArrayFromBinary(r, x => (Microsoft.DirectX.DirectInput.Key)x.ReadInt32());
		}

		/// <summary>
		/// Mouse button map, one action per button, stored as ints.
		/// </summary>
		public static void WriteToBinary(MouseKeyboardHandler.Action[] arr, BinaryWriter w)
		{
			if (!WriteArrayHeader(arr, w)) return;
			foreach (MouseKeyboardHandler.Action a in arr) w.Write((int)a);
		}

		public static MouseKeyboardHandler.Action[] MouseActionFromBinary(BinaryReader r)
		{
			return ArrayFromBinary(r, x => (MouseKeyboardHandler.Action)x.ReadInt32());
		}

		#endregion

		#region arrays

		/// <summary>
		/// Returns a copy of arr with item appended; a null arr counts as empty.
		/// </summary>
		public static T[] AddToArrayEnd<T>(T[] arr, T item)
		{
			int length = (arr == null) ? 0 : arr.Length;
			T[] newArr = new T[length + 1];
			if (arr != null) Array.Copy(arr, newArr, length);
			newArr[length] = item;
			return newArr;
		}

		/// <summary>
		/// Appends item unless arr already holds an equal one. isAdded tells whether it was
		/// appended; a null arr counts as empty.
		/// </summary>
		public static T[] AddUniqueToArray<T>(T[] arr, T item, out bool isAdded)
		{
			int index;
			isAdded = !IsIn(arr, item, out index);
			return isAdded ? AddToArrayEnd(arr, item) : arr;
		}

		/// <summary>
		/// Returns a copy of arr without any item equal to value; numRemoved is how many went.
		/// </summary>
		public static T[] RemoveFromArray<T>(T[] arr, T value, out int numRemoved)
		{
			numRemoved = 0;
			if (arr == null) return null;
			List<T> kept = new List<T>();
			foreach (T item in arr)
			{
				if (EqualityComparer<T>.Default.Equals(item, value))
					numRemoved++;
				else
					kept.Add(item);
			}
			return kept.ToArray();
		}

		/// <summary>
		/// True when arr holds an item equal to value; index is its first position, or -1.
		/// A null arr holds nothing.
		/// </summary>
		public static bool IsIn<T>(T[] arr, T value, out int index)
		{
			index = (arr == null) ? -1 : Array.IndexOf(arr, value);
			return index >= 0;
		}

		#endregion

		#region colours, text and geometry

		/// <summary>
		/// Colour from 0..255 components; values outside the range are clamped.
		/// </summary>
		public static Color ColorFromRGBA(int red, int green, int blue, int alpha)
		{
			return Color.FromArgb(Clamp255(alpha), Clamp255(red), Clamp255(green), Clamp255(blue));
		}

		/// <summary>
		/// Colour from 0..1 components; values outside the range are clamped.
		/// </summary>
		public static Color ColorFromRGBA(float red, float green, float blue, float alpha)
		{
			return ColorFromRGBA((int)(red * 255 + 0.5f), (int)(green * 255 + 0.5f),
								 (int)(blue * 255 + 0.5f), (int)(alpha * 255 + 0.5f));
		}

		private static int Clamp255(int value)
		{
			return Math.Max(0, Math.Min(255, value));
		}

		/// <summary>
		/// Time in seconds as "m:ss", e.g. 75.8 gives "1:15". Negative times show as 0.
		/// </summary>
		public static string MinuteSecString(float seconds)
		{
			int totalSecs = (int)Math.Floor(Math.Max(0f, seconds));
			return (totalSecs / 60).ToString() + ":" + (totalSecs % 60).ToString("00");
		}

		/// <summary>
		/// Time in seconds rounded up to whole seconds, in the "m:ss:hh" layout of
		/// MinuteSecHundrethString, e.g. 75.2 gives "1:16:00".
		/// </summary>
		public static string MinuteSecString2(float seconds)
		{
			int totalSecs = (int)Math.Ceiling(Math.Max(0f, seconds));
			return (totalSecs / 60).ToString() + ":" + (totalSecs % 60).ToString("00") + ":00";
		}

		/// <summary>
		/// Time in seconds as "m:ss:hh" with hundredths, e.g. 75.25 gives "1:15:25". Negative
		/// times show as 0.
		/// </summary>
		public static string MinuteSecHundrethString(float seconds)
		{
			int totalHundreths = (int)Math.Floor(Math.Max(0f, seconds) * 100.0 + 0.0001);
			int totalSecs = totalHundreths / 100;
			return (totalSecs / 60).ToString() + ":" + (totalSecs % 60).ToString("00") + ":"
				+ (totalHundreths % 100).ToString("00");
		}

		/// <summary>
		/// Vector as "(x, y, z)" with each component in the given number format, e.g. "N1".
		/// </summary>
		public static string VecToStr(Vector3 vec, string format)
		{
			return "(" + vec.X.ToString(format) + ", " + vec.Y.ToString(format) + ", " + vec.Z.ToString(format) + ")";
		}

		/// <summary>
		/// The normal (A, B, C) of a plane.
		/// </summary>
		public static Vector3 PlaneNormal(Plane plane)
		{
			return new Vector3(plane.A, plane.B, plane.C);
		}

		#endregion
	}
}
