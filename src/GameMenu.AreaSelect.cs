/*
 * Builds the course-selection menu from the course list and the player's saved data, and shrinks
 * the menu buttons when they don't fit. SetupAreaSelectMenu reloads the player from disk, gathers
 * newly unlocked courses, calls StandardSetupMenu, then fills per-course arrays sized to
 * courses.Length. AdjustSize reads the entriesInd mapping that setup fills.
 */
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
namespace RollinCoaster
{
    /// <summary>
    /// this class creates and controls the game menu
    /// </summary>
    public static partial class GameMenu
    {
        public static void SetupAreaSelectMenu(RaceArea[] courses, PlayerData player, Device device, ref RaceArea currentArea)
        {
            lastEventPlayedIndexNumInMenu = -1; //no event is suggested
            // Reassigns only the local parameter, because player is not passed by ref, so the
            // caller keeps its own object.
            player = new PlayerData(GameSetup.appDatapath + "/" + GameSetup.playerPath + "/" + player.name + ".plr");
            player.CheckForUnlocked(courses, out newlyUnlockedCourses, out newlyUnlockedEvents);
            if (newlyUnlockedCourses.Length > 0)
            {
                // Only when a course was newly unlocked are the counter restarted and
                // isAllInMenuUnlocked cleared.
                unlockedCounter = 0.0f;
                isAllInMenuUnlocked = false;
            }
            StandardSetupMenu(courses.Length, MenuType.CourseSelect);
            isCoarseIsAvailable = new bool[courses.Length];
            coarseStarsNeededList = new int[courses.Length];
            title = "Course";
            menuTitle.SetText("Area");
            explText[0].SetText("Select course. Earn stars to unlock more courses.");
            explTextNum = 1;

            for (int i = 0; i < courses.Length; i++)
            {
                coarseStarsNeededList[i] = courses[i].starsNeeded;
                // A course is locked while the player's stars are below its requirement, e.g. 12
                // stars against 15 needed.
                isBlocked[i] = ((player.totalStars < courses[i].starsNeeded));
                isCoarseIsAvailable[i] = !isBlocked[i];
                if (courses[i].IsJustUnlocked(newlyUnlockedCourses))
                {
                    // A just-unlocked course is playable but still shown blocked, and becomes
                    // currentArea; with several, the last one in the array wins.
                    isBlocked[i] = true;
                    currentArea = courses[i];
                }
                if (courses[i].isDemoAvailable)
                    isOnlyInFullVersion[i] = false;
                else
                    isOnlyInFullVersion[i] = true;
                // Course buttons start at indexNumOfRaceAreaButtons, and entriesInd maps entry i
                // to its button.
                int buttonIndex = (indexNumOfRaceAreaButtons + i);
                entriesInd[i] = buttonIndex;
                buttons[buttonIndex].textObject.SetText(courses[i].name);
                buttons[buttonIndex].isAdjustWhenCurrent = false;
            }
            isDisplayInfoAtSideLoadNewText = true;
            displayInfoAtSideCounter = 0.0f;
            isDisplayInfoAtSide = true;
            infoAtSideYpos = 0.8f;
            isImageAtSideAtVeryTop = true;
            ScreenPass.alphaAddGoal = 0.2f;

            heartBeatVolumeGoal = 20;
        }


        public static void AdjustSize()
        {
            float sumYSize = upperButtonsBorder;
            for (int i = 0; i < entriesInd.Length; i++)
            {
                // Each button counts at 110% of its height to leave spacing.
                sumYSize += buttons[entriesInd[i]].sizeY * 1.1f;
            }
            if (sumYSize >= lowerButtonsBorder * 0.99f)
            {
                // E.g. borders 0.1 and 0.9 with a sum of 1.3 give ratio 1.5, so each button
                // shrinks to about 66% of its height.
                float ratio = (sumYSize - upperButtonsBorder) / (lowerButtonsBorder - upperButtonsBorder);
                sumYSize = upperButtonsBorder + menuTitle.sizeY * 1.0f;
                for (int i = 0; i < entriesInd.Length; i++)
                {
                    buttons[entriesInd[i]].Resize(buttons[entriesInd[i]].sizeY / ratio * 0.99f);
                }
            }
        }
    }
}
