/*
 * Builds and draws screen-space text as textured quads, one quad per character. InitFont fills
 * static lookup tables that map each supported character to its cell in a font texture. InitText
 * then walks a string, finds each character with FindLetter and writes four positions, four
 * texture coordinates and six indices per character into instance arrays. FillVertexBuffer copies
 * those arrays into the device buffers. Drawing stores offset, colour and size, passes them with
 * lighting and fade values to the effect, and issues the draw. Every instance registers itself in
 * a static list, which LostDeviceScript and ResetDeviceScript walk to rebuild and refill device
 * resources.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using System.IO;

namespace RollinCoaster
{
	public class TextObject:GenericSceneObject
	{
		/// <summary>
		/// Shared by every instance: both UpdateEffect overloads pass these to the effect as the
		/// specular and diffuse light colours.
		/// </summary>
		public static ColorValue specularColor = new ColorValue(1,0.95f,0.9f);
		public static ColorValue diffuseColor = new ColorValue(0.9f,0.9f,0.9f);
		/// <summary>
		/// Capacity fixed by AllocateText; InitText lays out at most this many characters.
		/// </summary>
		public int maxNumChars;
		public int numChars;
		/// <summary>
		/// Setting rebuilds stdCol as a grey of 200 with the given alpha; reading returns stdCol's
		/// alpha, which is 255 before any set.
		/// </summary>
		public static int AlphaValue
		{
			set
			{
				stdCol = CommonTasks.ColorFromRGBA(200,200,200,value);
			}
			get
			{
				return stdCol.A;
			}
		}
		/// <summary>
		/// Values start at 1, so fontType's default of 0 matches no case in the constructor or in
		/// InitFont.
		/// </summary>
		public enum FontType{futurelook=1, strict=2, glansig=3, rough=4};
		public enum AdjustPos{left=0, center=1, right=2};
		public AdjustPos adjustPos;
		/// <summary>
		/// CPU-side geometry with four entries per character in pos and tex and six in ind, kept so
		/// FillVertexBuffer can refill the device buffers after a reset without re-running
		/// InitText.
		/// </summary>
		private Vector2[] pos;
		private Vector2[] tex;
		private short[] ind;
		public static Color stdColBlack = CommonTasks.ColorFromRGBA(0,0,0,255);
		public static Color stdColRed = CommonTasks.ColorFromRGBA(255,0,0,255);
		public static Color stdCol = CommonTasks.ColorFromRGBA(255,255,255,255);
		public string textString;
		/// <summary>
		/// Registry of every instance constructed; it grows by one slot per construction and is
		/// walked by both device scripts.
		/// </summary>
		public static TextObject[] allTextObjects;
		public ColorValue color;
		/// <summary>
		/// Static width factor applied to every character in InitText; InitFont raises it to 0.85
		/// or 0.9 for the two data-file fonts, and that affects all instances.
		/// </summary>
		public static float compressFactor=0.6f;
		/// <summary>
		/// Dimensions of the fontIndexData grid that FindLetter searches: cells per row and number
		/// of rows.
		/// </summary>
		public static int lineMaxLen;
		public static int nLines;
		

		/// <summary>
		/// Screen offset passed to the effect, with camera shake added in UpdateEffect.
		/// </summary>
		public float offsetX;
		public float offsetY;
		/// <summary>
		/// Vertical scale of the text; the laid-out quads are one unit tall, so this is the text
		/// height.
		/// </summary>
		public float size;
		/// <summary>
		/// Total width of the laid-out string in line-height units, set by InitText; it stays 1
		/// until text is laid out.
		/// </summary>
		public float aspect=1.0f;
		public float sizeX
		{
			set
			{
				// Derives height from a desired width: with aspect 2.5 and GameSetup.aspect 1.25,
				// a width of 0.5 gives size 0.5/2.5*1.25 = 0.25.
				this.size = value/this.aspect*GameSetup.aspect;
			}
			get
			{
				return this.size*this.aspect/GameSetup.aspect;
			}
		}
		public float sizeY
		{
			set
			{
				this.size = value;
			}
			get
			{
				return this.size;
			}
		}
		// PosXCenter and PosYCenter (for centered writing)
		public float posXCenter
		{
			// Centres the text across a span of 1: with sizeX 0.4 it returns (1-0.4)/2 = 0.3.
			get
			{
				return (1-this.sizeX)/2;
			}
		}
		public float posYCenter
		{
			get
			{
				return (1-this.sizeY)/2;
			}
		}
		/// <summary>
		/// Guards FillVertexBuffer and the device scripts; only AllocateText sets it.
		/// </summary>
		public bool isTextAllocated=false;
		/// <summary>
		/// Set by InitFont and read by the constructor to choose texture files, so InitFont has to
		/// run before instances are built.
		/// </summary>
		public static FontType fontType;
		/// <summary>
		/// Registers the instance, selects a vertex format of position plus texture coordinate, and
		/// picks the glyph texture and a second normal-map texture for the current font; the
		/// geometry arrays stay null until AllocateText.
		/// </summary>
		public TextObject()
		{
			this.isShouldBeDynamic = true;
			if (TextObject.allTextObjects==null)
				TextObject.allTextObjects = new TextObject[0];

			// Copies the registry into an array one longer and appends this instance; nothing in
			// this class removes entries.
			TextObject[] newList = new TextObject[TextObject.allTextObjects.Length+1];
			for (int k=0; k<TextObject.allTextObjects.Length;k++)
			{
				newList[k] = TextObject.allTextObjects[k];
			}
			newList[TextObject.allTextObjects.Length] = this;
			TextObject.allTextObjects = newList;
			this.vertexType = typeof(UserVertexFormats.PTvertex);
			this.vertexFormat = UserVertexFormats.PTvertex.FVF;
			this.elements = UserVertexFormats.PTvertex.elements;
			this.vertexSizePerVertex = UserVertexFormats.PTvertex.sizePerVert;
			this.effectFilename = "fonttech.fx";
			this.textureFilenames = new string[2];
			this.textures = new Texture[2];

			// If fontType is still 0, no case matches and both texture filenames stay null.
			switch(fontType)
			{
				case FontType.futurelook:
				{
					this.textureFilenames[0] = "font/neuropol.png";
					this.textureFilenames[1] = "font/neuropolNM.png";
				}break;
				case FontType.strict:
				{
					this.textureFilenames[0] = "font/agency.png";
					this.textureFilenames[1] = "font/agencyNM.png";
				}break;
				case FontType.glansig:
				{
					this.textureFilenames[0] = "font/glansig.png";
					this.textureFilenames[1] = "font/glansigNM.jpg";
				}break;
				case FontType.rough:
				{
					this.textureFilenames[0] = "font/rough.png";
					this.textureFilenames[1] = "font/roughNM.jpg";
				}break;
			}

			// White material with specular sharpness 16; the text colour itself reaches the shader
			// through colorMod.
			this.material = new Microsoft.DirectX.Direct3D.Material();
			this.material.AmbientColor = new ColorValue(1f,1f,1f);
			this.material.DiffuseColor = new ColorValue(1f,1f,1f);
			this.material.SpecularColor = new ColorValue(1f,1f,1f);
			this.material.SpecularSharpness = 16f;
			this.isVisible = true;
		}
		/// <summary>
		/// Sizes the arrays and counts for the given capacity: 10 characters give 40 vertices, 20
		/// triangles and 60 indices. Indices are stored as shorts, so vertex numbers have to stay
		/// within the short range.
		/// </summary>
		public void AllocateText(int numChars)
		{
			this.isTextAllocated = true;
			this.maxNumChars = numChars;
			this.vertexCount = numChars*4;
			this.triangleCount = numChars*2;
			this.indicesCount = numChars*6;
			this.pos = new Vector2[4*numChars];
			this.tex = new Vector2[4*numChars];
			this.ind = new short[6*numChars];
		}

		/// <summary>
		/// Allocates before creating the vertex buffer so the counts describe the full capacity
		/// when the buffer is made; the text remains empty until SetText.
		/// </summary>
		public static TextObject CreateTextObject(Device dev,int numChars)
		{
			TextObject to = new TextObject();
			to.AllocateText(numChars);
			to.CreateEffect(dev);
			to.CreateVertexBuffer(dev);
			to.LoadTexture(dev);
			return to;
		}

		/// <summary>
		/// fontIndexData[column,row] holds the character in each cell;
		/// fontTexData[column,row,corner] holds its four texture coordinates in the order top-left,
		/// top-right, bottom-left, bottom-right.
		/// </summary>
		private static char[,] fontIndexData;
		private static Vector2[,,] fontTexData;

		//****
		public static void ResetDeviceScript()
		{
			// Rewrites the device buffers of every allocated instance from its cached arrays
			// without re-running InitText, so each shows whatever text was last laid out.
			for (int i=0;i<TextObject.allTextObjects.Length;i++)
			{
				if (TextObject.allTextObjects[i]!=null) 
				{
					if (TextObject.allTextObjects[i].isTextAllocated)
					{
						TextObject.allTextObjects[i].FillVertexBuffer();
					}
				}//if
			}//for
		}//resetdevicescript
		//****


		//****
		public void SetText(string txt)
		{
			// Layout must precede the upload; calling InitText alone leaves the device buffers
			// holding the previous text.
			this.InitText(txt);
			this.FillVertexBuffer();
		}
		//****

		//****
		public static void InitFont(FontType font)
		{
			// Builds the static tables for one font. The two grid fonts use hard-coded pixel
			// edges, while the other two read glyph rectangles from a data file under the texture
			// path. Textures are chosen per instance in the constructor, so instances built before
			// a font change keep their old textures but use the new tables.
			fontType = font;
			// Scratch space for the data-file fonts: up to 1000 glyph records with four corners
			// each.
			string[] symb = new string[1000];
			int[,] posx = new int[1000,4];
			int[,] posy = new int[1000,4];
			int count = 0;

			int[] posYarr;
			int[,] posXarr;
			int i,j;
			string[] texStrEl;
			string[] texStrData;
			switch(font)
			{
				case FontType.futurelook:
				{
					// Four rows of 26 cells; shorter rows leave their trailing cells at the
					// default char.
					fontIndexData = new char[26,4];
					lineMaxLen = 26;
					nLines = 4;
					string stringl = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
					for (i=0; i<stringl.Length; i++)
						fontIndexData[i, 0] = stringl[i];
					string strings = "abcdefghijklmnopqrstuvwxyz";
					for (i=0; i<strings.Length; i++)
						fontIndexData[i, 1] = strings[i];
					string stringn = "0123456789";
					for (i=0; i<stringn.Length; i++)
						fontIndexData[i, 2] = stringn[i];
					string stringt = ".,+-?()&#!:<>";
					for (i=0; i<stringt.Length; i++)
						fontIndexData[i, 3] = stringt[i];


					// posYarr holds row edges on a 0 to 100 scale and posXarr the left edge of
					// each glyph in pixels across a width of 512, the right edge being the next
					// entry. Cells not listed keep 512, so the glyph after a row's last listed
					// edge ends at u = 1.
					fontTexData = new Vector2[28,4,4];
					posYarr = new int[5] {0,25,53,75,100};
					posXarr = new int[28,4];
					for(i=0;i<28;i++)
						for (j=0;j<4;j++)
							posXarr[i, j] = 512;
					i = 0; j=0;
					posXarr[i++,j]=0;
					posXarr[i++,j]=23;
					posXarr[i++,j]=44;
					posXarr[i++,j]=63;    
					posXarr[i++,j]=85;
					posXarr[i++,j]=103;    
					posXarr[i++,j]=122;
					posXarr[i++,j]=143;    
					posXarr[i++,j]=164;
					posXarr[i++,j]=169;    
					posXarr[i++,j]=178;
					posXarr[i++,j]=196;
					posXarr[i++,j]=215;    
					posXarr[i++,j]=243;
					posXarr[i++,j]=263;
					posXarr[i++,j]=284;    
					posXarr[i++,j]=305;
					posXarr[i++,j]=326;    
					posXarr[i++,j]=346;
					posXarr[i++,j]=364;
					posXarr[i++,j]=382;    
					posXarr[i++,j]=403;
					posXarr[i++,j]=424;
					posXarr[i++,j]=453;    
					posXarr[i++,j]=473;
					posXarr[i++,j]=492;    
					posXarr[i++,j]=512;
					i = 0; j++;
					posXarr[i++,j]=0;
					posXarr[i++,j]=20;    
					posXarr[i++,j]=39;
					posXarr[i++,j]=58;    
					posXarr[i++,j]=76;
					posXarr[i++,j]=95;    
					posXarr[i++,j]=105;
					posXarr[i++,j]=123;    
					posXarr[i++,j]=141;
					posXarr[i++,j]=146;    
					posXarr[i++,j]=154;
					posXarr[i++,j]=169;
					posXarr[i++,j]=175;    
					posXarr[i++,j]=199;
					posXarr[i++,j]=218;
					posXarr[i++,j]=236;    
					posXarr[i++,j]=254;
					posXarr[i++,j]=272;    
					posXarr[i++,j]=282;
					posXarr[i++,j]=299;
					posXarr[i++,j]=311;    
					posXarr[i++,j]=329;
					posXarr[i++,j]=347;
					posXarr[i++,j]=373;    
					posXarr[i++,j]=391;
					posXarr[i++,j]=411;    
					posXarr[i++,j]=427;
					i = 0; j++;
					posXarr[i++,j]=0;
					posXarr[i++,j]=22;    
					posXarr[i++,j]=27;
					posXarr[i++,j]=48;    
					posXarr[i++,j]=69;
					posXarr[i++,j]=91;    
					posXarr[i++,j]=112;
					posXarr[i++,j]=134;    
					posXarr[i++,j]=155;
					posXarr[i++,j]=176;    
					posXarr[i++,j]=197;
					i = 0; j++;
					posXarr[i++,j]=0;
					posXarr[i++,j]=5;    
					posXarr[i++,j]=8;
					posXarr[i++,j]=29;    
					posXarr[i++,j]=41;
					posXarr[i++,j]=56;    
					posXarr[i++,j]=63;
					posXarr[i++,j]=69;    
					posXarr[i++,j]=91;
					posXarr[i++,j]=110;    
					posXarr[i++,j]=115;
					posXarr[i++,j]=119;    
					posXarr[i++,j]=132;
					posXarr[i++,j]=146;    

					// Now fill the texture coordinates in
					for (i = 0; i < 26; i++)
						for (j = 0; j < 4; j++)
						{
							// For row 2, v runs from 53/100 = 0.53 to 75/100 = 0.75; u is the
							// pixel edge divided by 512.
							fontTexData[i, j, 0] = new Vector2((float)posXarr[i, j] / 512, 
								(float)posYarr[j] / 100);
							fontTexData[i, j, 1] = new Vector2((float)posXarr[i + 1, j] / 512,
								(float)posYarr[j] / 100);
							fontTexData[i, j, 2] = new Vector2((float)posXarr[i, j] / 512,
								(float)posYarr[j + 1] / 100);
							fontTexData[i, j, 3] = new Vector2((float)posXarr[i + 1, j] / 512,
								(float)posYarr[j + 1] / 100);
						}
				}break;
				case FontType.strict:
				{
					string[] masterString = new string[7];
					// UPPERCASE LETTERS, LOWERCASE LETTERS, DIGITS, 
					// SPECIAL 1 SPECIAL 2: ESCAPE PATH
					masterString[0] = "ABCDEFGHIJKLM";
					masterString[1] = "NOPQRSTUVWXY";
					masterString[2] = "Zabcdefghijklmn";
					masterString[3] = "opqrstuvwxyz01";
					masterString[4] = "23456789!\"#%";
					masterString[5] = "&/()=?+-.,;:<>*";
					masterString[6] = "@${[]}´\\~_§¤|";
					// lineMaxLen becomes the longest row's length so every row fits the grid;
					// shorter rows leave trailing cells at the default char.
					lineMaxLen = 0;
					nLines = masterString.Length;
					for(j=0; j<masterString.Length;j++)
						if(masterString[j].Length > lineMaxLen)
							lineMaxLen = masterString[j].Length;
					fontIndexData = new char[lineMaxLen, masterString.Length];
					for(j=0; j<masterString.Length; j++)
					{
						string tempstr = masterString[j];
						for (i = 0; i < masterString[j].Length; i++)
							fontIndexData[i, j] = tempstr[i];
					}
					fontTexData = new Vector2[lineMaxLen+1,masterString.Length,4];
					// posYarr is offset from the top
					posYarr = new int[masterString.Length+1];
					posYarr[0]=0;
					// Integer division gives equal bands: 512/7 = 73, 512*2/7 = 146, and the last
					// edge is 511, so v stays just under 1 after dividing by 512.
					posYarr[1]=512/7;
					posYarr[2]=512*2/7;
					posYarr[3]=512*3/7;
					posYarr[4]=512*4/7;
					posYarr[5]=512*5/7;
					posYarr[6]=512*6/7;
					posYarr[7]=511;
					posXarr = new int[lineMaxLen+1,masterString.Length];
					for(i=0;i<lineMaxLen + 1;i++)
						for (j=0;j<masterString.Length;j++)
							posXarr[i, j] = 512;
					i = 0; j=0;
					posXarr[i++,j]=0; 
					posXarr[i++,j]=41; 
					posXarr[i++,j]=81;
					posXarr[i++,j]=124;
					posXarr[i++,j]=165; 
					posXarr[i++,j]=201;
					posXarr[i++,j]=237;
					posXarr[i++,j]=278;
					posXarr[i++,j]=321;
					posXarr[i++,j]=344;
					posXarr[i++,j]=384;
					posXarr[i++,j]=423;
					posXarr[i++,j]=458;
					posXarr[i++,j]=507;
					i = 0; j++;
					posXarr[i++,j]=0;
					posXarr[i++,j]=42; 
					posXarr[i++,j]=84;
					posXarr[i++,j]=124;
					posXarr[i++,j]=168; 
					posXarr[i++,j]=209;
					posXarr[i++,j]=248;
					posXarr[i++,j]=286;
					posXarr[i++,j]=326;
					posXarr[i++,j]=366;
					posXarr[i++,j]=421;
					posXarr[i++,j]=460;
					posXarr[i++,j]=503;
					i = 0; j++;
					posXarr[i++,j]=0;
					posXarr[i++,j]=35; 
					posXarr[i++,j]=71;
					posXarr[i++,j]=111;
					posXarr[i++,j]=147; 
					posXarr[i++,j]=183;
					posXarr[i++,j]=219;
					posXarr[i++,j]=248;
					posXarr[i++,j]=286;
					posXarr[i++,j]=324;
					posXarr[i++,j]=341;
					posXarr[i++,j]=368;
					posXarr[i++,j]=404;
					posXarr[i++,j]=427;
					posXarr[i++,j]=480;
					posXarr[i++,j]=512;
					i = 0; j++;
					posXarr[i++,j]=0;
					posXarr[i++,j]=36; 
					posXarr[i++,j]=73;
					posXarr[i++,j]=112;
					posXarr[i++,j]=146; 
					posXarr[i++,j]=180;
					posXarr[i++,j]=211;
					posXarr[i++,j]=246;
					posXarr[i++,j]=282;
					posXarr[i++,j]=331;
					posXarr[i++,j]=365;
					posXarr[i++,j]=403;
					posXarr[i++,j]=437;
					posXarr[i++,j]=477;
					posXarr[i++,j]=503;
					i = 0; j++;
					posXarr[i++,j]=0;
					posXarr[i++,j]=38; 
					posXarr[i++,j]=78;
					posXarr[i++,j]=121;
					posXarr[i++,j]=162; 
					posXarr[i++,j]=201;
					posXarr[i++,j]=242;
					posXarr[i++,j]=284;
					posXarr[i++,j]=324;
					posXarr[i++,j]=348;
					posXarr[i++,j]=378;
					posXarr[i++,j]=427;
					posXarr[i++,j]=481;
					i = 0; j++;
					posXarr[i++,j]=0;
					posXarr[i++,j]=39; 
					posXarr[i++,j]=81;
					posXarr[i++,j]=112;
					posXarr[i++,j]=142; 
					posXarr[i++,j]=183;
					posXarr[i++,j]=222;
					posXarr[i++,j]=264;
					posXarr[i++,j]=296;
					posXarr[i++,j]=317;
					posXarr[i++,j]=339;
					posXarr[i++,j]=361;
					posXarr[i++,j]=382;
					posXarr[i++,j]=417;
					posXarr[i++,j]=451;
					posXarr[i++,j]=488;
					i = 0; j++;
					posXarr[i++,j]=0;
					posXarr[i++,j]=48; 
					posXarr[i++,j]=87;
					posXarr[i++,j]=125;
					posXarr[i++,j]=153; 
					posXarr[i++,j]=183;
					posXarr[i++,j]=220;
					posXarr[i++,j]=255;
					posXarr[i++,j]=297;
					posXarr[i++,j]=337;
					posXarr[i++,j]=378;
					posXarr[i++,j]=420;
					posXarr[i++,j]=469;
					posXarr[i++,j]=497;

					// Now fill the texture coordinates in
					float numPixOffset = 6;
					// The left edge moves left by 6 pixels per column index and the right edge by
					// 6 more; at column 2 the left shifts 12 pixels and the right 18, narrowing
					// the cell by 6.
					for (i = 0; i < lineMaxLen; i++)
						for (j = 0; j < masterString.Length; j++)
						{
							fontTexData[i, j, 0] = new Vector2((float)(posXarr[i, j]-numPixOffset*i) / 512, 
								(float)posYarr[j] / 512);
							fontTexData[i, j, 1] = new Vector2((float)(posXarr[i + 1, j]-numPixOffset*i-6) / 512,
								(float)posYarr[j] / 512);
							fontTexData[i, j, 2] = new Vector2((float)(posXarr[i, j]-numPixOffset*i) / 512,
								(float)posYarr[j+1] / 512);
							fontTexData[i, j, 3] = new Vector2((float)(posXarr[i + 1, j]-numPixOffset*i-6) / 512,
								(float)posYarr[j + 1] / 512);
						}
				}break;
				case FontType.glansig:
				{
					// Raises the static width factor for this font before its tables are built.
					compressFactor = 0.85f;
					string[] masterString = new string[1];
					// The file holds a header line, then for each glyph a line whose first
					// character is the glyph, followed by four lines of x,y pixel coordinates for
					// the corners in fontTexData's corner order.
					using (StreamReader sr = 
							   new StreamReader(GameSetup.executablePath + "/" 
							   + GameSetup.texturePath + "/font/glansigData.dat")) 
					{
						string line = sr.ReadLine(); // header row
						count = 0;
						while ((line = sr.ReadLine()) != null) 
						{
							texStrEl = new string[2] {line[0].ToString(), 
														 line.Substring(3, line.Length-3)};
							symb[count] = texStrEl[0];
							for (i=0; i<4; i++)
							{
								line = sr.ReadLine();
								// A split limit of two keeps any further commas in the y field,
								// which int.Parse then receives.
								texStrData = line.Split(new char[] {','}, 2);
								posx[count, i] = int.Parse(texStrData[0]);
								posy[count, i] = int.Parse(texStrData[1]);
							}
							count++;
						}
					}
					masterString[0] = "";
					// All glyphs go into a single row, so FindLetter searches one line of count
					// cells, and a repeated symbol resolves to its first occurrence.
					fontIndexData = new char[count, 1];
					for (i=0; i<count; i++)
					{
						masterString[0] += symb[i];
						fontIndexData[i,0] = symb[i][0];
					}
					lineMaxLen = count;
					nLines = masterString.Length;

					// Now fill the texture coordinates in
					fontTexData = new Vector2[lineMaxLen + 1, masterString.Length, 4];
					// Coordinates are divided by 1024, so a corner at pixel x = 512 maps to u =
					// 0.5.
					for (i = 0; i < lineMaxLen; i++)
						for (j = 0; j < masterString.Length; j++)
						{
							fontTexData[i, j, 0] = new Vector2((float)posx[i,0]/1024, 
								(float)posy[i,0] / 1024);
							fontTexData[i, j, 1] = new Vector2((float)posx[i,1]/1024,
								(float)posy[i,1] / 1024);
							fontTexData[i, j, 2] = new Vector2((float)posx[i,2]/1024,
								(float)posy[i,2] / 1024);
							fontTexData[i, j, 3] = new Vector2((float)posx[i,3]/1024,
								(float)posy[i,3] / 1024);
						}
				}break;
				// Same file format and single-row table layout as the previous case, with its own
				// data file and width factor.
				case FontType.rough:
				{
					compressFactor = 0.9f;
					string[] masterString = new string[1];
					using (StreamReader sr = 
							   new StreamReader(GameSetup.executablePath + "/" 
							   + GameSetup.texturePath + "/font/roughData.dat")) 
					{
						string line = sr.ReadLine(); // header row
						count = 0;
						while ((line = sr.ReadLine()) != null) 
						{
							texStrEl = new string[2] {line[0].ToString(), 
														 line.Substring(3, line.Length-3)};
							symb[count] = texStrEl[0];
							for (i=0; i<4; i++)
							{
								line = sr.ReadLine();
								texStrData = line.Split(new char[] {','}, 2);
								posx[count, i] = int.Parse(texStrData[0]);
								posy[count, i] = int.Parse(texStrData[1]);
							}
							count++;
						}
					}
					masterString[0] = "";
					fontIndexData = new char[count, 1];
					for (i=0; i<count; i++)
					{
						masterString[0] += symb[i];
						fontIndexData[i,0] = symb[i][0];
					}
					lineMaxLen = count;
					nLines = masterString.Length;
					
					// Now fill the texture coordinates in
					fontTexData = new Vector2[lineMaxLen + 1, masterString.Length, 4];
					for (i = 0; i < lineMaxLen; i++)
						for (j = 0; j < masterString.Length; j++)
						{
							fontTexData[i, j, 0] = new Vector2((float)posx[i,0]/1024, 
								(float)posy[i,0] / 1024);
							fontTexData[i, j, 1] = new Vector2((float)posx[i,1]/1024,
								(float)posy[i,1] / 1024);
							fontTexData[i, j, 2] = new Vector2((float)posx[i,2]/1024,
								(float)posy[i,2] / 1024);
							fontTexData[i, j, 3] = new Vector2((float)posx[i,3]/1024,
								(float)posy[i,3] / 1024);
						}
				}break;
			}//switch
		}
		//****

		//****
		public static bool FindLetter(char chr, out int letter, out int typ)
		{
			// Searches row by row, and within a row column by column; the first matching cell
			// wins. On no match both outputs are 0 and it returns false.
			letter = 0;
			typ = 0;
			for (int j=0; j<nLines; j++)
			{
				for (int i=0; i<lineMaxLen; i++)
				{
					if (chr==fontIndexData[i,j])
					{
						letter = i;
						typ = j;
						return true;
					}//if
				}//for
			}//for
			return false;
		}//findletter
		//****

		//****
		public void InitText(string textstr)
		{
			// Needs AllocateText and InitFont to have run. Characters past maxNumChars are left
			// out of the geometry, but textString keeps the whole string.
			this.textString = textstr;
			int len = textstr.Length;
			// cut off too long lines
			len = System.Math.Min(this.maxNumChars, len);

			int ctFour, ctVert; // counters
			float position;

			// Initialize counters
			ctFour = 0; ctVert = 0;
			position = 0;

			for (int i=0; i<len;i++)
			{
				int letter, typ;
				float charWidth;
				float charHeight;
				//Find desired letter
				if (FindLetter(textstr[i], out letter, out typ))
				{

					// Calculate sizes
					charWidth = (fontTexData[letter, typ, 1].X-fontTexData[letter, typ, 0].X)*512;
					// The glyph's texture width, scaled to pixels of a 512-wide texture, becomes a
					// quad width: 36.5 pixels with compressFactor 0.6 give 36.5/73*0.6 = 0.3 line
					// heights.
					charHeight = charWidth/73*compressFactor;

					// Pos Vectors
					this.pos[ctFour] = new Vector2(position, 0);
					// Corners are ctFour at (position,0), +1 at top right, +2 at (position,1) and
					// +3 at bottom right; the two triangles are (0,3,2) and (0,1,3) relative to
					// ctFour.
					this.pos[ctFour+1] = new Vector2(position + charHeight, 0);
					this.pos[ctFour+2] = new Vector2(position, 1);
					this.pos[ctFour+3] = new Vector2(position + charHeight, 1);

					// Texture Vectors
					for (int j=0; j<4;j++)
						this.tex[ctFour + j] = fontTexData[letter, typ, j];

					//index data
					this.ind[ctVert++] = (short)ctFour;
					this.ind[ctVert++] = (short)(ctFour + 3);
					this.ind[ctVert++] = (short)(ctFour + 2);
					this.ind[ctVert++] = (short)ctFour;
					this.ind[ctVert++] = (short)(ctFour + 1);
					this.ind[ctVert++] = (short)(ctFour + 3);

					ctFour += 4;
					position += charHeight;
				}//if it's a valid char
				else
				{
					// A character the font lacks still takes a slot: a blank 0.2*compressFactor
					// wide (0.12 at 0.6), sampling the last 1 percent corner of the texture, so
					// the quad count keeps equal to the string length that
					// SetVertexCountToTextString assumes.
					charHeight = 0.2f*compressFactor;
					// Pos Vectors
					this.pos[ctFour] = new Vector2(position, 0);
					this.pos[ctFour+1] = new Vector2(position + charHeight, 0);
					this.pos[ctFour+2] = new Vector2(position, 1);
					this.pos[ctFour+3] = new Vector2(position + charHeight, 1);

					// Texture Vectors
					this.tex[ctFour] = new Vector2(0.99F, 0.99f);
					this.tex[ctFour+1] = new Vector2(1, 0.99f);
					this.tex[ctFour+2] = new Vector2(0.99f, 1);
					this.tex[ctFour+3] = new Vector2(1, 1);

					//index data
					this.ind[ctVert++] = (short)ctFour;
					this.ind[ctVert++] = (short)(ctFour + 3);
					this.ind[ctVert++] = (short)(ctFour + 2);
					this.ind[ctVert++] = (short)ctFour;
					this.ind[ctVert++] = (short)(ctFour + 1);
					this.ind[ctVert++] = (short)(ctFour + 3);

					ctFour += 4;
					position += charHeight;
				}//else
			}//for
			// The total advance becomes aspect, which sizeX uses to convert between width and
			// height.
			this.aspect = position;
			// Set counts again
			this.vertexCount = len*4;
			this.triangleCount = len*2;
			this.indicesCount = len*6;
		} //inittext
		//****

		//****
		public void SetOffset(float x, float y)
		{
			this.offsetX = x;
			this.offsetY = y;
		}
		//****

		//****
		public void SetColor(Color color)
		{
			this.color = ColorValue.FromColor(color);
		}
		//****

		//****
		public void SetColor(ColorValue colv)
		{
			this.color = colv;
		}
		//****

		//****
		public void SetSize(float size)
		{
			this.size = size;
		}
		//****

		//****
		public void SetAll(float xpos, float ypos, Color col, float sizeArg)
		{
			this.SetOffset(xpos, ypos);
			this.SetColor(col);
			this.SetSize(sizeArg);
		}
		//****

		//****
		public void SetAll(float xpos, float ypos, ColorValue colv, float sizeArg)
		{
			this.SetOffset(xpos, ypos);
			this.color = colv;
			this.SetSize(sizeArg);
		}
		//****

		//****
		public void FillVertexBuffer()
		{
			// Copies the cached arrays for the current counts into the locked buffers, with z
			// fixed at 0; an instance that was never allocated returns at once.
			if(!this.isTextAllocated) 
				return;
			UserVertexFormats.PTvertex[] verts =
				(UserVertexFormats.PTvertex[])this.vertexBuffer.Lock(0, 0);
			// The mismatch is only reported when GameSetup.DEBUG is set; the copy below runs
			// either way.
			if (this.vertexCount>verts.Length ||  this.indicesCount > verts.Length/4*6)
			{
				if (GameSetup.DEBUG) MessageBox.Show("Wrong length of textobject buffer");
			}
			for (int i=0;i<this.vertexCount;i++)
			{
				verts[i].position = new Vector3(this.pos[i].X, this.pos[i].Y, 0);
				verts[i].tex0 = this.tex[i];
			}

			// Unlock vertex buffer
			this.vertexBuffer.Unlock();

			// Lock index buffer and write to it
			GraphicsStream stm = this.indexBuffer.Lock(0, 0, 0);

			// Iterate through all indices

			for (int i=0;i<this.indicesCount;i++)
			{
				// Each index goes out as a 16-bit value in the order InitText produced.
				stm.Write(this.ind[i]);
			}
			this.indexBuffer.Unlock();
		}

		//****
		public void DrawText(float xpos,float ypos,Color color,float size, bool isCurrent, 
			Camera camera, LightProperties light, Counter counter, Device dev)
		{
			// Fading is off on this path; alpha comes from the colour's A byte, so A = 128 gives
			// 128/255, about 0.502. Parameters are committed before drawing so this call's values
			// are the ones used.
			this.SetAll(xpos, ypos, color, size);
			this.UpdateEffect(false, isCurrent, ((float)color.A)/255, camera, light, counter);
			this.effect.CommitChanges();
			this.DrawPrimitives(dev, counter);
		}
		//****

		//****
		public void DrawText(float xpos,float ypos,ColorValue colorValue,float size, bool isCurrent, 
			Camera camera, LightProperties light, Counter counter, Device dev)
		{
			// Same sequence as the Color overload, taking alpha directly from the ColorValue.
			this.SetAll(xpos, ypos, colorValue, size);
			this.UpdateEffect(false, isCurrent, colorValue.Alpha, camera, light, counter);
			this.effect.CommitChanges();
			this.DrawPrimitives(dev, counter);
		}
		//****

		//****
		public override void UpdateEffect(Camera camera, LightProperties light,
			Counter counter)
		{
			// Pass texture
			try 
			{
				// This overload sends the colour as stored and fixed fade limits of -1, 2 and
				// 0.05. Any exception while setting parameters is caught, and the settings after
				// it are skipped for that call.
				this.effect.SetValue("tex0", this.textures[0]); 
				this.effect.SetValue("normalMap", this.textures[1]);
				// Scales camera shake by the window diagonal relative to 1024x768: at 1024x768 the
				// factor is sqrt(2), about 1.414, and at 2048x1536 about 2.83.
				float AR = FMath.Sqrt(FMath.Sq(GameSetup.windowSizeX/1024.0f)
					+FMath.Sq(GameSetup.windowSizeY/768.0f));
				this.effect.SetValue("offsetX", this.offsetX + 
					(camera.quakeBX + camera.shakePosX)*AR);
				this.effect.SetValue("offsetY", this.offsetY + 
					(camera.quakeBY + camera.shakePosY)*AR);
				this.effect.SetValue("size", this.size);
				this.effect.SetValue("aspect", GameSetup.aspect);
				this.effect.SetValue("colorMod", this.color);
				
				this.effect.SetValue("fadeAwayTop", (float)-1);
				this.effect.SetValue("fadeAwayBottom", (float)2);
				this.effect.SetValue("fadeAwayDY", (float)0.05);
				
				
				this.effect.SetValue("sLight", TextObject.specularColor);
				this.effect.SetValue("dLight", TextObject.diffuseColor);
				this.effect.SetValue("sLightPower", 16f);
				this.effect.SetValue("eyePos", new Vector4(0, 0, -1, 0));
				// The angle timeSecs/2 makes the light circle with a period of 4π, about 12.6
				// seconds; the fixed z of 3 dominates the length, and Normalize yields a unit
				// vector before it is widened to four components.
				Vector3 lightDirNTTskewed = new Vector3(FMath.Cos(counter.timeSecs/2) + 0.9f,
					FMath.Sin(counter.timeSecs/2) - 0.5f, 3.0f);
				lightDirNTTskewed.Normalize();
				this.effect.SetValue("lightDirT", FMath.Vector3To4Vec(lightDirNTTskewed));
			}
			catch (Exception) { }
		}
		//****

		//****
		public void UpdateEffect(bool isFade, bool isCurrent, float alpha, 
			Camera camera, LightProperties light, Counter counter)
		{
			// Pass texture
			try 
			{
				this.effect.SetValue("tex0", this.textures[0]); 
				this.effect.SetValue("normalMap", this.textures[1]);
				float AR = FMath.Sqrt(FMath.Sq(GameSetup.windowSizeX/1024.0f)
					+FMath.Sq(GameSetup.windowSizeY/768.0f));
				this.effect.SetValue("offsetX", this.offsetX + 
					(camera.quakeBX + camera.shakePosX)*AR);
				this.effect.SetValue("offsetY", this.offsetY + 
					(camera.quakeBY + camera.shakePosY)*AR);
				this.effect.SetValue("size", this.size);
				this.effect.SetValue("aspect", GameSetup.aspect);
				// Writes the alpha into this.color itself, so it persists on the instance for
				// later calls.
				this.color.Alpha = alpha;
				this.effect.SetValue("colorMod", this.color);
				float fadeAwayTop = -1, fadeAwayBottom = 2, fadeAwayDY = 0.05f;
				// With isFade set, the fade limits come from GameMenu's button fade values instead
				// of the defaults.
				if (isFade)
				{
					fadeAwayTop = GameMenu.buttonFadeTop;
					fadeAwayBottom = GameMenu.buttonFadeBot;
					fadeAwayDY = GameMenu.buttonFadeDy;
				}
				this.effect.SetValue("fadeAwayTop", fadeAwayTop);
				this.effect.SetValue("fadeAwayBottom", fadeAwayBottom);
				this.effect.SetValue("fadeAwayDY", fadeAwayDY);
				// Simulated light parameters for different kind of text items
				
				this.effect.SetValue("sLight", TextObject.specularColor);
				this.effect.SetValue("dLight", TextObject.diffuseColor);
				this.effect.SetValue("sLightPower", 16f);
				this.effect.SetValue("eyePos", new Vector4(0, 0, -1, 0));
				Vector3 lightDirNTTskewed = new Vector3(FMath.Cos(counter.timeSecs/2) + 0.9f,
					FMath.Sin(counter.timeSecs/2) - 0.5f, 3.0f);
				lightDirNTTskewed.Normalize();
				this.effect.SetValue("lightDirT", FMath.Vector3To4Vec(lightDirNTTskewed));
			}
			catch (Exception) { }
		}
		//****

		//*****
		public void SetVertexCountToMax()
		{
			// Counts for the full capacity, or zero when nothing has been allocated.
			int len = 0;
			if (this.isTextAllocated)
			{
				len = this.maxNumChars;
			}
			// Set counts again
			this.vertexCount = len*4;
			this.indicesCount = len*6;
			this.triangleCount = len*2;
		}
		//*****

		//*****
		public void SetVertexCountToTextString()
		{
			// Restores counts to the text length clipped to capacity, which matches InitText
			// because it emits one quad per character; a null textString gives zero.
			int len = 0;
			if (this.textString!=null)
			{
				len = this.textString.Length;
			}
			// cut off too long lines
			len = System.Math.Min(this.maxNumChars, len);
			// Set counts again
			this.vertexCount = len*4;
			this.indicesCount = len*6;
			this.triangleCount = len*2;
		}
		//*****


		public static void LostDeviceScript(Device device)
		{
			// For each allocated instance, recreates the vertex buffer while the counts are at
			// full capacity, then restores them to the text length and reloads texture and effect.
			// The new buffers get geometry only when FillVertexBuffer runs, as ResetDeviceScript
			// does.
			for (int i=0;i<TextObject.allTextObjects.Length;i++)
			{
				if (TextObject.allTextObjects[i]!=null) 
				{
					TextObject to = TextObject.allTextObjects[i];
					if (to.isTextAllocated)
					{
						to.SetVertexCountToMax();
						to.CreateVertexBuffer(device);
						to.SetVertexCountToTextString();
						to.LoadTexture(device);
						to.CreateEffect(device);
					}
				}//if
			}//for
		}//lostdevicescript
	}//class textobject
}//namespace
