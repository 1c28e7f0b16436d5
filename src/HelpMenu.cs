/*
 * Holds the in-game help as an ordered set of pages, each with a title, an optional image and a
 * list of styled text lines. HelpPage keeps four parallel per-line arrays (text, size, vertical
 * factor, colour), and every AddTextLine overload grows all four together so that one index
 * describes one line. DefaultHelpMenu is the static factory that builds seven fixed pages in
 * display order and stores them in pages. Building a menu means creating each page, setting its
 * image fields, appending lines top to bottom, and assigning the array last.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
	public class HelpMenu  
	{
		
		/// <summary>
		/// Page order in this array is the order the pages are listed in; the constructor leaves it
		/// null, so a menu made with new HelpMenu() has no pages until something assigns one, as
		/// DefaultHelpMenu does.
		/// </summary>
		public HelpPage[] pages;

		/// <summary>
		/// A single menu-wide factor defaulting to 0.35f, separate from the per-line textSize
		/// values stored on each page.
		/// </summary>
		public float textNormalSizeFactor = 0.35f;

		public HelpMenu()
		{
		}

		/// <summary>
		/// One help page; its public line arrays must stay the same length as each other and as
		/// numTexts, which holds as long as lines are added only through AddTextLine.
		/// </summary>
		public class HelpPage
		{
			public string title;
			
			/// <summary>
			/// When false, the image fields are still set by the default pages (some to just
			/// "menu/") but the flag marks the page as text-only.
			/// </summary>
			public bool isImage;
			public string imageFilename;
			/// <summary>
			/// Second image path paired with imageFilename; in the default pages it is the same
			/// base name with an NM suffix and a .jpg extension.
			/// </summary>
			public string imageFilenameNM;
            /// <summary>
            /// Defaults to 0.2f in the constructor; the default pages use 0.2f or 0.3f.
            /// </summary>
            public float imageSize;
			public bool isImageAtBottom = false;

			/// <summary>
			/// Count of lines added so far; kept equal to texts.Length by the AddTextLine overloads
			/// rather than computed from the arrays.
			/// </summary>
			public int numTexts;
			public string[] texts;
            public ColorValue[] textColv;
            public float[] textSize;
            /// <summary>
            /// Per-line vertical factor; the default pages use 1, 1.1, 1.5 and 2, with 1 as the
            /// fallback when an overload does not take it.
            /// </summary>
            public float[] textYPosMultFactor;

			/// <summary>
			/// Starts with zero-length arrays rather than null so the first AddTextLine has
			/// something to extend and numTexts (0) already matches every array length.
			/// </summary>
			public HelpPage()
			{
				title = "";
				isImage = false;
				imageFilename = "";
				imageFilenameNM = "";
				numTexts = 0;
				texts = new string[0];
				textColv = new ColorValue[0];
				textSize = new float[0];
				textYPosMultFactor = new float[0];
				imageSize = 0.2f;
				isImageAtBottom = false;
			}

            /// <summary>
            /// Full overload: appends one value to each of the four parallel arrays and bumps
            /// numTexts, so index numTexts-1 in every array refers to this line. Example: on a
            /// fresh page, AddTextLine("Fire", 1.5f, 1.1f, c) leaves numTexts 1, texts ["Fire"],
            /// textSize [1.5], textYPosMultFactor [1.1], textColv [c].
            /// </summary>
            public void AddTextLine(string txt, float size, float yposadd, ColorValue colv)
            {
				
                // Incremented before the arrays are extended, so if an append throws, numTexts is
                // already one ahead of the array lengths.
                this.numTexts++;
                // The array is replaced by the returned one, so any reference taken to the old
                // texts array beforehand no longer sees new lines.
                this.texts = CommonTasks.AddToArrayEnd(this.texts, txt);
                this.textSize = CommonTasks.AddToArrayEnd(this.textSize, size);
                this.textYPosMultFactor = CommonTasks.AddToArrayEnd(this.textYPosMultFactor, yposadd);
                this.textColv = CommonTasks.AddToArrayEnd(this.textColv, colv);
            }

            /// <summary>
            /// Same as the full overload but the colour is fixed to opaque white,
            /// ColorValue(1,1,1,1).
            /// </summary>
            public void AddTextLine(string txt, float size, float yposadd)
            {
				
                this.numTexts++;
                this.texts = CommonTasks.AddToArrayEnd(this.texts, txt);
                this.textSize = CommonTasks.AddToArrayEnd(this.textSize, size);
                this.textYPosMultFactor = CommonTasks.AddToArrayEnd(this.textYPosMultFactor, yposadd);
                this.textColv = CommonTasks.AddToArrayEnd(this.textColv, new ColorValue(1,1,1,1));
            }
			
            /// <summary>
            /// Size is given; the vertical factor falls back to 1f and the colour to opaque white.
            /// </summary>
            public void AddTextLine(string txt, float size)
            {
				
                this.numTexts++;
                this.texts = CommonTasks.AddToArrayEnd(this.texts, txt);
                this.textSize = CommonTasks.AddToArrayEnd(this.textSize, size);
                this.textYPosMultFactor = CommonTasks.AddToArrayEnd(this.textYPosMultFactor, 1f);
                this.textColv = CommonTasks.AddToArrayEnd(this.textColv, new ColorValue(1,1,1,1));
            }

			/// <summary>
			/// Every style value takes its default: size 1f, vertical factor 1f, opaque white.
			/// </summary>
			public void AddTextLine(string txt)
            {
				
                this.numTexts++;
                this.texts = CommonTasks.AddToArrayEnd(this.texts, txt);
                this.textSize = CommonTasks.AddToArrayEnd(this.textSize, 1f);
                this.textYPosMultFactor = CommonTasks.AddToArrayEnd(this.textYPosMultFactor, 1f);
                this.textColv = CommonTasks.AddToArrayEnd(this.textColv, new ColorValue(1,1,1,1));
            }
		}

		/// <summary>
		/// Builds a fresh menu on every call, so callers each get their own pages and can change
		/// them without affecting other copies.
		/// </summary>
		public static HelpMenu DefaultHelpMenu()
		{
			HelpMenu helpmenu = new HelpMenu();

			// Text-only page; the explicit image settings below repeat the constructor defaults.
			HelpPage introPage = new HelpPage();
			introPage.title = "Introduction";
			introPage.isImage = false;
			introPage.imageFilename = "";
			introPage.imageFilenameNM = "";
			introPage.imageSize = 0.2f;
			introPage.AddTextLine("You are in control of a high energy racing ball. Your goal is");
			// Passing 1 and 1.5f keeps normal size and white but gives this line a larger vertical
			// factor than the lines around it.
			introPage.AddTextLine("to win races and become the number one ranking racer.", 1, 1.5f);
			// A single-space line still counts in numTexts and takes a slot in all four arrays,
			// acting as a spacer.
			introPage.AddTextLine(" ");
			introPage.AddTextLine("Each ball is powered by an",1,1.1f);
			// A one-word line at size 1.5f sitting between two normal lines, so the keyword stands
			// out inside the sentence it completes.
			introPage.AddTextLine("elemental", 1.5f,1.1f);
			introPage.AddTextLine("in the center of the ball", 1f,1);
			introPage.AddTextLine(" ");
			introPage.AddTextLine("Before entering any race you must choose", 1f, 1.1f);
			introPage.AddTextLine("fire, water, earth or wind", 1.5f, 1.1f);
			introPage.AddTextLine("Your choice is for the race only and gives the ball");
			introPage.AddTextLine("slightly different properties.");
			introPage.AddTextLine(" ", 1f, 1);
			introPage.AddTextLine("Your basic default controls are", 1f, 1.5f);
			// Control names use size 1.2f with factor 1.1f, while the description under each uses
			// 1f with 1.5f, except the last, which ends on factor 1.
			introPage.AddTextLine("Rotate left and right",1.2f,1.1f);
			introPage.AddTextLine("Arrow keys, move mouse or gamepad analog joystick", 1f, 1.5f);
			introPage.AddTextLine("Accelerate",1.2f,1.1f);
			introPage.AddTextLine("Up arrow, mouse left button or gamepad button 4", 1f, 1.5f);
			introPage.AddTextLine("Speedboost",1.2f,1.1f);
			introPage.AddTextLine("X key, mouse right button or gamepad button 3", 1f, 1);
			introPage.AddTextLine(" ");
			introPage.AddTextLine("When the race starts, hit accelerate and try to get to the");
			introPage.AddTextLine("finish as fast as possible");
			introPage.AddTextLine(" ");
			introPage.AddTextLine("At the finish you may be awarded with",1, 1.1f);
			introPage.AddTextLine("stars", 1.5f, 1.1f);
			introPage.AddTextLine("which lets you enter other races. Finishing also earns",1, 1.1f);
			introPage.AddTextLine("elemental essence",1.5f, 1.1f);
			introPage.AddTextLine("which lets you purchase upgrades to");
			introPage.AddTextLine("energy, speedboost, grip and speed");
			

			// Image page: the picture is flagged to sit at the bottom and uses the
			// constructor-default size of 0.2f, set again here.
			HelpPage elementPage = new HelpPage();
			elementPage.title = "Elemental alignment";
			elementPage.isImage = true;
			elementPage.imageFilename = "menu/helpelementsimg.png";
			elementPage.imageFilenameNM = "menu/helpelementsimgNM.jpg";
			elementPage.imageSize = 0.2f;
			elementPage.isImageAtBottom = true;
			elementPage.AddTextLine("Fire", 1.5f, 1.1f);
			elementPage.AddTextLine("Has a base bonus of +100 energy, usefull for long speedboosts.");
			elementPage.AddTextLine(" ");
			elementPage.AddTextLine("Water", 1.5f, 1.1f);
			elementPage.AddTextLine("Increased speedboost efficiency. More energy is drained.");
			elementPage.AddTextLine(" ");
			elementPage.AddTextLine("Earth", 1.5f, 1.1f);
			elementPage.AddTextLine("Earth has better grip on all surfaces. Bounces less.");
			elementPage.AddTextLine("Not slowed as much by rough surfaces.");
			elementPage.AddTextLine(" ");
			elementPage.AddTextLine("Wind", 1.5f, 1.1f);
			elementPage.AddTextLine("Wind has a higher top-speed for normal acceleration");
			elementPage.AddTextLine("It suffers a traction penalty, bounces more and");
			elementPage.AddTextLine("is more hindered by rough surfaces");
			elementPage.AddTextLine(" ");
			elementPage.AddTextLine("Keep in mind that any upgrades you purchase later on");
			elementPage.AddTextLine("changes the properties of all elements");

			// Uses a larger image (0.3f) than the elements page, also placed at the bottom.
			HelpPage gameplayPage = new HelpPage();
			gameplayPage.title = "Gameplay";
			gameplayPage.isImage = true;
			gameplayPage.imageFilename = "menu/helpgauges.png";
			gameplayPage.imageFilenameNM = "menu/helpgaugesNM.jpg";
			gameplayPage.imageSize = 0.3f;
			gameplayPage.isImageAtBottom = true;
			gameplayPage.AddTextLine("Gauges and meters", 1.5f, 1.5f);
			gameplayPage.AddTextLine("From the left at the bottom of the screen", 1f, 1.5f);
			gameplayPage.AddTextLine("Speed (RPM)", 1.5f, 1.1f);
			gameplayPage.AddTextLine("Shows how fast the ball rotates", 1f, 1f);
			// Empty-string lines act as spacers exactly like the " " lines on the intro page; both
			// add one entry to every array.
			gameplayPage.AddTextLine("");
			gameplayPage.AddTextLine("Energy meter", 1.5f, 1.1f);
			gameplayPage.AddTextLine("Speedboosting drains energy. Energy is recharged with time.");
			gameplayPage.AddTextLine("The maximun amount of energy depends on the element you have");
			gameplayPage.AddTextLine("choosen for the race and how much energy upgrades you have.");
			gameplayPage.AddTextLine("");
			gameplayPage.AddTextLine("Progress bar", 1.5f, 1.1f);
			gameplayPage.AddTextLine("This shows the progress on the racetrack. Your ball is the");
			gameplayPage.AddTextLine("colored one.");
			gameplayPage.AddTextLine("");
			gameplayPage.AddTextLine("Position and Leaderboard", 1.5f, 1.1f);
			gameplayPage.AddTextLine("Shows your position in the race and a list of all competitors.");
			gameplayPage.AddTextLine("");
			gameplayPage.AddTextLine("Timer", 1.5f, 1.1f);
			gameplayPage.AddTextLine("Shows the race time in seconds and minutes. Some races have");
			gameplayPage.AddTextLine("a time limit, in which case the timer counts down to zero.");

			
			
			// Text-only page; imageFilename and imageFilenameNM are set to the bare folder "menu/"
			// while isImage stays false. isImageAtBottom keeps its constructor value of false.
			HelpPage tipsPage = new HelpPage();
			tipsPage.title = "Hints";
			tipsPage.isImage = false;
			tipsPage.imageFilename = "menu/";
			tipsPage.imageFilenameNM = "menu/";
			tipsPage.imageSize = 0.3f;
			tipsPage.AddTextLine("Elemental alignment", 1.5f, 1.1f);
			tipsPage.AddTextLine("Each element has its own strengths. Try different elements");
			tipsPage.AddTextLine("to find which one suits your style of racing the best.");
			tipsPage.AddTextLine("All elements are balanced in performance but you may find");
			tipsPage.AddTextLine("earth easiest to handle. Wind is perhaps hardest to handle");
			tipsPage.AddTextLine("but its speed makes it more likely to win if you got enough skill");
			tipsPage.AddTextLine("");
			tipsPage.AddTextLine("Racing", 1.5f, 1.1f);
			tipsPage.AddTextLine("Use speedboost! Speedboosting is most efficient when your");
			tipsPage.AddTextLine("speed is low. Since it takes a couple of seconds for the energy");
			tipsPage.AddTextLine("to start recharging, long burns are more efficient. Save");
			tipsPage.AddTextLine("some energy for steep climbs!");
			tipsPage.AddTextLine("");
			tipsPage.AddTextLine("Avoid the rough at the sides of the track and stay away from");
			tipsPage.AddTextLine("the railing since this slows the ball down.");
			tipsPage.AddTextLine("");
			tipsPage.AddTextLine("Upgrading", 1.5f, 1.1f);
			tipsPage.AddTextLine("Balance your upgrades to avoid too large penalties to the");
			tipsPage.AddTextLine("elements base bonuses. But always upgrade as much as you can.");
			tipsPage.AddTextLine("");
			tipsPage.AddTextLine("Choice of race", 1.5f, 1.1f);
			tipsPage.AddTextLine("A pole position will unlock lots of new races. Try all races");
			tipsPage.AddTextLine("without bypassing any to avoid finding yourself in too");
			tipsPage.AddTextLine("difficult competition. You can always compare your own");
			tipsPage.AddTextLine("ranking with your opponents on the race entry board before a race.");

			
			// Text-only page built like the hints page: folder-only image paths, isImage false,
			// size 0.3f.
			HelpPage upgradesPage = new HelpPage();
			upgradesPage.title = "Upgrades and bonuses";
			upgradesPage.isImage = false;
			upgradesPage.imageFilename = "menu/";
			upgradesPage.imageFilenameNM = "menu/";
			upgradesPage.imageSize = 0.3f;
			upgradesPage.AddTextLine("Base bonus", 1.5f, 1.1f);
			upgradesPage.AddTextLine("Each element has a base bonus:");
			upgradesPage.AddTextLine("Fire: +100 energy, water: +100 speedboost");
			upgradesPage.AddTextLine("Earth: +100 grip, wind +100 speed");
			upgradesPage.AddTextLine("When you choose an elemental alignment at the start of");
			upgradesPage.AddTextLine("a race, this bonus is added to your balls performance.");
			upgradesPage.AddTextLine("");
			upgradesPage.AddTextLine("Upgrades", 1.5f, 1.1f);
			upgradesPage.AddTextLine("At the end of a race you may purchase upgrades to energy,");
			upgradesPage.AddTextLine("speedboost, earth and speed. Each upgrade purchased will");
			upgradesPage.AddTextLine("add a bonus to these properties. The bonus depends on");
			upgradesPage.AddTextLine("your current choice of element. For example: fire recieves");
			upgradesPage.AddTextLine("+20 energy for each energy upgrade but water only +10.");
			upgradesPage.AddTextLine("");
			upgradesPage.AddTextLine("Balance", 1.5f, 1.1f);
			upgradesPage.AddTextLine("Energy is a fire property, speedboost belongs to water");
			upgradesPage.AddTextLine("Grip is for earth and speed is a wind property");
			upgradesPage.AddTextLine("");
			upgradesPage.AddTextLine("If you upgrades are not balanced you may receive some");
			upgradesPage.AddTextLine("amount of penalty to the base bonus. For example:");
			upgradesPage.AddTextLine("upgrading energy 3 levels higher than speedboost reduces");
			upgradesPage.AddTextLine("water speedboost base bonus to +70 but has no effect on energy.");
	
			// The shortest page, with one heading and three normal lines.
			HelpPage advancedPage = new HelpPage();
			advancedPage.title = "Advanced";
			advancedPage.isImage = false;
			advancedPage.imageFilename = "menu/";
			advancedPage.imageFilenameNM = "menu/";
			advancedPage.imageSize = 0.3f;
			advancedPage.AddTextLine("Super abilities", 1.5f, 1.1f);
			advancedPage.AddTextLine("Some races will award you a super-ability for completion.");
			advancedPage.AddTextLine("There are four different super-abilities. Study the");
			advancedPage.AddTextLine("descriptions and make your choice wisely.");
			
			// Image page; isImageAtBottom is set before imageSize here, which makes no difference
			// since both are plain field assignments.
			HelpPage technicalPage = new HelpPage();
			technicalPage.title = "Technical support";
			technicalPage.isImage = true;
			technicalPage.imageFilename = "menu/keyboardmousegamepadbar.png";
			technicalPage.imageFilenameNM = "menu/keyboardmousegamepadbarNM.jpg";
			technicalPage.isImageAtBottom = true;
			technicalPage.imageSize = 0.3f;
			technicalPage.AddTextLine("Framerate", 1.5f, 1.5f);
			// Factor 2 on the last line of a block is used on this page to separate sections,
			// where the other pages use an empty spacer line instead.
			technicalPage.AddTextLine("To make the game run smoother during gameplay try to:", 1f, 2);
			technicalPage.AddTextLine("- Quit any other programs you have running", 1f, 1.5f);
			technicalPage.AddTextLine("- Choose a lower resolution in the options-video menu", 1f, 1.5f);
			technicalPage.AddTextLine("- Make sure you have the latest drivers for the graphics card", 1f, 1.5f);
			technicalPage.AddTextLine("- Disconnect any extra monitors", 1f, 1.5f);
			technicalPage.AddTextLine("- Choose a lower graphics quality in the options-video menu", 1f, 2);
			technicalPage.AddTextLine("If the game will not start properly after a change in");
			technicalPage.AddTextLine("screen-resolution try starting the game in windowed mode");
			technicalPage.AddTextLine("from the Start-Programs-menu", 1f, 2);
			technicalPage.AddTextLine("Controls", 1.5f, 1.5f);
			technicalPage.AddTextLine("Keyboard, mouse and gamepad controls are managed in the");
			technicalPage.AddTextLine("options-controls menu. You may turn controls on or off, change");
			technicalPage.AddTextLine("keys or buttons and alter the sensitivity of the mouse when");
			technicalPage.AddTextLine("steering the ball.", 1f, 2);
			technicalPage.AddTextLine("To enable force-feedback vibrations for your gamepad, please make");
			technicalPage.AddTextLine("sure you have the proper drivers installed that came with the device.", 1f, 2);
			technicalPage.AddTextLine("For support and updates, please visit:", 1f, 1.5f);
			// Uses the two-argument overload, so this last line gets size 1.5f with the default
			// factor 1f and white colour.
			technicalPage.AddTextLine("www.gamestudio.example",1.5f);

			
			
			// The array order fixes page order: index 0 is the introduction and index 6 the
			// technical page. Pages built above but left out of this list would never reach the
			// menu.
			helpmenu.pages = new HelpPage[]
			{
				introPage,
				elementPage,
				gameplayPage,
				tipsPage,
				upgradesPage,
				advancedPage,
				technicalPage
				
			};


			
			return helpmenu;
		}
		
	}
}
