/*
 * Draws a full-screen loading picture with small logos piling up over it, all through static state
 * shared by every method. InitGraphics must run first: it loads and sizes the base picture, its
 * overlay and two logo sets, and clears the list of placed logos. Each DrawScreen call with isAdd
 * set picks one more logo and a random spot, plays a short sound, then redraws the base picture
 * and every placed logo at opacity alphaFac. The fade methods loop DrawScreen while moving
 * alphaFac between 0 and 1, and the last three methods rebuild textures, buffers and effects for
 * every logo held here.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
	public static class LoadingScreen
	{

		// Loading screen stuffs
		// boolean stuffs
		public static bool isStartup		= true;
		/// <summary>
		/// Index of the next picture ChangeBaseLogo loads, wrapped back to 0 past the end of its
		/// list.
		/// </summary>
		public static int baseLogoCounter	= 0;
		/// <summary>
		/// Set true by DrawScreenFadeUp and false at the end of DrawScreenFadeAway.
		/// </summary>
		public static bool isShowing		= false;
		/// <summary>
		/// While true, the help text is drawn at full opacity even as the logos fade out.
		/// </summary>
		public static bool isFadeAway	= false;
		public static bool isFadeUp		= true;
		public static bool isDrawHelp		= false;

		//Values
		public static float alphaFac = 1.0f;

		// Others
		public static Random rand;
		/// <summary>
		/// Count of logos placed so far, and the number DrawScreen draws.
		/// </summary>
		public static int	addedNum = 0;
		/// <summary>
		/// Entry i holds the logo index of the i-th placed logo, into moreStartLogos or moreLogos
		/// depending on isStartup; moreLogoPos[i] holds its position.
		/// </summary>
		public static int[] addedList = new int[100];
		public static bool isDrawLogo=true;
		public static Logo baseLogo, baseLogoAbove;
		public static Logo[] moreLogos;
		public static Logo[] moreStartLogos;
		public static Microsoft.DirectX.Vector2[] moreLogoPos;
		/// <summary>
		/// One flag per moreLogos entry; when set, DrawScreen swaps that logo's effect for its
		/// effectAdd before drawing.
		/// </summary>
		public static bool[] isAddLogo;
		
		public static void InitGraphics(Microsoft.DirectX.Direct3D.Device device)
		{
			alphaFac = 1;

			rand = new Random();
		
			// Base
			float scaleX=1.0f, scaleY=1.0f;
			// The base picture is shrunk so neither scale exceeds 1 while keeping its aspect, then
			// centred. The locals keep the total shrink factor for the other logos. Example:
			// scales 1.6 by 1.2 become 1.333 by 1 in the first step and 1 by 0.75 in the second,
			// giving offsets 0 and 0.125 and locals of 0.625 each.
			baseLogo = new Logo(0, 0, 1.0f, 1.0f, "misc/loadimg0.jpg");
			baseLogoAbove = new Logo(0, 0, 1.0f, 1.0f, "misc/loadimg0b.png");
			if (baseLogo.scaleY > 1.0f) 
			{
				scaleY = 1.0f/baseLogo.scaleY;
				scaleX*= scaleY;
				baseLogo.scaleX*= scaleX;
				baseLogo.scaleY*= scaleY;
				baseLogoAbove.scaleX*= scaleX;
				baseLogoAbove.scaleY*= scaleY;
			}
			if (baseLogo.scaleX > 1.0f) 
			{
				scaleX = 1.0f/baseLogo.scaleX;
				scaleY*= scaleX;
				baseLogo.scaleY*= scaleX;
				baseLogo.scaleX*= scaleX;
				baseLogoAbove.scaleX*= scaleX;
				baseLogoAbove.scaleY*= scaleX;
				// Both locals now hold the same overall factor.
				scaleX = scaleY;
			}
			baseLogo.offsetX = (1.0f - baseLogo.scaleX)*0.5f;
			baseLogo.offsetY = (1.0f - baseLogo.scaleY)*0.5f;
			baseLogoAbove.offsetX = baseLogo.offsetX;
			baseLogoAbove.offsetY = baseLogo.offsetY;
			baseLogo.CreateLogo(device);
			baseLogoAbove.CreateLogo(device);

			int maxLogoNum = 6;
			// Others
			moreLogos = new Logo[maxLogoNum];
			isAddLogo = new bool[maxLogoNum];
			int j = 0; // idx
			for (int i=0; i<maxLogoNum; i++) 
			{
				// Loads splash1.jpg to splash6.jpg, shrunk by the same factor as the base picture.
				moreLogos[j]	= new Logo(0, 0, 1.0f, 1.0f, "misc/splash"+(i+1).ToString()+".jpg");
				moreLogos[j].scaleX*= scaleX;
				moreLogos[j].scaleY*= scaleY;
				moreLogos[j].CreateLogo(device);
				isAddLogo[j]=true;
				j++;
			}

			string[] startLogo = 
				{
				 "loadimg1.png",
				 "loadimg2.png",

				 "loadimgSplash0.png",
				 "loadimgSplash1.png",
				 "loadimgSplash2.png",
				};
			moreStartLogos = new Logo[startLogo.Length];
			for (int i=0; i<startLogo.Length; i++) {
				moreStartLogos[i] = new Logo(0, 0, 1.0f, 1.0f, "misc/" + startLogo[i]);
				moreStartLogos[i].scaleX *= scaleX;
				moreStartLogos[i].scaleY *= scaleY;
				moreStartLogos[i].CreateLogo(device);
				j++;
			}
			try 
			{
				// Keeps the window responsive during loading; any exception from it is ignored.
				Application.DoEvents();
			} 
			catch(Exception) 
			{
			}

			// Resets the placed-logo list, so no logo is drawn until AddDrawingThing runs.
			addedList   = new int[100];
			moreLogoPos = new Microsoft.DirectX.Vector2[100];
			addedNum    = 0;
		}

		/// <summary>
		/// Frees the current base picture and loads the next of six tip images in turn, shrunk to
		/// fit and centred in the same way as in InitGraphics; baseLogoAbove and the other logos
		/// keep their earlier sizes.
		/// </summary>
		public static void ChangeBaseLogo(Microsoft.DirectX.Direct3D.Device device)
		{
			float scaleX=1.0f, scaleY=1.0f;
				string[] filename = {"misc/startimagetip0.jpg",
										"misc/startimagetip1.jpg",
										"misc/startimagebasicctrls.jpg",
										"misc/startimagegaugeinfo.jpg",
										"misc/startimagetip2.jpg",
										"misc/startimagetip4.jpg"};

				if (baseLogoCounter >= filename.Length) baseLogoCounter = 0;

			// Base; the replaced picture's buffers, effects and texture are freed first.
				baseLogo.DisposeVertexBuffer();
				baseLogo.Dispose();
				baseLogo = new Logo(0, 0, 1.0f, 1.0f, filename[baseLogoCounter]);
				baseLogoCounter ++;

				if (baseLogoCounter >= filename.Length) baseLogoCounter = 0;
			if (baseLogo.scaleY > 1.0f) 
			{
				scaleY = 1.0f/baseLogo.scaleY;
				baseLogo.scaleX*= scaleY;
				baseLogo.scaleY*= scaleY;
			}
			if (baseLogo.scaleX > 1.0f) 
			{
				scaleX = 1.0f/baseLogo.scaleX;
				baseLogo.scaleY*= scaleX;
				baseLogo.scaleX*= scaleX;
			}
			baseLogo.offsetX = (1.0f - baseLogo.scaleX)*0.5f;
			baseLogo.offsetY = (1.0f - baseLogo.scaleY)*0.5f;
			baseLogo.CreateLogo(device);
		}
		
		/// <summary>
		/// Clears the placed logos and restores full opacity; the loaded images stay in place.
		/// </summary>
		public static void ResetLogoDrawingNum()
		{
			addedNum   = 0;
			alphaFac   = 1.0f;
		}

		public static void AddDrawingThing()
		{
			// Stops adding once 99 logos are placed, so addedNum never goes past 99.
			if (addedNum < (addedList.Length-1))
			{ // Generating new logos
				if (isStartup) 
				{
					if (addedNum == 0) 
					{
						addedList[addedNum] = 0;
					} 
					else if (addedNum == 1) 
					{
						addedList[addedNum] = 1;
					}
					else 
					{
						// Random.Next has an exclusive upper bound, so with five start images this
						// picks index 2, 3 or 4.
						addedList[addedNum] = rand.Next(2,moreStartLogos.Length);
					}
				} 
				else 
				{
					addedList[addedNum] = rand.Next(moreLogos.Length);		
				}
				int index = addedList[addedNum];
				if (isStartup) 
				{
					if (addedNum == 0) 
					{
						// The first two start logos are centred across the base picture and sit at
						// 80% and 20% of its spare height. Later ones go anywhere that keeps them
						// inside the base picture's area.
						moreLogoPos[addedNum] = new Microsoft.DirectX.Vector2((baseLogo.scaleX - moreStartLogos[index].scaleX)*0.5f			 + baseLogo.offsetX,
																		(baseLogo.scaleY - moreStartLogos[index].scaleY)*0.8f + baseLogo.offsetY);
					} 
					else if (addedNum == 1) 
					{
						moreLogoPos[addedNum] = new Microsoft.DirectX.Vector2((baseLogo.scaleX - moreStartLogos[index].scaleX)*0.5f	 + baseLogo.offsetX,
																		(baseLogo.scaleY - moreStartLogos[index].scaleY)*0.2f + baseLogo.offsetY);
					} 
					else 
					{
						moreLogoPos[addedNum] = new Microsoft.DirectX.Vector2((float) rand.NextDouble()*(baseLogo.scaleX - moreStartLogos[index].scaleX) + baseLogo.offsetX,
																			(float) rand.NextDouble()*(baseLogo.scaleY - moreStartLogos[index].scaleY) + baseLogo.offsetY);
					}				
				} 
				else 
				{
					moreLogoPos[addedNum] = new Microsoft.DirectX.Vector2((float) rand.NextDouble()*(baseLogo.scaleX - moreLogos[index].scaleX) + baseLogo.offsetX,
																		(float) rand.NextDouble()*(baseLogo.scaleY - moreLogos[index].scaleY) + baseLogo.offsetY);
				}
				addedNum ++;		

				// Playing sound
				if (SoundHandler.IsInited()) 
				{
					// Plays one of two sounds at random, at a random pitch: the railing sound
					// between 30000 and 49999, the impact sound between 43000 and 44999.
					switch (rand.Next(2)) {
					case 0:
						SoundHandler.Volume(SoundHandler.SoundType.bounceRailing,18);
						SoundHandler.SetFreq(SoundHandler.SoundType.bounceRailing, 30000+rand.Next(20000));
						SoundHandler.PlaySound(SoundHandler.SoundType.bounceRailing);
						break;
					case 1:
						SoundHandler.Volume(SoundHandler.SoundType.impact,18);
						SoundHandler.SetFreq(SoundHandler.SoundType.impact, 43000+rand.Next(2000));
						SoundHandler.PlaySound(SoundHandler.SoundType.impact);
						break;
					}
				}
			
			}
		}

		public static void DrawScreenFadeAway(Microsoft.DirectX.Direct3D.Device device, Counter counter, LightProperties light, Camera camera)
		{
			// Returns at once without a counter, leaving the flags and opacity as they are.
			if (counter == null) return;

			isFadeAway = true;
			isFadeUp   = false;
		
			alphaFac   = 1.0f;
			// Redraws without adding logos, lowering alphaFac by each frame's dtTrue; 0.02 per
			// frame gives about 50 frames.
			while (alphaFac > 0.0f) 
			{
				DrawScreen(device,false,counter,light, camera);
				counter.QueryCounter(true,false);
				alphaFac-=counter.dtTrue * 1.0f;
			}
			alphaFac = 1;
		
			isFadeAway = false;

			isShowing = false;
		}

		public static void StartSound()
		{
			if (SoundHandler.IsInited()) 
			{
				SoundHandler.SetFreq(SoundHandler.SoundType.introsound, 18000);
				SoundHandler.Volume(SoundHandler.SoundType.introsound,100);
				SoundHandler.PlaySound(SoundHandler.SoundType.introsound);
			}		
		}

		public static void DrawScreenFadeUp(Microsoft.DirectX.Direct3D.Device device, Counter counter, LightProperties light, Camera camera)
		{
			// Unlike the fade-out, this makes its own counter when none is given.
			if (counter == null) counter = new Counter();
		
			isFadeAway = false;
			isFadeUp = true;
			isShowing = true;
		
			alphaFac = 0.0f;
			// Raises alphaFac from 0 until it passes 1, then draws one more frame at exactly 1,
			// since the last loop frame is drawn below 1.
			while (alphaFac <= 1.0f) 
			{
				DrawScreen(device, false, counter, light, camera);
				counter.QueryCounter(true,false);
				alphaFac+=counter.dtTrue * 1.0f;
			}
			alphaFac = 1;
		
			DrawScreen(device, false, counter, light, camera);
		
			isFadeUp = false;
		}

		/// <summary>
		/// Adds one logo on every call before drawing.
		/// </summary>
		public static void DrawScreen(Microsoft.DirectX.Direct3D.Device device, Counter counter, LightProperties light, Camera camera)
		{
			DrawScreen(device, true, counter, light, camera);
		}

		/// <summary>
		/// isAdd is used for adding more logos by that tick.
		/// </summary>
		public static void DrawScreen(Microsoft.DirectX.Direct3D.Device device, bool isAdd, Counter counter, LightProperties light, Camera camera)
		{
			// Does nothing without a device, so no logo is added either.
			if (device == null) return;

			if (isAdd) AddDrawingThing();
                
			device.Clear(ClearFlags.ZBuffer | ClearFlags.Target, System.Drawing.Color.Black, 1.0f, 0);
			device.BeginScene();

			if (isDrawHelp) 
			{
				if (isFadeAway) 
				{
					// Needs a non-null counter whenever isDrawHelp is set.
					counter.DisplayHelpText(device, 1.0f, camera, light);
				} 
				else 
				{
					counter.DisplayHelpText(device, alphaFac, camera, light);
				}
			}
			if (isDrawLogo) {
			
				baseLogo.UpdateEffect(alphaFac);
				baseLogo.effect.CommitChanges();
				baseLogo.DrawPrimitives(device);
			}

			// One Logo object can be placed several times, so its offset is set from moreLogoPos
			// before each draw. The first two start logos are drawn under baseLogoAbove and the
			// rest over it.
			if (isStartup) 
			{
				for (int i=0; i<System.Math.Min(2,addedNum); i++) {
					moreStartLogos[addedList[i]].offsetX = moreLogoPos[i].X;
					moreStartLogos[addedList[i]].offsetY = moreLogoPos[i].Y;
					moreStartLogos[addedList[i]].UpdateEffect(alphaFac);
					moreStartLogos[addedList[i]].effect.CommitChanges();
					moreStartLogos[addedList[i]].DrawPrimitives(device);
				}
				baseLogoAbove.UpdateEffect(alphaFac);
				baseLogoAbove.effect.CommitChanges();
				baseLogoAbove.DrawPrimitives(device);
				for (int i=2; i<addedNum; i++) {
					moreStartLogos[addedList[i]].offsetX = moreLogoPos[i].X;
					moreStartLogos[addedList[i]].offsetY = moreLogoPos[i].Y;
					moreStartLogos[addedList[i]].UpdateEffect(alphaFac);
					moreStartLogos[addedList[i]].effect.CommitChanges();
					moreStartLogos[addedList[i]].DrawPrimitives(device);
				}
			}
			else 
			{
				for (int i=0; i<addedNum; i++) {
					if (isAddLogo[addedList[i]]) 
					{
						moreLogos[addedList[i]].effect = moreLogos[addedList[i]].effectAdd;
					}
					moreLogos[addedList[i]].offsetX = moreLogoPos[i].X;
					moreLogos[addedList[i]].offsetY = moreLogoPos[i].Y;
					moreLogos[addedList[i]].UpdateEffect(alphaFac);
					moreLogos[addedList[i]].effect.CommitChanges();
					moreLogos[addedList[i]].DrawPrimitives(device);
				}
			}

			device.EndScene();

			// Errors from Present, including a lost device, are ignored so the loading loop keeps
			// running.
			try {
				device.Present();
			} catch (Microsoft.DirectX.Direct3D.DeviceLostException) {
			} catch (System.Exception) {
			}
			try 
			{
				Application.DoEvents();
			} 
			catch(Exception) 
			{
			}
		}

		/// <summary>
		/// RefillBuffers, ReloadTextures and RecreateBufferEffects each act on every logo held
		/// here: the base picture, its overlay and both logo sets.
		/// </summary>
		internal static void RefillBuffers() 
		{
			baseLogo.FillVertexBuffer();
			baseLogoAbove.FillVertexBuffer();
			for (int i=0; i<moreLogos.Length; i++) 
			{
				moreLogos[i].FillVertexBuffer();
			}
			for (int i=0; i<moreStartLogos.Length; i++)
			{
				moreStartLogos[i].FillVertexBuffer();
			}
		}

		internal static void ReloadTextures(Microsoft.DirectX.Direct3D.Device dev) 
		{
			baseLogo.LoadTexture(dev);
			baseLogoAbove.LoadTexture(dev);
			for (int i=0; i<moreLogos.Length; i++) 
			{
				moreLogos[i].LoadTexture(dev);
			}
			for (int i=0; i<moreStartLogos.Length; i++)
			{
				moreStartLogos[i].LoadTexture(dev);
			}
		}

		internal static void RecreateBufferEffects(Microsoft.DirectX.Direct3D.Device dev) 
		{
			baseLogo.CreateVertexBuffer(dev);
			baseLogo.CreateEffect(dev);
			baseLogoAbove.CreateVertexBuffer(dev);
			baseLogoAbove.CreateEffect(dev);
			for (int i=0; i<moreLogos.Length; i++) 
			{
				moreLogos[i].CreateVertexBuffer(dev);
				moreLogos[i].CreateEffect(dev);
			}
			for (int i=0; i<moreStartLogos.Length; i++)
			{
				moreStartLogos[i].CreateVertexBuffer(dev);
				moreStartLogos[i].CreateEffect(dev);
			}
		}

	}
}
