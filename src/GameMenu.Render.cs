/*
 * Draws one frame of the current game menu. It first draws the backdrop panel ruta3, and the
 * panel's size and offset then set every layout border kept in the class's static fields. After
 * that it draws the title, the back button, an optional restart banner, the entry buttons (with
 * scrolling, fading and lock textures) and the scroll arrows. Next come the extras for each menu:
 * controller labels, side image and side text, the purchase and alignment panels and their
 * particle sparks. Last, it applies any pending forced move to an entry. Button rectangles are
 * stored in pixels by multiplying normalized positions by GameSetup.windowSizeX/Y.
 */
using xna =Microsoft.DirectX;
using d3d =Microsoft.DirectX.Direct3D;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;


namespace RollinCoaster
{
	/// <summary>
	/// This class does all the stuff related to the game menues
	/// </summary>
    public static partial class GameMenu
	{
		public static void RenderMenu(Microsoft.DirectX.Direct3D.Device device, Camera camera,
									  LightProperties light, Counter counter, Track currentTrack,
									  RaceEvent currentEvent, PlayerData player,MouseKeyboardHandler mouse,
									  JoystickHandler joystick,
								System.Windows.Forms.Control parent, RaceArea currentCourse, RaceArea[] courses, PlayerBall ball
								)
		{
			// curY takes upperButtonsBorder before it is recalculated below. The list therefore
			// starts from the value the previous frame left, which is the border after the title
			// block pushed it down.
			float curY = upperButtonsBorder;
			// middleLeftBorder follows the first entry's button and is the default x for buttons
			// when they are not centred.
			middleLeftBorder = buttons[entriesInd[0]].posXCenter;

			Microsoft.DirectX.Direct3D.ColorValue colWhite=new Microsoft.DirectX.Direct3D.ColorValue(1,1,1,1);
			Microsoft.DirectX.Direct3D.ColorValue colBlack=new Microsoft.DirectX.Direct3D.ColorValue(0,0,0,1);
			// normal and ruta3Color start as opaque black; the fade blocks below only change their
			// alpha.
			Color normal=CommonTasks.ColorFromRGBA((float) 0,(float) 0,(float) 0, (float) 1);
			Color ruta3Color=CommonTasks.ColorFromRGBA((float) 0,(float) 0,(float) 0, (float) 1);

			// While the menu fades out, bringDownMenuCounter becomes the alpha of the text colours
			// and of normal. For example, a counter of 0.5 gives half-transparent text.
			if (bringDownMenuCounter>0)
			{
				colWhite.Alpha=bringDownMenuCounter;
				colBlack.Alpha=bringDownMenuCounter;
				normal=CommonTasks.ColorFromRGBA((float) 0,(float) 0,(float) 0, bringDownMenuCounter);
			}

			// This fade-in block runs after the fade-out one, so bringUpMenuCounter sets the alpha
			// when both apply.
			if (bringUpMenuCounter<1)
			{
				colWhite.Alpha=bringUpMenuCounter;
				colBlack.Alpha=bringUpMenuCounter;
				normal=CommonTasks.ColorFromRGBA((float) 0,(float) 0,(float) 0, bringUpMenuCounter);
			}

			// The backdrop itself fades only while the game is exiting; in every other case
			// ruta3Color stays opaque.
			if (isExitGameUnderway)
			{
				ruta3Color=CommonTasks.ColorFromRGBA((float) 0,(float) 0,(float) 0, bringDownMenuCounter);
			}

			// The backdrop height spans the two rut borders; its width is clamped next.
			ruta3.SizeY=lowerButtonsRutaBorder-upperButtonsRutaBorder;

			if (ruta3.sizeX>0.95f)
				ruta3.sizeX=0.95f;

			float ARhack= 1.4521581f; // Hack to get round menu if AR is wrong.
			// 1/1.4521581 is about 0.6886, so the width ends in the range 0.6886 to 0.95. A width
			// of 0.5, for example, is raised to 0.6886.
			if (ruta3.sizeX*ARhack < 1)
				ruta3.sizeX=1/ARhack;

			// The offset and colour are set before UpdateEffect and CommitChanges so the effect
			// carries this frame's values when DrawPrimitives runs.
			ruta3.SetOffset(ruta3.posXCenter,upperButtonsRutaBorder,ruta3Color);
			ruta3.UpdateEffect(camera,counter,light,false,-1,null,null);
			ruta3.effect.CommitChanges();

			ruta3.DrawPrimitives(device,counter);	

			// The column centres are fractions of the backdrop width. With offsetX 0.02 and sizeX
			// 0.9, the left centre is about 0.2545 and the right centre about 0.6821.
			leftCenterAround = 0.2605f * ruta3.sizeX + ruta3.offsetX;
			rightCenterAround = 0.7357f * ruta3.sizeX + ruta3.offsetX;

			// Recalculated from the backdrop every frame; the title block later moves
			// upperButtonsBorder below the title.
			upperButtonsBorder = ruta3.offsetY+0.0432f*ruta3.sizeY;
			lowerButtonsBorder = ruta3.offsetY+ruta3.sizeY*0.915f;

			// The purchase balance sits halfway between the upper and lower button borders.
			if (currentMenu==MenuType.Purchase)
			{
				purchasesLeftBorder = ruta3.offsetX+ruta3.sizeX*0.0243f;
				purchasesBalancePosX = ruta3.offsetX+ruta3.sizeX*0.4700f;
				purchasesBalancePosY = (lowerButtonsBorder+upperButtonsBorder)/2;
			}



			// The alignment borders are also used by the purchase menu to size its buttons and its
			// price line.
			if (currentMenu==MenuType.Alignment || currentMenu==MenuType.Purchase)
			{
				alignmentLeftBorder = ruta3.offsetX+ruta3.sizeX*0.0243f;
				alignmentRightBorder = ruta3.offsetX+ruta3.sizeX*0.4868f;
			}
			// Controller setup uses a grid. Row labels end at ctrlXcol0, and three button columns
			// start at ctrlXcol1 to ctrlXcol3, each a third of 0.46 of the backdrop width apart.
			if (currentMenu==MenuType.ControllerSetup)
			{
				controllerLeftBorder = ruta3.offsetX+ruta3.sizeX*0.0243f;

				ctrlYStart = ruta3.offsetY+ruta3.sizeY*0.0897f;
				ctrlYStop  = ruta3.offsetY+ruta3.SizeY* 0.8821f;

				ctrlXcol0  = ruta3.offsetX+ruta3.sizeX*0.485f;
				ctrlXcol1  = ruta3.offsetX+ruta3.sizeX*0.5073f; 
				ctrlXcol2  = ruta3.offsetX+ruta3.sizeX*0.5073f + ruta3.sizeX*0.46f/3;
				ctrlXcol3  = ruta3.offsetX+ruta3.sizeX*0.5073f + ruta3.sizeX*0.46f/3*2;


				float boxSize=buttons[entriesInd[1]].sizeY*1.1f * 15;

				// Fifteen rows with 10% spacing fit between ctrlYStart and ctrlYStop. For example,
				// a span of 0.66 gives 0.66/15/1.1 = 0.04 per box.
				ButtonImg.setupBoxSize=(ctrlYStop-ctrlYStart)/15/1.1f;

				// The first 32 entries are the binding boxes, so this menu needs at least 32
				// entries. Each box gets the box height, and its width is capped at one column.
				for (int f=0;f<32;f++)
				{
					buttons[entriesInd[f]].SizeY=ButtonImg.setupBoxSize;
					if (buttons[entriesInd[f]].SizeX>ruta3.sizeX*0.46f/3)
						buttons[entriesInd[f]].SizeX=ruta3.sizeX*0.46f/3;
				}


			}

            SupportImg.DrawSupports(device,counter,camera,light);


			////////////////////////////////////////////////
			//////   display info text at left side   /////
			//////////////////////////////////////////////
			if (!isDisplayInfoAtSide)
			{
				// First pass: each line is sized, any line wider than 0.46 of the backdrop is
				// narrowed and its resulting height stored, and line advances (size times
				// explTextYAddArg) are summed.
				float height=0;
				for (int f=0;f<explTextNum;f++)
				{
					explText[f].SetSize(explTextSize[f]);
					if (explText[f].sizeX>ruta3.sizeX*0.46f) 
					{
						explText[f].sizeX=ruta3.sizeX*0.46f;
						explTextSize[f]=explText[f].sizeY;
					}
					height+=(explTextSize[f]* explTextYAddArg[f]);
				}

				// A block taller than 0.888 of the backdrop has every line scaled by the same
				// factor. For example, a height of 1.0 against a limit of 0.8 multiplies each size
				// by 0.8.
				if (height>ruta3.sizeY*0.888f)
				{
					for (int f=0;f<explTextNum;f++)
					{
						explTextSize[f]=explTextSize[f]*ruta3.sizeY*0.888f/height;
						explText[f].SetSize(explTextSize[f]);
					}				
				}

				// The block is centred on the backdrop's vertical middle, and each line is centred
				// on rightCenterAround.
				float explTextPos = ruta3.offsetY+ruta3.SizeY*0.5f-height*0.5f;
				for (int f=0;f<explTextNum;f++)
				{
					explText[f].DrawText(rightCenterAround-explText[f].sizeX/2,
						explTextPos,colWhite,
						explTextSize[f],false,camera,light,counter,device);
					explTextPos+=(explTextSize[f]* explTextYAddArg[f]);
				}
			}
			///////////////////////////
			//
			float menuTitleSize=0.07f;
			// The title is sized at 0.07 and its width capped at 95% of the left half (0.4921 of
			// the backdrop). Its resulting height then becomes the draw size.
			menuTitle.SetSize(menuTitleSize);		
			if (menuTitle.sizeX>ruta3.sizeX*0.4921f*0.95f) 
				menuTitle.sizeX=ruta3.sizeX*0.4921f*0.95f;
			menuTitleSize=menuTitle.sizeY;
			// Only a title with positive height is drawn, and only then is upperButtonsBorder
			// moved below it with a gap of 1.5% of the backdrop height.
			if (menuTitleSize>0)
			{
				menuTitle.SetSize(menuTitleSize);
				menuTitle.DrawText(leftCenterAround-menuTitle.sizeX/2,
					   upperButtonsBorder,colWhite,
					   menuTitleSize,false,camera,light,counter,device);
				upperButtonsBorder=menuTitle.offsetY+menuTitle.sizeY+ruta3.sizeY*0.015f;
			}


			/////////////////////////////////////////
			
			/////   back button    //////////////////

			if (isButtonBack)
			{
				// The back button is 80% of the title height and sits left of the title, with a
				// gap of 20% of its own width.
				buttonBack.SizeY=menuTitleSize*0.8f;

				buttonBack.RenderButton(device,
					menuTitle.offsetX-buttonBack.sizeX*1.2f,
					menuTitle.offsetY+menuTitle.sizeY*0.1f,
					normal,isButtonBackOver,null,null,-1,counter,camera,light);

				// Pixel rectangle of the back button, scaled from its normalized offset and size.
				buttonBackXpos=(int) (buttonBack.offsetX*GameSetup.windowSizeX);
				buttonBackYpos=(int) (buttonBack.offsetY*GameSetup.windowSizeY);
				buttonBackDx=(int)  (buttonBack.sizeX*GameSetup.windowSizeX);
				buttonBackDy=(int)  (buttonBack.sizeY*GameSetup.windowSizeY);
			}

			float x=0;
			float y=0;
			float posX=middleLeftBorder;

			int texInd=0;
			float maxXsize=0;

			if (isLeavingMenu)
			{
				// timeBlanking rises by half of dt each frame and stops at 1, so a full fade needs
				// the frame times to add up to 2.
				timeBlanking+=counter.dt*0.5f;
				if (timeBlanking>1) timeBlanking=1;
			}

			Color bgColorBlank=colorNormal;
			Color normalColorBlank=colorNormal;
			Color backColorBlank=colorBack;
			Color lockedColorBlank=colorLocked;
			Color standardCol=Color.Black;
			// selectedCol is the dark tint behind the current entry; standardCol is plain black.
			Color selectedCol=CommonTasks.ColorFromRGBA(0.14f,0.12f,0.01f,1.0f);

			/////////////////////////////////////////
			/////   display screen restart banner
			if (currentMenu == MenuType.VideoSetup)
			{
				// The banner shows when the requested display settings differ from the active
				// ones. That means a windowed or fullscreen mismatch, a fullscreen mode that is
				// not active, or a different adapter. Entry 6 is unblocked only while the banner
				// shows.
				if 
				(
					(GameSetup.isWindowed==true && GameSetup.isWantFullscreen==true)
					|| // or
					(GameSetup.isWindowed==false && GameSetup.isWantFullscreen==false)
					|| // or
					(  GameSetup.isWindowed==false && DisplayModeManager.IsCurrentActive()==false)
					||
					( GameSetup.adapterNumToUse!=GameSetup.adapterNumUsed)
				)
				{
					// The banner width is capped at 0.4 of the backdrop, and the banner is centred
					// on the right column near the top.
					if (restartBanner.SizeX>ruta3.sizeX*0.4f)
						restartBanner.SizeX=ruta3.sizeX*0.4f;

					restartBanner.SetOffset(rightCenterAround-restartBanner.sizeX/2,
						ruta3.offsetY+ruta3.sizeY*0.0885f,
						normal);
					restartBanner.UpdateEffect(camera,counter,light,false,-1,numbers[0],numbersNM[0]);
					restartBanner.effect.CommitChanges();
					restartBanner.DrawPrimitives(device,counter);	
					isBlocked[6]=false;
				}
				else
				{
					isBlocked[6]=true;
				}
			}	

			// The list starts at curY moved up by the scroll amount. A scroll of 0.1 puts the
			// first button 0.1 above curY.
			y=curY-currentScrollPosition;





			/////////////////////////////////////////
			/////   display buttons as stated  //////
			/////////////////////////////////////////
			isButtonUp=false;
			// The arrow flags and the first visible index are reset here, and the loop below sets
			// them again.
			isButtonDown=false;
			firstButtonInColInd=0;
			float unitY=0.0f;	
			bool isButtonDownFound=false;
			Color timeRolledColor;
			int timeIndRolled=0;int timeIndRolled2=0;
			// Each entry gets a colour, a texture index and a position, is drawn if it lies in the
			// visible range, and has its pixel rectangle stored. y always advances by 1.1 times
			// the button height.
			for (int f = 0; f < entriesInd.Length; f++)
			{

				buttons[entriesInd[f]].ReCalcSize();

				if (f==currentEntry)
				{
					bgColorBlank=selectedCol;
				}								

				else
				{
					bgColorBlank=standardCol;
				}

				// While leaving the menu, alpha becomes (1-timeBlanking)*255. At timeBlanking 0.25
				// that is 191, and the locked colour, which uses 200, gets 150.
				if (isLeavingMenu)
				{		
					bgColorBlank=
						Color.FromArgb(
						(int) ((1-timeBlanking)*255),
						bgColorBlank);

					normalColorBlank=
						Color.FromArgb(
						(int) ((1-timeBlanking)*255),
						standardCol
						);

					backColorBlank=
						Color.FromArgb(
						(int) ((1-timeBlanking)*255),
						backColorBlank
						);

					lockedColorBlank=
						Color.FromArgb(
						(int) ((1-timeBlanking)*200),
						lockedColorBlank
						);
				}
				else
				{
					// Outside a leave, timeBlanking is reset so the next leave starts fully
					// opaque.
					timeBlanking=0;
				}
				// A highlight needs the current entry and an unblocked state.
				bool isButtonHighlighted=f==currentEntry && !isBlocked[currentEntry];

				maxXsize=Math.Max(maxXsize,buttons[entriesInd[f]].sizeX);
				// The default texture comes from addedTexIndex; the blocked, full-version and
				// unlocking cases below override it.
				texInd=addedTexIndex[f];

				// Entries 0-11 fill column 1, 12-21 column 2 and 22-31 column 3. Each column
				// restarts one box below ctrlYStart, below the header row, and entries 14 and 24
				// get an extra gap of two rows. Entry 32 moves to the upper border at
				// controllerLeftBorder, and later entries follow below it.
				if (currentMenu==MenuType.ControllerSetup)
				{
					if (f>=0 && f<32)
					{
						if (f==14 || f==24)
						{
							y+=buttons[entriesInd[f]].sizeY*1.1f*2;
						}

						if (f==0)
						{
							posX=ctrlXcol1;
							y=ctrlYStart+ButtonImg.setupBoxSize;
						}

						if (f==12)
						{
							posX=ctrlXcol2;
							y=ctrlYStart+ButtonImg.setupBoxSize;
						}

						if (f==22)
						{
							posX=ctrlXcol3;
							y=ctrlYStart+ButtonImg.setupBoxSize;			
						}
					}
					else if (f==32)
					{
						y=upperButtonsBorder;
						posX=controllerLeftBorder;
					}
				}
				else if (currentMenu==MenuType.Purchase)
				{
					// Each purchase button is a little under half the alignment width. Entries 4
					// and 5 are pinned as the last two rows above the lower border.
					float buttonBarSize=(alignmentRightBorder-alignmentLeftBorder)/2.05f;
					buttons[entriesInd[f]].SizeX=buttonBarSize;

					if (f == 4)
					{
						y=lowerButtonsBorder-buttons[entriesInd[f]].sizeY*2.2f;
					}
					else if (f == 5)
					{
						y=lowerButtonsBorder-buttons[entriesInd[f]].sizeY*1.1f;
					}					
				}
				else
				{
					// Scrolling is off unless a list menu below finds entries outside the borders.
					isAllowUserScrolling=false;
					isAllowScrolling=false;

					if (currentMenu==MenuType.PlayerSelect || currentMenu==MenuType.EventSelect || currentMenu==MenuType.CourseSelect)
					{

						// An entry more than one row above the upper border turns on the up arrow.
						// The first visible index becomes the next entry, limited to the last
						// index, and it ends one past the last entry scrolled off the top.
						if (y < upperButtonsBorder-buttons[entriesInd[f]].sizeY*1.1f)
						{
							isButtonUp=true;
							firstButtonInColInd=f + 1;
							if (firstButtonInColInd > entriesInd.Length-1)
								firstButtonInColInd=entriesInd.Length-1;

														// Appends this entry's y to the counter's stats
														// text.
														counter.AddMoreStats("y: "+y.ToString("N2"));
						}

						// The first entry whose row passes the lower border turns on the down
						// arrow and becomes lastButtonInColInd. isButtonDownFound stops later
						// entries from moving it.
						if (y + buttons[entriesInd[f]].sizeY * 1.1f > lowerButtonsBorder)
						{
							if (!isButtonDownFound)
							{
								isButtonDown=true;
								lastButtonInColInd = f;
								if (lastButtonInColInd < 0)
									lastButtonInColInd = 0;

								isButtonDownFound = true;
							}
						}
						else
						{
							// Entries that fit take this branch, so until an overflowing entry is
							// found the range stays open to the last index.
							isButtonDown = false;
							lastButtonInColInd=entriesInd.Length-1;
						}

						
							
						if (isButtonUp || isButtonDown)
						{
							isAllowScrolling=true;
							isAllowUserScrolling=true;
						}
					}
				}
				Color lastedColBlank=standardCol;
				if (isButtonHighlighted)
					lastedColBlank=selectedCol;




				// Lock and full-version textures apply only inside the visible range.
				if (f>=firstButtonInColInd && f<=lastButtonInColInd)
				{


					// In controller and video setup, blocked entries are greyed to 0.3 grey at 0.4
					// alpha. Elsewhere they use texture 13. Course, purchase and event select also
					// choose the side image texture when the entry is the one whose info shows at
					// the side.
					if (isBlocked[f])
					{
						if (currentMenu==MenuType.ControllerSetup || 
							currentMenu==MenuType.VideoSetup)
						{
							lastedColBlank=CommonTasks.ColorFromRGBA((float) 0.3,(float) 0.3,(float) 0.3,(float) 0.4);
						}
						else
						{
							if (currentMenu==MenuType.CourseSelect)
							{
								texInd=13;
								if (f==displayInfoAtSideEntryInd)
									timeIndRolled2=14;
							}
							else if (currentMenu==MenuType.Purchase)
							{
								texInd=13;
								if (f==displayInfoAtSideEntryInd)
									timeIndRolled2=14;
                            }
                            else if (currentMenu == MenuType.EventSelect)
                            {
								texInd=13;
								if (currentMenu==MenuType.EventSelect &&
									f==displayInfoAtSideEntryInd)
									timeIndRolled2=13;
							}
							else
							{
								texInd=13;
							}
						}
					}

					else if (isOnlyInFullVersion[f] && !GameSetup.isFullVersion)
					{
						// Entries for the full version only, shown while the full version is
						// absent, get texture 17 (15 in purchase). The side image texture is set
						// only when that entry is the current one.
						if (currentMenu==MenuType.CourseSelect)
						{
							texInd=17;
							if (currentEntry==f)
								timeIndRolled2=16;
						}
						else if (currentMenu==MenuType.EventSelect)
						{
							texInd=17;
							if (currentEntry==f)
								timeIndRolled2=15;
						}
						else if (currentMenu==MenuType.Purchase)
						{
							texInd=15;
						}
					}

					// While unlocking, the current entry is highlighted in the selected colour at
					// full alpha. Both texture overrides drop to 0 whenever FMath.Remainder of
					// unlockedCounter^1.8 exceeds 0.5.
					if (isUnlocking && f==currentEntry)
					{
						lastedColBlank=CommonTasks.ColorFromRGBA(selectedCol.R/255f,
						selectedCol.G/255f,
						selectedCol.B/255f,
						(float)1);

						isButtonHighlighted=true;

						if (FMath.Remainder(FMath.Pow(unlockedCounter,1.8f))>0.5f)
						{
							texInd=0;
							timeIndRolled2=0;
						}
					}


				}
				// The fade alpha is the smaller of the counter times 255 and the colour's own
				// alpha, so a dim entry never brightens. At a counter of 0.8, white becomes 204
				// while a grey of 102 stays 102.
				if (bringDownMenuCounter>0)
				{
					int alpha=255;
					alpha=Math.Min((int) FMath.Floor(bringDownMenuCounter*255),(int) lastedColBlank.A);
					lastedColBlank=CommonTasks.ColorFromRGBA((int) lastedColBlank.R,(int) lastedColBlank.G,(int) lastedColBlank.B,alpha);
				}								

				if (bringUpMenuCounter<1)
				{
					int alpha=255;
					alpha=Math.Min((int) FMath.Floor(bringUpMenuCounter*255),(int) lastedColBlank.A);
					lastedColBlank=CommonTasks.ColorFromRGBA((int) lastedColBlank.R,(int) lastedColBlank.G,(int) lastedColBlank.B,alpha);
				}		
	

				// A drawn entry is centred on the left column when isCentreButtons is set;
				// otherwise it uses posX.
				if (f>=firstButtonInColInd && f<=lastButtonInColInd)
				{
					if (isCentreButtons)
						posX=leftCenterAround-buttons[entriesInd[f]].sizeX/2;

                    buttons[entriesInd[f]].RenderButton(device,
                                posX, y,
                                lastedColBlank,
                                isButtonHighlighted,
                                numbers[texInd], numbersNM[texInd],
                                f, counter, camera, light);

					float displayedY=y;
					float displayedSizeY=buttons[entriesInd[f]].sizeY;

					// In list menus the stored rectangle covers only the part between the borders.
					// For example, y 0.10, height 0.05 and an upper border of 0.12 give a stored
					// top of 0.12 and a height of 0.03.
					if (currentMenu==MenuType.PlayerSelect || currentMenu==MenuType.EventSelect || currentMenu==MenuType.CourseSelect)
					{

						if (displayedY < upperButtonsBorder) 
						{
							displayedY=upperButtonsBorder;
							displayedSizeY = y + buttons[entriesInd[f]].sizeY-upperButtonsBorder;
						}

						if (y + displayedSizeY > lowerButtonsBorder) 
						{
							displayedSizeY = lowerButtonsBorder-y;
						}
					}

					// The normalized values are converted to pixels for the entry's rectangle.
					ypos[f]=displayedY*GameSetup.windowSizeY;
					xpos[f]=posX*GameSetup.windowSizeX;
					dx[f]=buttons[entriesInd[f]].sizeX*GameSetup.windowSizeX;
					dy[f]=displayedSizeY*GameSetup.windowSizeY;
				}
				else if (f!=firstButtonInColInd-1)
				{
					// Hidden entries, apart from the one just above the first visible entry, get a
					// rectangle at normalized 2,2, which lies beyond the window. Because y is
					// reset, the entries after them also start from there.
					posX=2;
					y=2;
					ypos[f]=y*GameSetup.windowSizeY;
					xpos[f]=posX*GameSetup.windowSizeX;
					dx[f]=buttons[entriesInd[f]].sizeX*GameSetup.windowSizeX;
					dy[f]=buttons[entriesInd[f]].sizeY*GameSetup.windowSizeY;
				}

				// Every entry advances y by its height plus 10%, which keeps rows in step with the
				// scroll arithmetic.
				y+=buttons[entriesInd[f]].sizeY*1.1f;
			}	
			

			if (isButtonUp)
			{		
				// The up arrow is centred on the left column, straddles the upper border, and has
				// its pixel rectangle stored.
				buttonUp.RenderButton(device,
					leftCenterAround-buttonUp.sizeX/2, 
					upperButtonsBorder-buttonUp.sizeY*0.5f,
					normal,isButtonUpOver,null,null,-1,counter,camera,light);

				buttonUpXpos=(int) (buttonUp.offsetX*GameSetup.windowSizeX);
				buttonUpYpos=(int) (buttonUp.offsetY*GameSetup.windowSizeY);
				buttonUpDx=(int)  (buttonUp.sizeX*GameSetup.windowSizeX);
				buttonUpDy=(int)  (buttonUp.sizeY*GameSetup.windowSizeY);
			}

			if (isButtonDown)
			{
				// The down arrow straddles the lower border; its rectangle is stored like the up
				// arrow's.
				buttonDown.RenderButton(device,
					leftCenterAround-buttonUp.sizeX/2, 
					lowerButtonsBorder-buttonDown.sizeY*0.5f,
					normal,isButtonDownOver,null,null,-1,counter,camera,light);

				buttonDownXpos=(int) (buttonDown.offsetX*GameSetup.windowSizeX);
				buttonDownYpos=(int) (buttonDown.offsetY*GameSetup.windowSizeY);
				buttonDownDx=(int)  (buttonDown.sizeX*GameSetup.windowSizeX);
				buttonDownDy=(int)  (buttonDown.sizeY*GameSetup.windowSizeY);
			}
		

			/////////////////////////////////////////
			/////////////////////////////////////////
			if (currentMenu==MenuType.ControllerSetup)
			{
				// Controller labels are drawn at 60% of the box height. txt[0] to txt[2] are
				// column headers centred over the columns on the header row.
				float size=ButtonImg.setupBoxSize * 0.6f;

				int ais=0;
				float v=ctrlYStart;
				txt[ais].SetSize(size);
				txt[ais].DrawText(ctrlXcol1+(buttons[entriesInd[0]].sizeX-txt[ais].sizeX)*0.5f,
					  v,colWhite,size,false,camera,light,counter,device);
				ais++;
				txt[ais].SetSize(size);
				txt[ais].DrawText(ctrlXcol2+(buttons[entriesInd[0]].sizeX-txt[ais].sizeX)*0.5f,
					v,colWhite,size,false,camera,light,counter,device);
				ais++;
				txt[ais].SetSize(size);
				txt[ais].DrawText(ctrlXcol3+(buttons[entriesInd[0]].sizeX-txt[ais].sizeX)*0.5f,
					v,colWhite,size,false,camera,light,counter,device);
				ais++;

				// txt[3] to txt[14] end at ctrlXcol0 and are centred vertically on entries 0-11.
				// They use the offsetY that RenderButton set in the loop, so this block must
				// follow it.
				for (int f=0;f<12;f++)
				{
					txt[ais].SetSize(size);
					v=buttons[entriesInd[f]].offsetY+(buttons[entriesInd[f]].sizeY-txt[ais].sizeY)*0.5f;
					txt[ais].DrawText(
                        ctrlXcol0 - txt[ais].sizeX,
                        v,colWhite,size,false,camera,light,counter,device);
					ais++;
				}
			}

			/////////////////////////////////////////
			//////   display side image if needed
			float sideImageHeight=0;
			if (isDisplayImgAtSide && imageAtSide!=null)
			{
				// The side image is capped at 0.454 of the backdrop width and at 0.741*0.7, about
				// 0.5187, of its height. Its height plus 10% is reserved in the side text layout.
				imageAtSide.SizeY=imageAtSideSize;

				if (imageAtSide.sizeX>ruta3.sizeX*0.454f)
					imageAtSide.SizeX=ruta3.sizeX*0.454f;

				if (imageAtSide.sizeY>ruta3.sizeY*0.741f*0.7f)
					imageAtSide.SizeY=ruta3.sizeY*0.741f*0.7f;

				sideImageHeight=imageAtSide.sizeY*1.1f;
				isImageAtSidePlaced=true;
			}
			else isImageAtSidePlaced=false;
			/////////////////////////////////////////
			//////   display info text at side 
			float displayInfoAtSideSize=0;

			if (isDisplayInfoAtSide)
			{	
				// Side text sizes are txtSizeArg scaled by 0.05. Lines wider than 0.4543 of the
				// backdrop are narrowed, and their size is stored back in unscaled units.
				float scaling=0.05f;
				float[] curTextSize=new float[txtSizeArg.Length];
				for (int f=0;f<numTextStringsToDisplaySide;f++)
				{
					curTextSize[f]=txtSizeArg[f];
					txt[f].SetSize(curTextSize[f]*scaling);
					if (txt[f].sizeX>ruta3.sizeX*0.4543f) 
					{
						txt[f].sizeX=ruta3.sizeX*0.4543f;
						curTextSize[f]=txt[f].sizeY/scaling;
					}
					displayInfoAtSideSize+=(curTextSize[f]*scaling* txtYposAddArg[f]);
				}

				// When the text plus the image exceed 0.891 of the backdrop height, the text is
				// shrunk to fit the remaining space and its total recomputed. For example, text of
				// 0.6 and an image of 0.4 give a factor of (0.891-0.4)/0.6, about 0.818.
				if (displayInfoAtSideSize+sideImageHeight>ruta3.sizeY*0.891f)
				{
					for (int f=0;f<numTextStringsToDisplaySide;f++)
					{
						curTextSize[f]=curTextSize[f]*(ruta3.sizeY*0.891f-sideImageHeight)/displayInfoAtSideSize;
						txt[f].SetSize(txtSizeArg[f]*scaling);
					}
					displayInfoAtSideSize=0;
					for (int f=0;f<numTextStringsToDisplaySide;f++)
					{
						displayInfoAtSideSize+=(curTextSize[f]*scaling* txtYposAddArg[f]);
					}
				}

				// By default the text block is centred and moved down by half the image height,
				// leaving room for the image above it. The top and bottom flags instead centre the
				// text in the 0.887 band beside the image.
				float displayInfoPos = ruta3.offsetY+ruta3.SizeY*0.5f-displayInfoAtSideSize*0.5f + sideImageHeight*0.5f;

				if (isImageAtSideAtVeryTop==true && isDisplayImgAtSide==true)
				{
					displayInfoPos = ruta3.offsetY+ruta3.sizeY*0.0567f+
						imageAtSide.sizeY +
						(
						ruta3.sizeY*0.887f
						-imageAtSide.sizeY - displayInfoAtSideSize) * 0.5f ;
				}
				else if (isImageAtSideAtVeryBottom==true && isDisplayImgAtSide==true)
				{
					displayInfoPos = ruta3.offsetY+ruta3.sizeY*0.0567f+
						(ruta3.sizeY*0.887f
						-imageAtSide.sizeY - displayInfoAtSideSize) * 0.5f ;
				}

				for (int f=0;f<numTextStringsToDisplaySide;f++)
				{
					Microsoft.DirectX.Direct3D.ColorValue towRed=txt[f].color;
					towRed.Alpha=displayInfoAtSideCounter;
					// The text alpha is the smaller of displayInfoAtSideCounter and the larger of
					// the two fade counters.
					towRed.Alpha=Math.Min(displayInfoAtSideCounter,Math.Max(bringUpMenuCounter,bringDownMenuCounter));

					txt[f].SetSize(curTextSize[f]*scaling);

					txt[f].DrawText(rightCenterAround-txt[f].sizeX/2,
						displayInfoPos,
						towRed,
						curTextSize[f]*scaling,
						false,camera,light,counter,device);

					displayInfoPos+=(curTextSize[f]*scaling* txtYposAddArg[f]);
				}	
			}

			/////////////////////////////////////////
			//////   display side image if needed part 2
			//////   So that it is always drawn above side text
			if (isDisplayImgAtSide && imageAtSide!=null)
			{
				// The image positions match the text layout: above the centred text by default, or
				// at the top or bottom edge of the 0.887 band.
				float displayImagePos = 
					ruta3.offsetY+ruta3.SizeY*0.5f-displayInfoAtSideSize*0.5f - sideImageHeight*0.5f;
				if (isImageAtSideAtVeryTop==true)
				{
					displayImagePos = ruta3.offsetY+ruta3.sizeY*0.0567f;
				}
				else if (isImageAtSideAtVeryBottom==true)
				{
					displayImagePos = 
						ruta3.offsetY+ruta3.sizeY*0.0567f+ruta3.sizeY*0.887f-imageAtSide.sizeY;
				}
    
				// The image colour takes normal's alpha times displayInfoAtSideCounter, and its
				// texture comes from timeIndRolled2 chosen in the button loop.
				Microsoft.DirectX.Direct3D.ColorValue color=
					new Microsoft.DirectX.Direct3D.ColorValue(
					(float) normal.R/255,(float) normal.G/255,(float) normal.B/255,(float) normal.A/255*displayInfoAtSideCounter);
				Color ruta3ColorDim=CommonTasks.ColorFromRGBA(
					color.Red,
					color.Green,
					color.Blue,
					color.Alpha);

				imageAtSide.RenderButton(device,
					rightCenterAround-imageAtSide.sizeX/2, 
					displayImagePos,
					ruta3ColorDim ,false,
					numbers[timeIndRolled2],numbersNM[timeIndRolled2],
					-1,counter,camera,light);
			}
	
				/////////////////////////////////////////
			//////   display purchases special
			///////////////////////////
			/// Purchasing /////////////
			if (currentMenu==MenuType.Alignment || currentMenu==MenuType.Purchase)
			{
				if (currentMenu==MenuType.Purchase)
				{
					// The price line is txt[27] to txt[29]; the middle part matches entry 0's
					// button height and the outer parts are half of it. If the total width w
					// exceeds the alignment span, all three shrink by the same factor.
					txt[28].sizeY=buttons[entriesInd[0]].sizeY;
					txt[27].sizeY=txt[28].sizeY*0.5f;
					txt[29].sizeY=txt[28].sizeY*0.5f;

					float w=txt[27].sizeX*1.05f+txt[28].sizeX+txt[29].sizeX*1.05f;
					if (w>alignmentRightBorder-alignmentLeftBorder)
					{
						for (int f=27;f<30;f++)
						{
							txt[f].sizeY=txt[f].sizeY*(alignmentRightBorder-alignmentLeftBorder)/w;
						}
					}

					// The line is centred on the left column by w, vertically midway between the
					// bottom of entry 3 and the top of entry 4.
					float pos = leftCenterAround-w/2;
					float pointWidthRounded=(buttons[entriesInd[3]].offsetY+
						buttons[entriesInd[3]].sizeY+
						buttons[entriesInd[4]].offsetY)/2f;
					txt[27].DrawText(pos,
						pointWidthRounded-txt[27].sizeY/2,
						colWhite,
						txt[27].sizeY,
						false,camera,light,counter,device);
					pos+=txt[27].sizeX*1.05f;

					txt[28].DrawText(pos,
						pointWidthRounded-txt[28].sizeY/2,
						colWhite,
						txt[28].sizeY,
						false,camera,light,counter,device);
					pos+=txt[28].sizeX+txt[29].sizeX*0.05f;
					txt[29].DrawText(pos,
						pointWidthRounded-txt[29].sizeY/2,
						colWhite,
						txt[29].sizeY,
						false,camera,light,counter,device);

					// The centre of txt[28] is stored as the money position, and the balance is
					// drawn where the layout step placed it, using normal's alpha.
					purchasesMoneyPosX=txt[28].offsetX+txt[28].sizeX/2;
					purchasesMoneyPosY=txt[28].offsetY+txt[28].sizeY/2;

					elementalBalance.screenPosX=purchasesBalancePosX;
					elementalBalance.screenPosY=purchasesBalancePosY;
					elementalBalance.Render(device,counter,light,camera,normal.A/255f);
				}
				else if (currentMenu==MenuType.Alignment)
				{
					// v is the space between entry 3's row and the lower border. The text size is
					// at most 0.02. For example, with 3 opponents and v 0.3,
					// 0.3/(5*1.1+0.4+11*0.15), about 0.0397, is capped to 0.02.
					float v=lowerButtonsBorder-buttons[entriesInd[3]].offsetY-
						buttons[entriesInd[3]].SizeY * 1.1f;


					int numOpponents = currentEvent.GetRaceData().numOpponents;

					float textEntryBoardTextSize=Math.Min((float) 0.02 ,v/((numOpponents+2)*1.1f+0.4f+(9+2)*0.15f) );
					textEntryBoard.SetSize(textEntryBoardTextSize*1.5f);

					// textOpponents holds three cells per row for numOpponents+2 rows, and all are
					// sized alike.
					for (int f=0;f<(numOpponents+2)*3;f+=3)
					{
						textOpponents[f].SetSize(textEntryBoardTextSize);
						textOpponents[f+1].SetSize(textEntryBoardTextSize);
						textOpponents[f+2].SetSize(textEntryBoardTextSize);
					}

					// maxXsize is reused here as the table height. The table is centred vertically
					// in v, and total is clamped at 0 when it overflows.
					maxXsize=textEntryBoardTextSize*1.1f*(2+numOpponents) +
						textEntryBoardTextSize * 2.35f;

					float total=(v-maxXsize)/2;
					if (total<0) total=0;

					float curHeight= buttons[entriesInd[3]].offsetY+
						           buttons[entriesInd[3]].SizeY * 1.1f+total;

					textEntryBoard.DrawText((alignmentLeftBorder+alignmentRightBorder)/2-textEntryBoard.sizeX/2,
						curHeight,
						colWhite,
						textEntryBoardTextSize*1.5f,
						false,camera,light,counter,device);

					curHeight+=textEntryBoardTextSize*1.5f*1.3f;

					float xPos=0;
					float posXtitle=xPos;

					// Column 2 starts at the widest first-column cell times 1.2, and column 3
					// after the widest second-column cell. posXrate is then the table width.
					for (int f=0;f<(2+numOpponents)*3;f+=3)
					{
						if (xPos+textOpponents[f].sizeX*1.2f>posXtitle)
							posXtitle=xPos+textOpponents[f].sizeX*1.2f;
					}

					float posXtxt=posXtitle;
					for (int f=1;f<(2+numOpponents)*3;f+=3)
					{
						if (posXtitle+textOpponents[f].sizeX*1.2f>posXtxt)
							posXtxt=posXtitle+textOpponents[f].sizeX*1.2f;
					}

					float posXrate=posXtxt;
					for (int f=2;f<(2+numOpponents)*3;f+=3)
					{
						if (posXtxt+textOpponents[f].sizeX*1.2f>posXrate)
							posXrate=posXtxt+textOpponents[f].sizeX*1.2f;
					}

					// A table wider than the alignment span has its size and column starts divided
					// by the same ratio. For example, a width of 0.5 in a span of 0.4 divides
					// everything by 1.25.
					if (posXrate>alignmentRightBorder-alignmentLeftBorder)
					{
						textEntryBoardTextSize = textEntryBoardTextSize / (posXrate / (alignmentRightBorder - alignmentLeftBorder));
						posXtitle = posXtitle / (posXrate / (alignmentRightBorder - alignmentLeftBorder));
						posXtxt = posXtxt / (posXrate / (alignmentRightBorder - alignmentLeftBorder));
						posXrate = posXrate / (posXrate / (alignmentRightBorder - alignmentLeftBorder));
					}

					// deltaX centres the table in the alignment span.
					float deltaX=(alignmentRightBorder-alignmentLeftBorder-posXrate)/2;
					deltaX+=alignmentLeftBorder;
					xPos+=deltaX;
					posXtitle+=deltaX;
					posXtxt+=deltaX;


					for (int f=0;f<(2+numOpponents)*3;f+=3)
					{
						textOpponents[f].SetSize(textEntryBoardTextSize);
						textOpponents[f+1].SetSize(textEntryBoardTextSize);
						textOpponents[f+2].SetSize(textEntryBoardTextSize);

						textOpponents[f].DrawText(xPos,                 
							curHeight,colWhite,
							textEntryBoardTextSize,false,camera,light,counter,device);	
						// In rows after the first, the second and third cells are centred on the
						// first row's cells. The first row gets an extra gap of 0.4 of the text
						// size.
						float alignmentX=posXtitle;
						if (f>0)
							alignmentX+=textOpponents[1].sizeX/2-
										textOpponents[f+1].sizeX/2;
									   
						textOpponents[f+1].DrawText(alignmentX,curHeight,colWhite,		
							textEntryBoardTextSize,false,camera,light,counter,device);		

						float alignmentY=posXtxt;
						if (f>0)
							alignmentY+=textOpponents[2].sizeX/2-
										textOpponents[f+2].sizeX/2;

						textOpponents[f+2].DrawText(alignmentY,curHeight,colWhite,
						textEntryBoardTextSize,false,camera,light,counter,device);		
						curHeight+=textEntryBoardTextSize*1.1f;
						if (f==0)
							curHeight+=textEntryBoardTextSize*0.4f;
					}
				}

				// All four particle systems draw after the text, and each needs UpdateEffect and
				// CommitChanges before DrawParticles.
				sparksFire.UpdateEffect(camera,light,counter);
				sparksFire.effect.CommitChanges();
				sparksFire.DrawParticles(device,counter);

				sparksWater.UpdateEffect(camera,light,counter);
				sparksWater.effect.CommitChanges();
				sparksWater.DrawParticles(device,counter);

				sparksEarth.UpdateEffect(camera,light,counter);
				sparksEarth.effect.CommitChanges();
				sparksEarth.DrawParticles(device,counter);

				sparksWind.UpdateEffect(camera,light,counter);
				sparksWind.effect.CommitChanges();
				sparksWind.DrawParticles(device,counter);
			}


			if (forceMoveToInd>=0 && forceMoveToInd<entriesInd.Length)
			{
				// A target at or beyond the edge of the visible range scrolls to the sum of the
				// rows before it. For example, three rows of 0.05 give 0.165.
				bool recentered=forceMoveToInd<=firstButtonInColInd ||
								forceMoveToInd>=lastButtonInColInd;
				if (recentered)
				{
					float wantedPos=0;
					for (int f=0;f<forceMoveToInd;f++)
						wantedPos+=buttons[entriesInd[f]].sizeY*1.1f;

					wantedScrollPosition=wantedPos;
					if (forceMoveToInd<=lastButtonInColInd)
					{
						currentEntry=forceMoveToInd;
						PositionMouseAtEntry(parent);
						forceMoveToInd=-1;
					}
					else
					{
						// When the target is still below the visible range, the first visible
						// entry is selected and forceMoveToInd is kept, so a later frame retries
						// after scrolling.
						currentEntry=firstButtonInColInd;
						PositionMouseAtEntry(parent);
					}
				}
				else
				{
					currentEntry=forceMoveToInd;
					PositionMouseAtEntry(parent);
					forceMoveToInd=-1;
				}

			}
		}
	}
}
