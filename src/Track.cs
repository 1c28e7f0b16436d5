/*
 * Holds one level's record: its spot on the shared world map, the coaster and ground file names,
 * the level's world size, and running rpm and speed figures for the ball. Static helpers save and
 * load a count-prefixed list of levels followed by race areas in one binary file, build sample
 * levels laid out on a spiral, lift them onto the ground height, and find levels by index number
 * or name. Level2Map and Map2Level convert between level coordinates and the map area centred on
 * worldPos. Maintenance helpers rewrite every coaster file and offer to move coaster textures that
 * no coaster uses.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectSound;
using Microsoft.DirectX.DirectInput;

namespace RollinCoaster
{
	public class Track
	{
		/// <summary>
		/// The constructor replaces these starting sizes with 5000, 5000 and 500.
		/// </summary>
		public float worldXSize=8000;
		public float worldZSize=8000;
		public float worldHeight=900;
		/// <summary>
		/// Filled by UpdateMeans: the current value, a time-weighted mean whose existing weight is
		/// the matching MeanTime field, and the largest value seen.
		/// </summary>
		public double rpmTmp;
		public double rpmMeanTmp;
		public double rpmMeanTimeTmp;
		public double speedTmp;
		public double speedMeanTmp;
		public double speedMeanTimeTmp;
		public float rpmMaxTmp;
		public float speedMaxTmp;
		public string goldTimeAwardString;
		public string[] buttonFilenames;
		public string helpTexts;
		public string name;
		public string coasterFilename;
		public bool isRandom;
		public string groundFilename;
		/// <summary>
		/// indexNum identifies the level to player data and lookups; arrayIndexNum is the level's
		/// position in the saved array.
		/// </summary>
		public int indexNum;
		public int arrayIndexNum;
		public Vector3 worldPos;

		public Track() 
		{

			Random r= new Random();

			string[] namePost1 = {"Fast","High","Low","Wide","Wet","Icy","Old","New"};
			// Six of the nine entries are empty, so two names in three have no middle word, e.g.
			// "Wet road" next to "Icy megatrack".
			string[] namePost2 = {"","","","","","","mega","super","extra"};
			string[] namePost3 = {"coaster","road","track","path"};
			name=namePost1[r.Next(namePost1.Length)]+" "+namePost2[r.Next(namePost2.Length)]+namePost3[r.Next(namePost3.Length)];
			// Next(1,100000) gives 1 to 99999, so a new level never gets the -1 that RandomLevel
			// uses.
			indexNum=r.Next(1,100000);
			worldPos=new Vector3(128,50,128);
			isRandom=false;
			coasterFilename="";
			groundFilename="map3.png";
			worldXSize=5000;
			worldZSize=5000;
			worldHeight=500;
		}



		/// <summary>
		/// Copies the matching levels into an array sized for all of them, then trims it to the N
		/// found; the result keeps input order and is empty when nothing matches.
		/// </summary>
		public static Track[] GetLevelsOnCoarse(Track[] levels, string coarseName, PlayerData player)
		{
			int N=0;
			Track[] lvs=new Track[levels.Length];
			foreach (Track lvl in levels)
			{
				if (lvl.name==coarseName)
				{
					{
						lvs[N++]=lvl;
						
					}
				}
			}

			Track[] lvsOut=new Track[N];
			for (int i=0; i<N; i++)
				lvsOut[i]=lvs[i];
			return lvsOut;
		}

		/// <summary>
		/// Each coaster is read and written back to the same path, so every file is rewritten by
		/// Coaster.SaveToFile from what LoadFromFile read.
		/// </summary>
		public static void LoadAndSaveAllCoasters(Track[] lvls)
		{
			foreach (Track l in lvls)
			{
				Coaster c=new Coaster();
				c.LoadFromFile(GameSetup.executablePath+"/"+GameSetup.coasterPath+"/"+l.coasterFilename);
				
				c.SaveToFile(GameSetup.executablePath+"/"+GameSetup.coasterPath+"/"+l.coasterFilename);

			}
		}

		/// <summary>
		/// Compares base names only, taking the text after the last '/' and before the first '.',
		/// so "tex/coaster/rail.v2.png" counts as "rail" and any file named "rail.*" is treated as
		/// used.
		/// </summary>
		public static void DeleteAllNoneOccuringTextures(Track[] lvls)
		{
			string[] usedTextures=new string[0];
			bool wasInList;
			foreach (Track l in lvls)
			{
				Coaster c=new Coaster();
				c.LoadFromFile(GameSetup.executablePath+"/"+GameSetup.coasterPath+"/"+l.coasterFilename);

				foreach (Coaster.CoasterSegment cs in c.segments)
				{
					if (cs.textureFilenames!=null)
					foreach (string cst in cs.textureFilenames)
					{
						string[] st=cst.Split('/');
						string texName=st[st.Length-1];
						string[] st2=texName.Split('.');
						string texName2=st2[0];

						usedTextures=CommonTasks.AddUniqueToArray(usedTextures,texName2, out wasInList);
					}
				}

				foreach (Coaster.CoasterRailing cs in c.railingsT)
				{
					// Railing slots can be null and are skipped.
					if (cs==null) continue;

					string[] st=cs.textureFilename.Split('/');
					string texName=st[st.Length-1];
					string[] st2=texName.Split('.');
					string texName2=st2[0];

					usedTextures=CommonTasks.AddUniqueToArray(usedTextures,texName2, out wasInList);
				}
				

			}



			// Every file in the coaster texture folder is matched by the same base-name rule as
			// the collected names.
			DirectoryInfo dir=new DirectoryInfo(GameSetup.executablePath+"\\"+GameSetup.texturePath+"\\coaster");
			FileInfo[] files=dir.GetFiles();
			bool[] wasInList2=new bool[files.Length];
			for (int i=0; i<files.Length; i++)
			{
				string filename=files[i].Name;
				string[] st2=filename.Split('.');
				string texName2=st2[0];

				int indexNum;
				if (CommonTasks.IsIn(usedTextures,texName2,out indexNum))
				{
					wasInList2[i]=true;
				}
			}

			for (int i=0; i<files.Length; i++)
			{
				if (!wasInList2[i])
				{
					// Yes moves the file into the Unused subfolder, No leaves it, and Cancel stops
					// without asking about the remaining files.
					DialogResult res=MessageBox.Show(files[i].Name+"\n"+files[i].FullName+"\nFile isn't in used-list\nMove file?","\nMove "+files[i].Name+"?",MessageBoxButtons.YesNoCancel);
					if (res==DialogResult.Cancel) return;
					if (res==DialogResult.Yes)
					{
						
						files[i].MoveTo(files[i].DirectoryName+"\\Unused\\"+files[i].Name);
					}
				}
			}
			

		}
			

		/// <summary>
		/// File layout: level count, then per level the fields in the order below, then area count
		/// and the areas, each read by the RaceArea constructor with the loaded levels. It must
		/// match SaveLevelsToFile exactly.
		/// </summary>
		public static Track[] LoadLevelsFromFile(out RaceArea[] areas, string filename)
		{
			Track[] levels=null;
			areas=new RaceArea[0];

			FileStream fs=null;
			try
			{
				fs=new FileStream(filename,FileMode.Open,FileAccess.Read);
			}
			catch (Exception e)
			{
				MessageBox.Show("Unable to read coaster:"+filename+"\n"+e.Message);
				// If the file can't be opened, null is returned and areas is an empty array.
				return null;
			}
			BinaryReader bw=new BinaryReader(fs);

			try
			{

				int numL=bw.ReadInt32();
				levels=new Track[numL];

				for (int i=0; i<numL; i++)
				{
					levels[i]=new Track();

					// Overwritten by the value read from the file a few lines below.
					levels[i].arrayIndexNum=i;

					levels[i].name=bw.ReadString();
					levels[i].indexNum=bw.ReadInt32();
					levels[i].arrayIndexNum=bw.ReadInt32();
					
					levels[i].worldPos=CommonTasks.Vec3FromBinary(bw);
					
					levels[i].isRandom=bw.ReadBoolean();
					
					levels[i].coasterFilename=bw.ReadString();
					levels[i].groundFilename=bw.ReadString();
					levels[i].worldXSize=bw.ReadSingle();
					levels[i].worldZSize=bw.ReadSingle();
					levels[i].worldHeight=bw.ReadSingle();
					levels[i].helpTexts=bw.ReadString();
					levels[i].buttonFilenames=CommonTasks.StringArrayFromBinary(bw);
				}

				int numA=bw.ReadInt32();
				areas=new RaceArea[numA];

				for (int i=0; i<numA; i++)
				{
					areas[i]=new RaceArea(bw,levels);

				}

			}
			catch (EndOfStreamException e)
			{
				// A short file returns null; areas keeps whatever array had been allocated by
				// then.
				MessageBox.Show("Unable to read level data: "+e.Message);
				return null;
			}
			bw.Close();
			fs.Close();
			return levels;
		}

		public static void SaveLevelsToFile(Track[] levels, RaceArea[] areas, string filename)
		{

			// The old file is removed first so that FileMode.CreateNew does not fail on an
			// existing file.
			if (File.Exists(filename)) File.Delete(filename);

			FileStream fs;
			try 
			{
				fs=new FileStream(filename, FileMode.CreateNew);
			}
			catch (Exception e)
			{
				MessageBox.Show("Error while trying to create file: "+e.Message+"\nUnable to save coaster");
				return;
			}
			BinaryWriter bw=new BinaryWriter(fs);

			try
			{

				bw.Write(levels.Length);

				for (int i=0; i<levels.Length; i++)
				{
					
					bw.Write(levels[i].name);
					bw.Write(levels[i].indexNum);
					// The loop position is saved instead of arrayIndexNum, so after reloading
					// arrayIndexNum matches the array order.
					bw.Write(i);

					CommonTasks.WriteToBinary(levels[i].worldPos,bw);
					
					bw.Write(levels[i].isRandom);
					
					bw.Write(levels[i].coasterFilename);
					bw.Write(levels[i].groundFilename);
					

					bw.Write(levels[i].worldXSize);
					bw.Write(levels[i].worldZSize);
					bw.Write(levels[i].worldHeight);
					// A null help text is set to a space on the level object itself, and an empty
					// one is written as a space.
					if (levels[i].helpTexts==null) levels[i].helpTexts=" ";
					if (levels[i].helpTexts.Length==0) bw.Write(" "); else
						bw.Write(levels[i].helpTexts);

					CommonTasks.WriteToBinary(levels[i].buttonFilenames,bw);


				}

				bw.Write(areas.Length);

				for (int j=0; j<areas.Length; j++)
				{
					areas[j].SaveToFile(bw);
				}


				bw.Close();
				fs.Close();



			}
			catch (Exception e)
			{
				MessageBox.Show("Unable to save file: "+e.Message);
			}

		}


		/// <summary>
		/// Builds ten levels with coaster files "l0c1.coaster" to "l9c1.coaster" and random names
		/// and index numbers.
		/// </summary>
		public static Track[] SampleLevels(Random rand)
		{
			string[] namePost1 = {"Fast","High","Low","Wide","Wet","Icy","Old","New"};
			string[] namePost2 = {"","","","","","","mega","super","extra"};
			string[] namePost3 = {"coaster","road","track","path"};

			Track[] levels = new Track[10];
			
			for (int i=0; i<levels.Length; i++)
			{
				levels[i]=new Track();
				levels[i].arrayIndexNum=i;
				levels[i].coasterFilename="l"+i.ToString()+"c1.coaster";
				levels[i].name=namePost1[rand.Next(namePost1.Length)]+" "+namePost2[rand.Next(namePost2.Length)]+namePost3[rand.Next(namePost3.Length)];
				
				
				Vector3 wp= new Vector3();
				// The radius shrinks by 2.5 per level, from 125 down to 102.5 for i=9.
				float rad=125-2.5f*i;
				
				// The angle is i·4π/10, so the ten levels make two turns around (128,128); i=0
				// lands at (253,0,128) and i=1 at 72 degrees.
				float ang=FMath.PI*0.0f+((float)i)*FMath.PI*2f/((float)levels.Length)*2;
				
				wp.X=rad*FMath.Cos(ang)+128;
				wp.Y=0;
				wp.Z=rad*FMath.Sin(ang)+128;

				levels[i].worldPos=wp;
				
				levels[i].indexNum=rand.Next(1,100000);
			}
			return levels;
		}

		public static Track[] PlaceLevelsAtGround(Track[] levels, GroundMap groundMap)
		{
			for (int i=0; i<levels.Length; i++)
			{
				// The level sits 3 above the ground, but never lower than 1 above the water, so
				// points in water stay visible.
				levels[i].worldPos.Y=Math.Max(GameSetup.waterHeight+1,groundMap.Height(levels[i].worldPos.X,levels[i].worldPos.Z)+3);
			}
			return levels;
			
		}



		/// <summary>
		/// isRandom and the -1 index mark this generated level; coasterFilename stays the
		/// constructor's empty string.
		/// </summary>
		public static Track RandomLevel()
		{
			
			Track tmp=new Track();
			tmp.name="Free random level";
			tmp.indexNum=-1;
			tmp.worldPos=new Vector3(0,0,0);
			tmp.isRandom=true;
			tmp.groundFilename="map3.png";
			tmp.worldXSize=5000;
			tmp.worldZSize=5000;
			tmp.worldHeight=500;
			return tmp;
			

		}

		/// <summary>
		/// Is this level currently played
		/// </summary>
		/// <param name="player">player</param>
		/// <returns></returns>
		public bool IsCurrent(PlayerData player)
		{
			if (player.currentLevelIndex==this.indexNum) return true; else return false;

		}

		

		/// <summary>
		/// Falls back to the first level when none matches; an empty array throws.
		/// </summary>
		public static Track CurrentLevel(Track[] levels, PlayerData player)
		{
			foreach (Track l in levels)
			{
				if (l.IsCurrent(player)) return l;
			}
			return levels[0];
		}
		public static Track LevelFromIndexNum(Track[] levels, int indexNum)
		{
			foreach (Track l in levels)
			{
				if (l.indexNum==indexNum) return l;
			}
			return levels[0];
		}

		public bool IsIn(Track[] levels)
		{
			if (levels==null) return false;
			foreach (Track l in levels)
			{
				if (l.indexNum==this.indexNum) return true;
			}
			return false;
		}

		/// <summary>
		/// The map footprint spans 255/worldMapSizeFactor units centred on worldPos. Both X and Z
		/// are scaled by worldXSize, and the result holds map Z in its Y slot and the scaled height
		/// in its Z slot.
		/// </summary>
		public Vector3 Level2Map(Vector3 levelCoord)
		{
			
			Vector3 wp=worldPos;
			wp.X=wp.X-(255/GameSetup.worldMapSizeFactor/2);
			wp.Z=wp.Z-(255/GameSetup.worldMapSizeFactor/2);
			return new Vector3 ( wp.X+(levelCoord.X/worldXSize*255/GameSetup.worldMapSizeFactor), 
				wp.Z+(levelCoord.Z/worldXSize*255/GameSetup.worldMapSizeFactor), 
				levelCoord.Y/GameSetup.GetWorldHeight(worldXSize)*GameSetup.worldMapHeight );
				
		}
		/// <summary>
		/// Moves the map point to the footprint's corner and scales it back to level units; height
		/// is scaled by GetWorldHeight over worldMapHeight.
		/// </summary>
		public Vector3 Map2Level(Vector3 mapCoord)
		{
			Vector3 v= new Vector3();
			Vector3 wp=worldPos;
			wp.X=wp.X-(255/GameSetup.worldMapSizeFactor/2);
			wp.Z=wp.Z-(255/GameSetup.worldMapSizeFactor/2);

			v.X=(mapCoord.X-wp.X)*worldXSize/255*GameSetup.worldMapSizeFactor;
			v.Z=(mapCoord.Z-wp.Z)*worldZSize/255*GameSetup.worldMapSizeFactor;
			v.Y=mapCoord.Y*GameSetup.GetWorldHeight(worldXSize)/GameSetup.worldMapHeight;

			return v;
		}

		/// <summary>
		/// Returns the name of a level matching the player's current area unless it is "Race";
		/// otherwise returns "Laguna".
		/// </summary>
		public static string CurrentCoarse(Track[] levels, PlayerData player)
		{
			
			foreach (Track l in levels)
			{
				if (player.currentArea==l.name)
				{
					if (l.name!="Race") return l.name;
				}
			}
			return "Laguna";
		}
		/// <summary>
		/// A "Race" level reports the player's current area instead of its own name.
		/// </summary>
		public string CurrentCoarse(PlayerData player)
		{
			
			if (this.name!="Race") return this.name;
			return player.currentArea;
		}

		public bool CheckForEscapeIslandEvent(PlayerBall ball, Coaster coaster, LavaMap lava, Counter counter)
		{
			// for escapeflags eruption (level index 70640)
			if ((this.indexNum==70640)&(lava.lavaRaiseEventNr==0))
			{
				// coasterPosition times nSegments gives the ball's segment position; the event
				// fires from segment 153 onward, and only while lavaRaiseEventNr is still 0.
				if (ball.coasterPosition*coaster.nSegments>=153)
				{
					
					// begin lava raise event...
					return true;
				}
			}
			return false;
		}

		public void UpdateMeans(PlayerBall ball, float DT)
		{
			// Angular speed divided by π and scaled by 0.3.
			this.rpmTmp=(ball.move.angularVel.Length()/Math.PI*(0.3));
			// Weighted mean: a mean of 10 over 2 time units plus a value of 16 for DT 1 gives
			// (20+16)/3 = 12.
			this.rpmMeanTmp=(this.rpmMeanTmp*rpmMeanTimeTmp+rpmTmp*DT)/(rpmMeanTimeTmp+DT);
			if ((float)rpmTmp>rpmMaxTmp) rpmMaxTmp=(float) rpmTmp;

			this.speedTmp=ball.move.speed.Length();

			this.speedMeanTmp=(this.speedMeanTmp*speedMeanTimeTmp+speedTmp*DT)/(speedMeanTimeTmp+DT);
			if ((float)speedTmp>speedMaxTmp) speedMaxTmp=(float) speedTmp;


			
			
		}
	}
}
