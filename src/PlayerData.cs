/*
 * Holds one player's progress and reads and writes it as a binary player file. This covers stars,
 * unlocks, per-level best times and driving stats, awarded star breakdowns, opponents and cutscene
 * flags. The file constructor checks a leading format number and then reads every field in a fixed
 * order, and SaveToFile writes them in exactly that order, so a field added to one must be added
 * to the other at the same position. Per-level records are kept as parallel arrays keyed by a
 * level-index array, and they grow by copying into arrays one element longer. StoreUpdates and
 * RestoreUpdates snapshot and roll back the upgrade levels and essence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Security.AccessControl;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;



namespace RollinCoaster
{
    /// <summary>
    /// represents the player state to offline files
    /// </summary>
    public class PlayerData
    {
        /// <summary>
        /// Parallel with victoryFilenames and victoryIcons: a victory number is used as the same
        /// index into all three, so entries must stay in matching order and count.
        /// </summary>
        public static string[] victoryNames = new string[] { "first level completed", "completed a random level" };
        /// <summary>
        /// Filled by InitVictories with one texture per entry of victoryFilenames and null before
        /// that, so AddVictory needs InitVictories to have run before it reports a newly added
        /// victory.
        /// </summary>
        public static Texture[] victoryIcons;
        public static string[] victoryFilenames = new string[] { "medal0.png","random0.png"};

        /// <summary>
        /// The default constructor and SaveToFile both size this at 50 flags when it is created
        /// fresh.
        /// </summary>
        public bool[] isHasShowCutScene;

        public Opponent[] opponents;

        public bool[] isSpecialAbilityUnlocked;
        public string[] specialAbUnlockedEvents;
        /// <summary>
        /// essenceOld and updateLevelOld hold the snapshot taken by StoreUpdates, which
        /// RestoreUpdates copies back.
        /// </summary>
        public float essence;
        public float essenceOld;

        /// <summary>
        /// The default constructor gives four entries; updateLevelOld stays null until StoreUpdates
        /// is called.
        /// </summary>
        public float[] updateLevel;
        public float[] updateLevelOld;

        public string currentArea;
        public string currentRaceEvent;
        public string currentLevel;
        /// <summary>
        /// Static, so the end-screen message and icon set by AddVictory are shared by every
        /// PlayerData instance.
        /// </summary>
        public static string currentEndScreenString = "";
        public static string currentBallUnlockedString = "";
        public static Texture currentEndScreenIcon;
        public string[] unlockedCourses;
        public string[] unlockedEvents;
        public int totalStars;
        public string name;
        public int currentLevelIndex;
        /// <summary>
        /// Parallel arrays: levelsRecordTime[i] is the lowest total time recorded for the level
        /// whose index number is levelsTimed[i].
        /// </summary>
        public int[] levelsTimed;
        public float[] levelsRecordTime;

        /// <summary>
        /// Parallel with the four stat arrays below: entry i of each holds the highest value seen
        /// on the level whose index number is levelsStated[i].
        /// </summary>
        public int[] levelsStated;
        public float[] statRpmMax;
        public float[] statRpmMeanHighest;
        public float[] statSpeedMax;
        public float[] statSpeedMeanHighest;
        public float rpmMaxPlayer;
        public float rpmMeanPlayer;
        public float speedMaxPlayer;
        public float speedMeanPlayer;

        /// <summary>
        /// These two arrays are only loaded, null-guarded and saved in this class; nothing here
        /// updates them.
        /// </summary>
        public int[] statRailingHitsLeast;
        public int[] statLostBallsLeast;

        public string[] raceEventsCompleted;
        public int[] levelsGoldTimeAwarded;
        public int[] levelsGoldStarAwarded;
        public string[] raceEventsTried;
        public int[] victories;
        public bool[] unLocks;
        public bool[] isBallTypeUnlocked;

        /// <summary>
        /// Parallel arrays keyed by starsAwardedLevelIndices; SetStarsAwarded keeps, per level, the
        /// highest placing, time and pickup star counts seen.
        /// </summary>
        public int[] starsAwardedLevelIndices;
        public int[] starsAwardedPlacing;
        public int[] starsAwardedTimeBonus;
        public int[] starsAwardedPickupBonus; // Catch bonus
        /// <summary>
        /// Set by the file constructor: true when the file is missing, has a different format
        /// number, or fails part-way through reading.
        /// </summary>
        public bool isError;
        public int numTimesPlayedTotal;

        /// <summary>
        /// Written as the first int of every save and compared on load; a file starting with any
        /// other value is rejected by the loader.
        /// </summary>
        const int savefileNum = 1006;

        #region constructors
        /// <summary>
        /// Loads a player from a save file, setting isError instead of throwing for a missing file,
        /// a format mismatch or any exception while reading.
        /// </summary>
        public PlayerData(string filename)
        {
            FileStream fs;
            try
            {
                // Only FileNotFoundException is caught here; other failures to open the file reach
                // the caller.
                fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            }
            catch (FileNotFoundException ex)
            {
                if (GameSetup.DEBUG) MessageBox.Show("File not found. Unable to read player.\n" + ex.Message);
                isError = true;
                return;
            }


            BinaryReader r = new BinaryReader(fs);

            try
            {
                // A mismatch means the file uses a different layout, so reading stops at once and
                // the remaining fields keep their defaults.
                int savefilenum = r.ReadInt32();
                if (savefilenum != savefileNum)
                {
                    isError = true;
                    return;
                }
                // Each read below must match the write at the same position in SaveToFile; the
                // array helpers consume whatever layout the matching WriteToBinary call produced.
                name = r.ReadString();
                totalStars = r.ReadInt32();
                currentLevelIndex = r.ReadInt32();
                raceEventsCompleted = CommonTasks.StringArrayFromBinary(r);
                levelsGoldStarAwarded = CommonTasks.IntArrayFromBinary(r);
                levelsGoldTimeAwarded = CommonTasks.IntArrayFromBinary(r);
                raceEventsTried = CommonTasks.StringArrayFromBinary(r);
                victories = CommonTasks.IntArrayFromBinary(r);
                isBallTypeUnlocked = CommonTasks.BoolArrayFromBinary(r);
                unLocks = CommonTasks.BoolArrayFromBinary(r);
                currentArea = r.ReadString();
                levelsTimed = CommonTasks.IntArrayFromBinary(r);
                levelsRecordTime = CommonTasks.FloatArrayFromBinary(r);
                levelsStated = CommonTasks.IntArrayFromBinary(r);
                statLostBallsLeast = CommonTasks.IntArrayFromBinary(r);
                statRailingHitsLeast = CommonTasks.IntArrayFromBinary(r); ;
                statRpmMax = CommonTasks.FloatArrayFromBinary(r);
                statRpmMeanHighest = CommonTasks.FloatArrayFromBinary(r);
                statSpeedMax = CommonTasks.FloatArrayFromBinary(r);
                statSpeedMeanHighest = CommonTasks.FloatArrayFromBinary(r);
                rpmMaxPlayer = r.ReadSingle();
                rpmMeanPlayer = r.ReadSingle();
                speedMaxPlayer = r.ReadSingle();
                speedMeanPlayer = r.ReadSingle();
                unlockedCourses = CommonTasks.StringArrayFromBinary(r);
                unlockedEvents = CommonTasks.StringArrayFromBinary(r);
                essence = r.ReadSingle();
                updateLevel = CommonTasks.FloatArrayFromBinary(r);
                starsAwardedLevelIndices = CommonTasks.IntArrayFromBinary(r);
                starsAwardedPlacing = CommonTasks.IntArrayFromBinary(r);
                starsAwardedTimeBonus = CommonTasks.IntArrayFromBinary(r);
                starsAwardedPickupBonus = CommonTasks.IntArrayFromBinary(r);
                isSpecialAbilityUnlocked = CommonTasks.BoolArrayFromBinary(r);
                specialAbUnlockedEvents = CommonTasks.StringArrayFromBinary(r);

                // After loading, the entry that Opponent.PlayerIndex picks out gets the stored
                // player name, so the opponent list always shows this player's current name.
                opponents = Opponent.LoadOpponents(r);
                opponents[Opponent.PlayerIndex(opponents)].name = name;
                isHasShowCutScene = CommonTasks.BoolArrayFromBinary(r);
                numTimesPlayedTotal = r.ReadInt32();
            }
            catch (EndOfStreamException)
            {
                // A file that ends early, for example one written with fewer fields, lands here;
                // fields read before the failure keep their loaded values.
                isError = true;
                return;

            }
            catch (Exception)
            {
                isError = true;
                return;
            }
            // The reader and stream are closed, and isError cleared, only on the successful path.
            r.Close();
            fs.Close();
            isError = false;
        }

        /// <summary>
        /// Creates a fresh player named "Player1" in the default area. Fields not assigned here
        /// stay null, and SaveToFile and the star and time methods replace such nulls with empty
        /// arrays before they use them.
        /// </summary>
        public PlayerData()
        {
            totalStars = 0;
            name = "Player1";
            currentLevelIndex = 0;
            raceEventsCompleted = new string[0];
            levelsGoldStarAwarded = new int[0];
            levelsGoldTimeAwarded = new int[0];
            levelsTimed = new int[0];
            levelsRecordTime = new float[0];
            raceEventsTried = new string[0];
            victories = new int[0];
            isBallTypeUnlocked = new bool[20];
            unLocks = new bool[100];
            updateLevel = new float[4];
            currentArea = "Laguna"; // default
            opponents = Opponent.DefaultOpponents();
            // Same name synchronisation as in the file constructor, so the player's opponent entry
            // carries "Player1".
            opponents[Opponent.PlayerIndex(opponents)].name = name;
            isHasShowCutScene = new bool[50];

        }
        #endregion

        #region score and star access
        /// <summary>
        /// Returns the placing stars stored for a level index, or 0 when that level has none. If
        /// the star arrays are null, all four are created empty together so they stay parallel for
        /// later calls. The lookup is a linear scan that stops at the first match.
        /// </summary>
        public int CheckForStarsAwardedPlacing(int indexNum)
        {
            if (starsAwardedLevelIndices == null)
            {
                starsAwardedLevelIndices = new int[0];
                starsAwardedPickupBonus = new int[0];
                starsAwardedPlacing = new int[0];
                starsAwardedTimeBonus = new int[0];
                return 0;
            }
            else
            {
                int storeIndex = -1;
                for (int i = 0; i < starsAwardedLevelIndices.Length; i++)
                {
                    if (starsAwardedLevelIndices[i] == indexNum)
                    {
                        storeIndex = i;
                        break;
                    }
                }
                // Example: with indices {3, 7} and placing {2, 1}, asking for 7 gives storeIndex 1
                // and returns 1, while asking for 5 returns 0.
                if (storeIndex == -1) return 0;
                else return starsAwardedPlacing[storeIndex];
            }

        }
        /// <summary>
        /// Same lookup as CheckForStarsAwardedPlacing but returns the time-bonus stars; a null set
        /// of arrays is initialised empty and gives 0.
        /// </summary>
        public int CheckForStarsAwardedTimeBonus(int indexNum)
        {
            if (starsAwardedLevelIndices == null)
            {
                starsAwardedLevelIndices = new int[0];
                starsAwardedPickupBonus = new int[0];
                starsAwardedPlacing = new int[0];
                starsAwardedTimeBonus = new int[0];
                return 0;
            }
            else
            {
                int storeIndex = -1;
                for (int i = 0; i < starsAwardedLevelIndices.Length; i++)
                {
                    if (starsAwardedLevelIndices[i] == indexNum)
                    {
                        storeIndex = i;
                        break;
                    }
                }
                if (storeIndex == -1) return 0;
                else return starsAwardedTimeBonus[storeIndex];
            }
        }
        /// <summary>
        /// Same lookup again, returning the pickup-bonus stars stored for the level, or 0.
        /// </summary>
        public int CheckForStarsAwardedPickupBonus(int indexNum)
        {
            if (starsAwardedLevelIndices == null)
            {
                starsAwardedLevelIndices = new int[0];
                starsAwardedPickupBonus = new int[0];
                starsAwardedPlacing = new int[0];
                starsAwardedTimeBonus = new int[0];
                return 0;
            }
            else
            {
                int storeIndex = -1;
                for (int i = 0; i < starsAwardedLevelIndices.Length; i++)
                {
                    if (starsAwardedLevelIndices[i] == indexNum)
                    {
                        storeIndex = i;
                        break;
                    }
                }
                if (storeIndex == -1) return 0;
                else return starsAwardedPickupBonus[storeIndex];
            }
        }
        /// <summary>
        /// Records stars for a level. A new level index is appended with the given values; for a
        /// known index each of the three components is raised independently to the larger of old
        /// and new. Example: stored placing/pickup/time (2, 1, 0) and a call with (1, 2, 1) leaves
        /// (2, 2, 1).
        /// </summary>
        public void SetStarsAwarded(int indexNum, int starsPlacing, int starsPickup, int starsTime)
        {
            if (starsAwardedLevelIndices == null)
            {
                starsAwardedLevelIndices = new int[0];
                starsAwardedPickupBonus = new int[0];
                starsAwardedPlacing = new int[0];
                starsAwardedTimeBonus = new int[0];
            }
            int storeIndex = -1;
            for (int i = 0; i < starsAwardedLevelIndices.Length; i++)
            {
                if (starsAwardedLevelIndices[i] == indexNum)
                {
                    storeIndex = i;
                    break;
                }
            }
            // this index doesnt exist as yet ... append it to stored level stuff
            if (storeIndex == -1)
            {
                // Append: with two stored levels, four arrays of length 3 are made, entries 0 and
                // 1 are copied, and the new level goes in slot 2 of each, which keeps the arrays
                // parallel.
                int[] indicesNew = new int[starsAwardedLevelIndices.Length + 1];
                int[] placingNew = new int[starsAwardedLevelIndices.Length + 1];
                int[] pickupNew = new int[starsAwardedLevelIndices.Length + 1];
                int[] timeNew = new int[starsAwardedLevelIndices.Length + 1];
                for (int i = 0; i < starsAwardedLevelIndices.Length; i++)
                {
                    indicesNew[i] = starsAwardedLevelIndices[i];
                    placingNew[i] = starsAwardedPlacing[i];
                    pickupNew[i] = starsAwardedPickupBonus[i];
                    timeNew[i] = starsAwardedTimeBonus[i];
                }
                indicesNew[starsAwardedLevelIndices.Length] = indexNum;
                placingNew[starsAwardedLevelIndices.Length] = starsPlacing;
                pickupNew[starsAwardedLevelIndices.Length] = starsPickup;
                timeNew[starsAwardedLevelIndices.Length] = starsTime;
                starsAwardedLevelIndices = indicesNew;
                starsAwardedPickupBonus = pickupNew;
                starsAwardedPlacing = placingNew;
                starsAwardedTimeBonus = timeNew;
            }
            // the index already exists..
            else
            {
                // already entired into memory modify if star awarded is better
                if (starsPlacing > starsAwardedPlacing[storeIndex])
                {
                    starsAwardedPlacing[storeIndex] = starsPlacing;
                }
                if (starsPickup > starsAwardedPickupBonus[storeIndex])
                {
                    starsAwardedPickupBonus[storeIndex] = starsPickup;
                }
                if (starsTime > starsAwardedTimeBonus[storeIndex])
                {
                    starsAwardedTimeBonus[storeIndex] = starsTime;
                }
            }

        }
        /// <summary>
        /// Adds the course name through AddUniqueToArray and assigns the returned array back; the
        /// added flag is not used.
        /// </summary>
        public void SetCourseAsUnlocked(string courseName)
        {
            if (unlockedCourses == null) unlockedCourses = new string[0];
            bool needsAdd;
            unlockedCourses = CommonTasks.AddUniqueToArray(unlockedCourses, courseName, out needsAdd);
        }
        /// <summary>
        /// Same as SetCourseAsUnlocked, for event names.
        /// </summary>
        public void SetEventAsUnlocked(string eventName)
        {
            if (unlockedEvents == null) unlockedEvents = new string[0];
            bool needsAdd;
            unlockedEvents = CommonTasks.AddUniqueToArray(unlockedEvents, eventName, out needsAdd);
        }
        /// <summary>
        /// Reports the areas and events the player's star total now reaches but which are not yet
        /// in the unlocked name lists. It does not add them to those lists; the caller uses
        /// SetCourseAsUnlocked and SetEventAsUnlocked for that. Only items with starsNeeded from 1
        /// up to totalStars qualify, so an item needing 0 or fewer stars is never reported.
        /// Example: with 12 stars, an area needing 10 is reported and one needing 15 is not.
        /// </summary>
        public void CheckForUnlocked(RaceArea[] courses, out RaceArea[] newlyUnlockedCourses, out RaceEvent[] newlyUnlockedEvents)
        {
            // by default, are empty
            newlyUnlockedCourses = new RaceArea[0];
            newlyUnlockedEvents = new RaceEvent[0];

            if (unlockedCourses == null) unlockedCourses = new string[0];
            if (unlockedEvents == null) unlockedEvents = new string[0];

            // go to the list of areas and check for courses that need to be unlocked
            int storeIndex;


            // Events are checked for every area, including areas that are not yet reachable.
            foreach (RaceArea race in courses)
            {
                // can be unlocked
                if (race.starsNeeded <= totalStars && race.starsNeeded > 0)
                {
                    // they havent added this into the unlocked list
                    if (!CommonTasks.IsIn(unlockedCourses, race.name, out storeIndex))
                    {
                        // add it to the newly unlocked list..
                        RaceArea[] newNewlyUnlockedCourses = new RaceArea[newlyUnlockedCourses.Length + 1];
                        // The result arrays grow by one element per find, keeping the order in
                        // which the areas and events appear.
                        for (int i = 0; i < newlyUnlockedCourses.Length; i++)
                        {
                            newNewlyUnlockedCourses[i] = newlyUnlockedCourses[i];
                        }
                        newNewlyUnlockedCourses[newlyUnlockedCourses.Length] = race;
                        newlyUnlockedCourses = newNewlyUnlockedCourses;
                    }
                }
                // A NullReferenceException while walking an area's events (a null events array or
                // a null entry) ends the scan of that area only. Events already collected are
                // kept, and the next area is still checked.
                try
                {
                    foreach (RaceEvent currentRaceEvent in race.events)
                    {
                        // You can unlock this event
                        if (currentRaceEvent.starsNeeded <= totalStars && currentRaceEvent.starsNeeded > 0)
                        {
                            if (!CommonTasks.IsIn(unlockedEvents, currentRaceEvent.name, out storeIndex))
                            {
                                // add it to this area
                                RaceEvent[] newNewlyUnlockedEvents = new RaceEvent[newlyUnlockedEvents.Length + 1];
                                for (int i = 0; i < newlyUnlockedEvents.Length; i++)
                                {
                                    newNewlyUnlockedEvents[i] = newlyUnlockedEvents[i];
                                }
                                newNewlyUnlockedEvents[newlyUnlockedEvents.Length] = currentRaceEvent;
                                newlyUnlockedEvents = newNewlyUnlockedEvents;
                            }
                        }
                    }
                }
                catch (NullReferenceException) { }
            }
            // Only newly reachable courses set this flag; newly reachable events alone leave it
            // untouched.
            if (newlyUnlockedCourses.Length > 0) Intro.isNewPartUnlocked = true;
        }

        /// <summary>
        /// returns the time for this race event or if none exists a defaulted time
        /// </summary>
        /// <returns></returns>
        public string RecordTimeString(Track level)
        {
            // Placeholder shown when the level has no recorded time.
            string returnArg = "-:--:--";
            if (levelsTimed == null)
            {
                return returnArg;
            }
            if (levelsTimed.Length == 0)
            {
                return returnArg;
            }
            else
            {
                bool found = false;
                int index = 0; ;
                for (int i = 0; i < levelsTimed.Length; i++)
                {
                    if (levelsTimed[i] == level.indexNum)
                    {
                        found = true;
                        index = i;
                        break;
                    }
                }
                if (found)
                {
                    // levelsRecordTime is read at the same index as the match in levelsTimed,
                    // which relies on the two arrays staying parallel.
                    returnArg = CommonTasks.MinuteSecHundrethString(levelsRecordTime[index]);
                    return returnArg;
                }
                else return returnArg;
            }
        }
        /// <summary>
        /// Stores totalTime as the level's record when it is the first time for that level or
        /// strictly lower than the stored one, and returns true in those cases. oldRecord stays 0
        /// and the old string keeps the placeholder when no earlier time exists. Example: stored
        /// 95.5 and new 93.2 gives oldRecord 95.5, the store becomes 93.2, and it returns true; an
        /// equal time returns false and changes nothing.
        /// </summary>
        public bool CheckLevelTotalTimeForRecord(TrackRaceData raceData, float totalTime,
                                        out float oldRecord, out string oldRecordTimeString, out string newRecordTimeString)
        {
            oldRecord = 0.0f;
            newRecordTimeString = CommonTasks.MinuteSecHundrethString(totalTime);
            oldRecordTimeString = "-:--:--";
            if (levelsTimed == null)
            {
                levelsTimed = new int[0];
                levelsRecordTime = new float[0];
            }
            // First time recorded for any level: both arrays are replaced by single-entry arrays.
            if (levelsTimed.Length == 0)
            {
                levelsTimed = new int[1];
                levelsTimed[0] = raceData.indexNum;
                levelsRecordTime = new float[1];
                levelsRecordTime[0] = totalTime;
                return true;
            }
            else
            {
                bool found = false;
                int index = 0; ;
                for (int i = 0; i < levelsTimed.Length; i++)
                {
                    if (levelsTimed[i] == raceData.indexNum)
                    {
                        found = true;
                        index = i;
                        break;
                    }
                }
                if (found)
                {
                    oldRecord = levelsRecordTime[index];
                    oldRecordTimeString = CommonTasks.MinuteSecHundrethString(levelsRecordTime[index]);
                    // Lower is better here, unlike the RPM and speed stats, where higher wins.
                    if (totalTime < levelsRecordTime[index])
                    {
                        levelsRecordTime[index] = totalTime;

                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // Level not yet timed: both arrays are copied into ones a slot longer, with
                    // the new level and its time in the last slot.
                    int[] levelsTimedNew = new int[levelsTimed.Length + 1];
                    float[] levelRecordTimeNew = new float[levelsRecordTime.Length + 1];
                    for (int i = 0; i < levelsTimed.Length; i++)
                    {
                        levelsTimedNew[i] = levelsTimed[i];
                        levelRecordTimeNew[i] = levelsRecordTime[i];

                    }
                    levelsTimedNew[levelsTimed.Length] = raceData.indexNum;
                    levelRecordTimeNew[levelsTimed.Length] = totalTime;

                    levelsTimed = levelsTimedNew;
                    levelsRecordTime = levelRecordTimeNew;

                    return true;
                }
            }
        }
        #endregion

        /// <summary>
        /// Loads one texture per victory file from the art folder with the given device; it must
        /// run before AddVictory can report a new victory.
        /// </summary>
        public static void InitVictories(Device device)
        {
            victoryIcons = new Texture[victoryFilenames.Length];
            for (int i = 0; i < victoryFilenames.Length; i++)
            {
                victoryIcons[i] = CommonTasks.LoadTexture(device, GameSetup.artPath + "/" + victoryFilenames[i]);
            }
        }


        /// <summary>
        /// Saves under the player folder with the player's name as file name, for example
        /// "Player1.plr", so renaming the player changes which file is written.
        /// </summary>
        public bool SaveToFile()
        {
            bool returnArgs;
            returnArgs = this.SaveToFile(GameSetup.appDatapath + "/" + GameSetup.playerPath + "/" + name + ".plr");
            return returnArgs;
        }

        public bool SaveToFile(string filename)
        {
            // Any existing file is deleted first. If that fails, the method returns false and the
            // old file remains.
            if (File.Exists(filename))
            {
                try
                {
                    File.Delete(filename);
                }
                catch (Exception ex)
                {
                    if (GameSetup.DEBUG) MessageBox.Show("Error when trying to delete old player-file: " + ex.Message);
                    return false;
                }
            }
            FileStream fs;
            try
            {
                // FileMode.Create with a 64-byte buffer; the share flags let other handles read,
                // write or delete the file while it is open.
                fs = new FileStream(filename, FileMode.Create, FileSystemRights.FullControl, FileShare.Read | FileShare.Write | FileShare.Delete, 64, FileOptions.None);
            }
            catch (Exception ex)
            {
                if (GameSetup.DEBUG) MessageBox.Show("Error while trying to create file: " + ex.Message + "\nUnable to save player");
                return false;
            }

            // Missing arrays become empty ones before writing, while the ability and cutscene
            // flags get the same default sizes used elsewhere (4 and 50). This way every slot the
            // loader expects is written.
            if (levelsTimed == null) levelsTimed = new int[0];
            if (levelsStated == null) levelsStated = new int[0];
            if (statLostBallsLeast == null) statLostBallsLeast = new int[0];
            if (statRailingHitsLeast == null) statRailingHitsLeast = new int[0];
            if (levelsRecordTime == null) levelsRecordTime = new float[0];
            if (statRpmMax == null) statRpmMax = new float[0];
            if (statRpmMeanHighest == null) statRpmMeanHighest = new float[0];
            if (statSpeedMax == null) statSpeedMax = new float[0];
            if (statSpeedMeanHighest == null) statSpeedMeanHighest = new float[0];
            if (isSpecialAbilityUnlocked == null) isSpecialAbilityUnlocked = new bool[4];
            if (specialAbUnlockedEvents == null) specialAbUnlockedEvents = new string[0];
            if (isHasShowCutScene == null) isHasShowCutScene = new bool[50];


            BinaryWriter w = new BinaryWriter(fs);
            try
            {

                // The write order below must match the read order in the file constructor exactly,
                // starting with the format number.
                w.Write(savefileNum);
                w.Write(name);
                w.Write(totalStars);
                w.Write(currentLevelIndex);
                CommonTasks.WriteToBinary(raceEventsCompleted, w);
                CommonTasks.WriteToBinary(levelsGoldStarAwarded, w);
                CommonTasks.WriteToBinary(levelsGoldTimeAwarded, w);
                CommonTasks.WriteToBinary(raceEventsTried, w);
                CommonTasks.WriteToBinary(victories, w);
                CommonTasks.WriteToBinary(isBallTypeUnlocked, w);
                CommonTasks.WriteToBinary(unLocks, w);
                w.Write(currentArea);
                CommonTasks.WriteToBinary(levelsTimed, w);
                CommonTasks.WriteToBinary(levelsRecordTime, w);
                CommonTasks.WriteToBinary(levelsStated, w);
                CommonTasks.WriteToBinary(statLostBallsLeast, w);
                CommonTasks.WriteToBinary(statRailingHitsLeast, w);
                CommonTasks.WriteToBinary(statRpmMax, w);
                CommonTasks.WriteToBinary(statRpmMeanHighest, w);
                CommonTasks.WriteToBinary(statSpeedMax, w);
                CommonTasks.WriteToBinary(statSpeedMeanHighest, w);
                w.Write(rpmMaxPlayer);
                w.Write(rpmMeanPlayer);
                w.Write(speedMaxPlayer);
                w.Write(speedMeanPlayer);

                // These lists and the star arrays may still be null for a player built with the
                // default constructor, so they are guarded here rather than above.
                if (unlockedCourses == null) unlockedCourses = new string[0];
                if (unlockedEvents == null) unlockedEvents = new string[0];
                CommonTasks.WriteToBinary(unlockedCourses, w);
                CommonTasks.WriteToBinary(unlockedEvents, w);
                w.Write(essence);
                CommonTasks.WriteToBinary(updateLevel, w);

                if (starsAwardedLevelIndices == null) starsAwardedLevelIndices = new int[0];
                if (starsAwardedPlacing == null) starsAwardedPlacing = new int[0];
                if (starsAwardedTimeBonus == null) starsAwardedTimeBonus = new int[0];
                if (starsAwardedPickupBonus == null) starsAwardedPickupBonus = new int[0];
                CommonTasks.WriteToBinary(starsAwardedLevelIndices, w);
                CommonTasks.WriteToBinary(starsAwardedPlacing, w);
                CommonTasks.WriteToBinary(starsAwardedTimeBonus, w);
                CommonTasks.WriteToBinary(starsAwardedPickupBonus, w);
                CommonTasks.WriteToBinary(isSpecialAbilityUnlocked, w);
                CommonTasks.WriteToBinary(specialAbUnlockedEvents, w);

                // Opponents, cutscene flags and play count close the file, in the same order the
                // loader reads them.
                Opponent.SaveOpponents(opponents, w);
                CommonTasks.WriteToBinary(isHasShowCutScene, w);

                w.Write(numTimesPlayedTotal);

            }
            catch (Exception ex)
            {
                if (GameSetup.DEBUG) MessageBox.Show("Error while trying to write file: " + ex.Message + "\nUnable to save player");
                return false;
            }
            // Streams are closed only when every write succeeded; a write exception returns false
            // instead.
            w.Close();
            fs.Close();
            return true;
        }


        /// <summary>
        /// Sets currentArea to the name of the track Track.CurrentLevel picks for this player, and
        /// leaves it unchanged when no track is returned.
        /// </summary>
        public void CheckCurrent(Track[] levels)
        {
            Track currentLevel = Track.CurrentLevel(levels, this);
            if (currentLevel != null)
            {
                currentArea = currentLevel.name;
            }
        }


        /// <summary>
        /// Adds the victory number once. When AddUniqueToArray reports it was added, the shared
        /// end-screen text and icon describe it; otherwise both are cleared so the end screen shows
        /// nothing. Example: victoryNum 1, new, gives "You recieved completed a random level medal"
        /// with the icon loaded from random0.png.
        /// </summary>
        public void AddVictory(int victoryNum)
        {
            bool needsAdd;
            victories = CommonTasks.AddUniqueToArray(victories, victoryNum, out needsAdd);
            if (needsAdd)
            {
                currentEndScreenString = "You recieved " + victoryNames[victoryNum]
                    + " medal";
                currentEndScreenIcon = victoryIcons[victoryNum];
            }
            else
            {
                currentEndScreenString = "";
                currentEndScreenIcon = null;
            }
        }


        #region race setting / logic
        /// <summary>
        /// Race events are tracked by name, so two events sharing a name share completion state.
        /// </summary>
        public bool IsRaceEventCompleted(RaceEvent race)
        {
            bool returnArg;
            int index;
            returnArg = CommonTasks.IsIn(raceEventsCompleted, race.name, out index);
            return returnArg;

        }
        public bool IsRaceEventTried(RaceEvent race)
        {
            bool returnArg;
            int index;
            returnArg = CommonTasks.IsIn(raceEventsTried, race.name, out index);
            return returnArg;
        }
        public bool IsRaceAlreadyUnlockedSpecAb(RaceEvent currentRace)
        {
            bool returnArg;
            int index;
            returnArg = CommonTasks.IsIn(specialAbUnlockedEvents, currentRace.name, out index);
            return returnArg;
        }
        /// <summary>
        /// Gold awards are keyed by the level's indexNum rather than its name.
        /// </summary>
        public bool IsLevelGoldStarsAwarded(Track level)
        {
            bool returnArg;
            int index;
            returnArg = CommonTasks.IsIn(levelsGoldStarAwarded, level.indexNum, out index);
            return returnArg;
        }
        public bool IsLevelGoldTimeAwarded(Track level)
        {
            bool returnArg;
            int index;
            returnArg = CommonTasks.IsIn(levelsGoldTimeAwarded, level.indexNum, out index);
            return returnArg;
        }
        /// <summary>
        /// Records that this race has already granted a special ability, so
        /// IsRaceAlreadyUnlockedSpecAb returns true for it afterwards.
        /// </summary>
        public void RaceUnlockedSpecAb(RaceEvent currentRace)
        {
            bool needsAdd;
            specialAbUnlockedEvents = CommonTasks.AddUniqueToArray(specialAbUnlockedEvents, currentRace.name, out needsAdd);

        }
        public void SetRaceEventCompleted(RaceEvent race)
        {
            bool needsAdd;
            raceEventsCompleted = CommonTasks.AddUniqueToArray(raceEventsCompleted, race.name, out needsAdd);
        }
        public void SetRaceEventTried(RaceEvent race)
        {
            bool needsAdd;
            raceEventsTried = CommonTasks.AddUniqueToArray(raceEventsTried, race.name, out needsAdd);
        }
        public void LevelGoldStarsCompleted(Track currentLevel)
        {
            bool needsAdd;
            levelsGoldStarAwarded = CommonTasks.AddUniqueToArray(levelsGoldStarAwarded, currentLevel.indexNum, out needsAdd);
        }
        public void LevelGoldTimeCompleted(Track currentLevel)
        {
            bool needsAdd;
            levelsGoldTimeAwarded = CommonTasks.AddUniqueToArray(levelsGoldTimeAwarded, currentLevel.indexNum, out needsAdd);
        }
        #endregion

        /// <summary>
        /// Compares a run's RPM and speed figures with the level's stored highs and keeps each
        /// higher value separately. It returns true if any of the four improved, and sets one
        /// record flag per stat. Display strings use one decimal with culture group separators, and
        /// RPM is shown times ten: an rpmMax of 312.34 prints as "3,123.4" in an English culture.
        /// Old strings stay "---" when the level has no stored stats.
        /// </summary>
        internal bool CheckLevelRPMForRecord(TrackRaceData raceData, float rpmMax, float rpmMean, float speedMax, float speedMean,
            out string oldRpmMaxString, out string newRpmMaxString,
            out string oldRpmMeanString, out string newRpmMeanString,
            out string oldSpeedMaxString, out string newSpeedMaxString,
            out string oldSpeedMeanString, out string newSpeedMeanString,
            out bool isRecordRpmMax, out bool isRecordRpmMean,
             out bool isRecordSpeedMax, out bool isRecordSpeedMean)
        {
            isRecordRpmMax = false;
            isRecordRpmMean = false;
            isRecordSpeedMean = false;
            isRecordSpeedMax = false;

            newRpmMaxString = (rpmMax * 10.0f).ToString("N1");
            oldRpmMaxString = "---";
            newRpmMeanString = (rpmMean * 10.0f).ToString("N1");
            oldRpmMeanString = "---";
            newSpeedMaxString = (speedMax).ToString("N1");
            oldSpeedMaxString = "---";
            newSpeedMeanString = (speedMean).ToString("N1");
            oldSpeedMeanString = "---";

            // Null stat arrays are created empty together so the five parallel arrays stay the
            // same length.
            if (levelsStated == null)
            {
                levelsStated = new int[0];
                statRpmMax = new float[0];
                statRpmMeanHighest = new float[0];
                statSpeedMax = new float[0];
                statSpeedMeanHighest = new float[0];

            }
            // When levelsTimed is empty, the stat arrays are replaced by single-entry arrays for
            // this level and all four stats are reported as records.
            if (levelsTimed.Length == 0)
            {
                levelsStated = new int[1];
                levelsStated[0] = raceData.indexNum;
                statRpmMax = new float[1];
                statRpmMax[0] = rpmMax;
                statRpmMeanHighest = new float[1];
                statRpmMeanHighest[0] = rpmMean;
                statSpeedMax = new float[1];
                statSpeedMax[0] = speedMax;
                statSpeedMeanHighest = new float[1];
                statSpeedMeanHighest[0] = speedMean;
                isRecordRpmMax = true;
                isRecordRpmMean = true;
                isRecordSpeedMean = true;
                isRecordSpeedMax = true;
                return true;
            }
            else
            {
                bool found = false;
                int index = 0; ;
                // Linear search of levelsStated; the first matching level index wins.
                for (int i = 0; i < levelsStated.Length; i++)
                {
                    if (levelsStated[i] == raceData.indexNum)
                    {
                        found = true;
                        index = i;
                        break;
                    }
                }
                // exists.. change to fit new thing if one is present..
                if (found)
                {
                    float oldRpmMax = statRpmMax[index];
                    oldRpmMaxString = (oldRpmMax * 10.0f).ToString("N1");
                    // Each stat counts as a record only when strictly greater than the stored
                    // value. Example: stored rpmMax 30.0 and rpmMean 20.0 with a run of 31.0 and
                    // 19.5 records only rpmMax and still returns true.
                    if (rpmMax > statRpmMax[index])
                    {
                        isRecordRpmMax = true;
                        statRpmMax[index] = rpmMax;
                    }
                    float oldRpmMean = statRpmMeanHighest[index];
                    oldRpmMeanString = (oldRpmMean * 10.0f).ToString("N1");
                    if (rpmMean > statRpmMeanHighest[index])
                    {
                        isRecordRpmMean = true;
                        statRpmMeanHighest[index] = rpmMean;
                    }


                    float oldSpeedMax = statSpeedMax[index];
                    oldSpeedMaxString = (oldSpeedMax).ToString("N1");
                    if (speedMax > statSpeedMax[index])
                    {
                        isRecordSpeedMax = true;
                        statSpeedMax[index] = speedMax;
                    }
                    float oldSpeedMean = statSpeedMeanHighest[index];
                    oldSpeedMeanString = (oldSpeedMean).ToString("N1");
                    if (speedMean > statSpeedMeanHighest[index])
                    {
                        isRecordSpeedMean = true;
                        statSpeedMeanHighest[index] = speedMean;
                    }
                    // True when at least one of the four stats beat its stored value.
                    if (isRecordRpmMax || isRecordRpmMean || isRecordSpeedMax || isRecordSpeedMean) return true;
                    else return false;
                }
                else
                {
                    // Level not yet stated: all five arrays are copied into ones a slot longer,
                    // the run's values go in the last slot, and every stat counts as a record.
                    int[] levelsTimedNew = new int[levelsStated.Length + 1];
                    float[] statRpmMaxNew = new float[statRpmMax.Length + 1];
                    float[] statRpmMeanHighestNew = new float[statRpmMeanHighest.Length + 1];
                    float[] statSpeedMaxNew = new float[statSpeedMax.Length + 1];
                    float[] statSpeedMeanHighestNew = new float[statSpeedMeanHighest.Length + 1];

                    for (int i = 0; i < levelsStated.Length; i++)
                    {
                        levelsTimedNew[i] = levelsStated[i];
                        statRpmMaxNew[i] = statRpmMax[i];
                        statRpmMeanHighestNew[i] = statRpmMeanHighest[i];
                        statSpeedMaxNew[i] = statSpeedMax[i];
                        statSpeedMeanHighestNew[i] = statSpeedMeanHighest[i];

                    }
                    levelsTimedNew[levelsStated.Length] = raceData.indexNum;
                    statRpmMaxNew[levelsStated.Length] = rpmMax;
                    statRpmMeanHighestNew[levelsStated.Length] = rpmMean;
                    statSpeedMaxNew[levelsStated.Length] = speedMax;
                    statSpeedMeanHighestNew[levelsStated.Length] = speedMean;


                    levelsStated = levelsTimedNew;
                    statRpmMax = statRpmMaxNew;
                    statRpmMeanHighest = statRpmMeanHighestNew;
                    statSpeedMax = statSpeedMaxNew;
                    statSpeedMeanHighest = statSpeedMeanHighestNew;

                    isRecordRpmMax = true;
                    isRecordRpmMean = true;
                    isRecordSpeedMean = true;
                    isRecordSpeedMax = true;
                    return true;
                }
            }
        }

        /// <summary>
        /// Rolls essence and upgrade levels back to the last StoreUpdates snapshot. StoreUpdates
        /// must have run first, and updateLevel must be at least as long as the snapshot; values
        /// are copied into the existing updateLevel array, so references to it stay valid.
        /// </summary>
        public void RestoreUpdates()
        {
            updateLevelOld.CopyTo(updateLevel, 0);
            essence = essenceOld;
        }
        /// <summary>
        /// Copies updateLevel element by element into a new array, so later edits to updateLevel do
        /// not change the snapshot.
        /// </summary>
        public void StoreUpdates()
        {
            updateLevelOld = new float[updateLevel.Length];
            updateLevel.CopyTo(updateLevelOld, 0);
            essenceOld = essence;
        }
    }
}
