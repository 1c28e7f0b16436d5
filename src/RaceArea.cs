/*
 * Each RaceArea is read from a binary stream in a fixed field order: its own fields, then its
 * events. Each RaceEvent in the same stream resolves its tracks by index number against a shared
 * track list, then reads its own TrackRaceData entries. The SaveToFile methods write the same
 * fields in the same order, so reader and writer must change together. After reading, an area sets
 * terrain-blending constants, with different values for names matching GameSetup.areaNames entries
 * 1 to 3. The area can also load and build one small coaster per distinct coaster file, and
 * TrackRaceData.CheckForVictoryLost decides a race's win or loss from ball position, laps, stars
 * and countdown time.
 */
using System;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public class RaceArea
    {
        /// <summary>
        /// ApplyColors copies this and emissiveColor onto every segment of a coaster; both are read
        /// from and written to the stream.
        /// </summary>
        public Microsoft.DirectX.Direct3D.ColorValue overlayColor;
        public Microsoft.DirectX.Direct3D.ColorValue emissiveColor;
        /// <summary>
        /// Defaults to 12 and is overridden to 9, 4 or 3 for the three named areas; it is not
        /// stored in the stream.
        /// </summary>
        public float volcanoAshAmount;

        //terrain texture-blending data
        public Microsoft.DirectX.Direct3D.ColorValue blankerColor; 
        /// <summary>
        /// These K/M pairs and the colour modifiers are set only in the reading constructor, never
        /// read from or saved to the stream, so edits to saved data cannot change them.
        /// </summary>
        public float grassK;
        public float grassM;
        public float beachK;
        public float beachM;
        public float snowK;
        public float snowM;
        public float grassSlopeK;
        public float grassSlopeM;
        public float snowSlopeK;
        public float snowSlopeM;
        public Vector3 rock0ColorMod;
        public Vector3 rock1ColorMod;
        public Vector3 rock2ColorMod;
        public Vector3 grassColorModAdd;
        public Vector3 grassColorModFac;


        public string imageFilename;
        /// <summary>
        /// Ends up true only when the stored boolean is true and the marker string after it is
        /// exactly "demoValKey".
        /// </summary>
        public bool isDemoAvailable;

        //efficiency mode
        public string name;
        public string[] desc;
        public RaceEvent[] events;
        public int starsNeeded;

        public int buttonIndexNum;

        /// <summary>
        /// Leaves every field at its default; events stays null, so GetLevels, SaveToFile and
        /// SmallCoastersInCourse need it assigned before they are called.
        /// </summary>
        public RaceArea()
        {
        }

        // new loadobj
        public RaceArea(BinaryReader r, Track[] allTracks)
        {
            // The read order here (image, demo flag, marker, name, description, stars, button
            // index, two colours, event count, events) must match SaveToFile exactly, or every
            // later field is misread.
            imageFilename = r.ReadString();
            isDemoAvailable = r.ReadBoolean();
            string testStr = r.ReadString();
            // Any marker other than "demoValKey", including the "noAvailable" that SaveToFile
            // writes, forces the flag false even if the stored boolean was true.
            if (testStr != "demoValKey") isDemoAvailable = false;
            name = r.ReadString();
            desc = CommonTasks.StringArrayFromBinary(r);
            starsNeeded = r.ReadInt32();


            buttonIndexNum = r.ReadInt32();
            overlayColor = CommonTasks.ColorValueFromBinary(r);
            emissiveColor = CommonTasks.ColorValueFromBinary(r);


            // Each RaceEvent consumes its own bytes from the same reader in sequence, so the event
            // count must be followed directly by that many serialized events.
            int nEvents = r.ReadInt32();
            events = new RaceEvent[nEvents];
            for (int i = 0; i < nEvents; i++)
            {
                events[i] = new RaceEvent(r, allTracks);
            }

            // Defaults used by every area whose name matches none of the branches below, including
            // areaNames[0].
            snowK = 2.15f;
            snowM = -0.37f;
            grassK = 1.45f;
            grassM = 0.92f;
            beachK = 13.5f;
            beachM = 0.06f;
            snowSlopeK = 3.25f;
            snowSlopeM = -0.5f;
            grassSlopeK = 3f;
            grassSlopeM = -0.48f;
            rock0ColorMod = new Vector3(1.63f, 1.05f, 0.56f);
            rock1ColorMod = new Vector3(1.38f, 0.96f, 0.59f);
            rock2ColorMod = new Vector3(.7f, 0.26f, 0.01f);
            grassColorModAdd = new Vector3(0.35f, 0.79f, 0.3f);
            grassColorModFac = new Vector3(0.3f, 0.31f, 0.07f);
            blankerColor = new Microsoft.DirectX.Direct3D.ColorValue(0, 0, 0);
            volcanoAshAmount = 12;

            // Matching is by exact string equality on the name just read, so a renamed area falls
            // back to the defaults. Fields a branch does not set keep the defaults; the volcano
            // branch, for example, keeps grassK 1.45, grassM 0.92 and beachM 0.06.
            if (name == GameSetup.areaNames[1])
            {//volcano

                grassSlopeK = 0.58f;
                grassSlopeM = -0.48f;
                snowK = 10f;
                snowM = -0.32f;
                beachK = 20f;
                rock0ColorMod = new Vector3(0.11f, 0.06f, 0.04f);
                rock1ColorMod = new Vector3(0.34f, 0.3f, 0.27f);
                rock2ColorMod = new Vector3(0.84f, 0.77f, 0.75f);
                grassColorModAdd = new Vector3(0.57f, 0.43f, 0.3f);
                grassColorModFac = new Vector3(0.3f, 0.39f, 0.07f);
                volcanoAshAmount = 9;
                blankerColor = new Microsoft.DirectX.Direct3D.ColorValue(0, 0, 0);
            }
            else if (name == GameSetup.areaNames[2])
            {//antarcta

                grassK = 2.09f;
                grassM = 1.2f;
                grassSlopeK = 0.41f;
                grassSlopeM = -0.44f;
                snowK = 5.7f;
                snowM = -0.8f;
                beachK = 22.4f;
                beachM = 0.04f;
                rock0ColorMod = new Vector3(0f, 0f, 0f);
                rock1ColorMod = new Vector3(0.34f, 0.28f, 0.28f);
                rock2ColorMod = new Vector3(1.36f, 1.36f, 1.36f);
                grassColorModAdd = new Vector3(0.57f, 0.43f, 0.3f);
                grassColorModFac = new Vector3(0.3f, 0.39f, 0.07f);
                volcanoAshAmount = 4;
                blankerColor = new Microsoft.DirectX.Direct3D.ColorValue(0, 0, 0);
            }
            else if (name == GameSetup.areaNames[3])
            {//tropical

                grassK = 2.71f;
                grassM = 1.2f;
                grassSlopeK = 0.41f;
                grassSlopeM = -0.44f;
                snowK = 5.7f;
                snowM = -0.8f;
                beachK = 22.4f;
                beachM = 0.04f;
                rock0ColorMod = new Vector3(0f, 0f, 0f);
                rock1ColorMod = new Vector3(0.25f, 0.25f, 0.25f);
                rock2ColorMod = new Vector3(.36f, .36f, .36f);
                grassColorModAdd = new Vector3(0f, 0f, 0f);
                grassColorModFac = new Vector3(0, .1f, 0f);
                volcanoAshAmount = 3;
                blankerColor = new Microsoft.DirectX.Direct3D.ColorValue(0, 0, 0);
            }
        }

        /// <summary>
        /// Assigns the same two colour values to all segments; coaster.segments must already exist.
        /// </summary>
        public void ApplyColors(Coaster coaster)
        {
            for (int k = 0; k < coaster.segments.Length; k++)
            {
                coaster.segments[k].overlayColor = overlayColor;
                coaster.segments[k].emissiveColor = emissiveColor;
            }
        }

        /// <summary>
        /// Collects the tracks of all events in first-seen order, skipping ones AddUniqueToArray
        /// treats as already present; for events [A,B] and [B,C] the result is [A,B,C]. The out
        /// flag is not used.
        /// </summary>
        public Track[] GetLevels()
        {
            Track[] p = new Track[0];
            bool prt;
            foreach (RaceEvent raceEvent in events)
            {
                foreach (Track tr in raceEvent.tracks)
                {
                    p = CommonTasks.AddUniqueToArray(p, tr,
                        out prt);
                }
            }
            return p;
        }

        /// <summary>
        /// Returns one coaster per distinct coaster filename among the area's tracks, with graphics
        /// created on the given device.
        /// </summary>
        public Coaster[] SmallCoastersInCourse(Device dev)
        {
            Coaster[] returnArray;
            Track[] tracksInCourse = GetLevels();

            string[] coasterFilenames = new string[0];
            bool prt;

            //get filenames:
            foreach (Track rTrack in tracksInCourse)
            {
                coasterFilenames = CommonTasks.AddUniqueToArray(coasterFilenames,
                    rTrack.coasterFilename, out prt);
                tracksInCourse = CommonTasks.AddUniqueToArray(tracksInCourse, rTrack, out prt);
            }
            //load these coasters:
            returnArray = new Coaster[coasterFilenames.Length];
            // With no tracks the filename list is empty and both loops are skipped, so
            // tracksInCourse[0] below is only reached when at least one track exists. The path is
            // executablePath/coasterPath/filename.
            for (int m = 0; m < coasterFilenames.Length; m++)
            {
                returnArray[m] = new Coaster();
                bool isLoaded = returnArray[m].LoadFromFile(
                    GameSetup.executablePath +
                    @"/" + GameSetup.coasterPath + @"/" +
                    coasterFilenames[m]);
                returnArray[m].InitCoasterGraphics();
            }

            // Device-dependent setup runs after all files are loaded, in the order texture, vertex
            // buffer, effect, then filling the buffer from a track.
            for (int coasterNum = 0; coasterNum < returnArray.Length; coasterNum++)
            {
                returnArray[coasterNum].LoadTexture(dev);
                returnArray[coasterNum].CreateVertexBuffer(dev);
                returnArray[coasterNum].CreateSimpleCoasterEffect(dev);
                // Each coaster is filled from the first track that uses its coaster file.
                Track fillTrack = tracksInCourse[0];
                foreach (Track rTrack in tracksInCourse)
                {
                    if (rTrack.coasterFilename == coasterFilenames[coasterNum])
                    {
                        fillTrack = rTrack;
                        break;
                    }
                }
                returnArray[coasterNum].FillVertexBuffer(fillTrack);
            }

            return returnArray;
        }

        /// <summary>
        /// Matches by reference only: true when this exact instance is in the array, false for an
        /// empty array or an equal-valued copy.
        /// </summary>
        public bool IsJustUnlocked(RaceArea[] unlockedCourses)
        {
            bool returnBool = false;
            for (int n = 0; n < unlockedCourses.Length; n++)
            {
                if (Object.ReferenceEquals(this, unlockedCourses[n]))
                {
                    returnBool = true;
                    break;
                }
            }
            return returnBool;
        }

        public void SaveToFile(BinaryWriter w)
        {
            // A null image name is replaced by an empty string in the field itself, so the change
            // persists after saving.
            if (imageFilename == null) imageFilename = "";
            w.Write(imageFilename);
            w.Write(isDemoAvailable);
            // The reader accepts only "demoValKey" as the marker for true; the boolean and the
            // marker are both needed to read back as available.
            if (isDemoAvailable)
                w.Write("demoValKey");
            else
                w.Write("noAvailable");
            w.Write(name);
            CommonTasks.WriteToBinary(desc, w);
            w.Write(starsNeeded);

            w.Write(buttonIndexNum);
            CommonTasks.WriteToBinary(overlayColor, w);
            CommonTasks.WriteToBinary(emissiveColor, w);

            // The event count is written before the events so the reading constructor knows how
            // many to read.
            w.Write(events.Length);
            for (int i = 0; i < events.Length; i++)
            {
                events[i].SaveToFile(w);
            }
        }
    }

    /// <summary>
    /// One event holds a sequence of tracks and a matching sequence of race settings, stepped
    /// through by currentRaceTrackNum.
    /// </summary>
    public class RaceEvent
    {
        public bool isUnlocksSpecialAbility;
        /// <summary>
        /// Indexes both tracks and trackRaceData; it is not read or saved and starts at 0.
        /// </summary>
        public int currentRaceTrackNum;
        public TrackRaceData[] trackRaceData;
        public bool isDemoAvailable;


        //efficiency mode-------
        public string name;
        public string[] desc;
        public Track[] tracks; // instead of file names
        public int starsNeeded;
        public string[] buttonFilenames;
        public float essenceForCompleting;
        //------------------------

        public RaceEvent(BinaryReader r, Track[] allTracks)
        {
            // The read order must match SaveToFile below field for field.
            isDemoAvailable = r.ReadBoolean();
            string testStr = r.ReadString();
            if (testStr != "demoValKey") isDemoAvailable = false;


            isUnlocksSpecialAbility = r.ReadBoolean();
            name = r.ReadString();
            desc = CommonTasks.StringArrayFromBinary(r);

            //------------------   convert to index nums
            int nTracks = r.ReadInt32();
            tracks = new Track[nTracks];
            for (int i = 0; i < nTracks; i++)
            {
                int indexNum = r.ReadInt32();
                // Tracks are stored as index numbers and resolved with Track.LevelFromIndexNum;
                // SaveToFile writes tracks[i].indexNum back, so a round trip depends on allTracks
                // holding those tracks.
                tracks[i] = Track.LevelFromIndexNum(allTracks, indexNum);
            }
            //--------------------------------------

            starsNeeded = r.ReadInt32();
            buttonFilenames = new string[2];
            buttonFilenames[0] = r.ReadString();
            // Only the first button filename is stored; the second is always this fixed name.
            buttonFilenames[1] = "levelbuttonNM.png";
            essenceForCompleting = r.ReadSingle();

            int numTrackData = r.ReadInt32();
            trackRaceData = new TrackRaceData[numTrackData];
            for (int i = 0; i < numTrackData; i++)
            {
                trackRaceData[i] = new TrackRaceData(r);
            }
        }

        /// <summary>
        /// Builds an event in code; tracks and trackRaceData stay null, so GetTrack, GetRaceData,
        /// IsLastRace and SaveToFile need them assigned before use.
        /// </summary>
        public RaceEvent(
            string name,
            int starsNeeded,
            string[] description,
            string[] fnames)
        {
            this.name = name;
            this.starsNeeded = starsNeeded;
            desc = description;
            buttonFilenames = fnames;
            essenceForCompleting = 50.0f;
        }

        /// <summary>
        /// True when the index is on the last settings entry; with three entries that is index 2.
        /// </summary>
        public bool IsLastRace()
        {
            if (currentRaceTrackNum == (trackRaceData.Length - 1)) return true;
            else return false;
        }

        /// <summary>
        /// An index outside the array shows a message box and falls back to entry 0; with an empty
        /// array that fallback indexing throws.
        /// </summary>
        public TrackRaceData GetRaceData()
        {
            if (currentRaceTrackNum < (trackRaceData.Length) &
                currentRaceTrackNum >= 0)
                return trackRaceData[currentRaceTrackNum];
            else
            {
                System.Windows.Forms.MessageBox.Show("Error in GetRaceData");
                return trackRaceData[0];
            }
        }

        /// <summary>
        /// Same range check and fallback as GetRaceData, applied to tracks, and it shows the same
        /// message text.
        /// </summary>
        public Track GetTrack()
        {
            if (currentRaceTrackNum < (tracks.Length) &
                currentRaceTrackNum >= 0)
                return tracks[currentRaceTrackNum];
            else
            {
                System.Windows.Forms.MessageBox.Show("Error in GetRaceData");
                return tracks[0];
            }
        }

        /// <summary>
        /// Reference match, as in RaceArea.IsJustUnlocked.
        /// </summary>
        public bool IsJustUnlocked(RaceEvent[] unlockedEvents)
        {
            bool returnBool = false;
            for (int n = 0; n < unlockedEvents.Length; n++)
            {
                if (Object.ReferenceEquals(this, unlockedEvents[n]))
                {
                    returnBool = true;
                    break;
                }
            }
            return returnBool;
        }

        /// <summary>
        /// Writes only buttonFilenames[0], since the reader sets the second name itself.
        /// </summary>
        public void SaveToFile(BinaryWriter w)
        {
            w.Write(isDemoAvailable);
            if (isDemoAvailable)
                w.Write("demoValKey");
            else
                w.Write("noAvailable");
            w.Write(isUnlocksSpecialAbility);
            w.Write(name);
            CommonTasks.WriteToBinary(desc, w);

            w.Write(tracks.Length);
            for (int i = 0; i < tracks.Length; i++)
            {
                w.Write(tracks[i].indexNum);
            }

            w.Write(starsNeeded);
            w.Write(buttonFilenames[0]);
            w.Write(essenceForCompleting);
            w.Write(trackRaceData.Length);
            for (int i = 0; i < trackRaceData.Length; i++)
            {
                trackRaceData[i].SaveToFile(w);
            }
        }

        /// <summary>
        /// Available once the player's total equals or exceeds the requirement; with 10 stars and
        /// 10 needed it returns true.
        /// </summary>
        public bool IsAvailable(PlayerData player)
        {
            if (player.totalStars >= starsNeeded)
                return true;
            else
                return false;
        }
    }

    /// <summary>
    /// Per-race settings and objectives for one track of an event.
    /// </summary>
    public class TrackRaceData
    {
        public int indexNum;
        //race description:
        public float raceSkillLevel;
        public int numOpponents;
        public float timeHour;
        public float timeMinute;
        public float lavaFractionStart;

        //powerups:
        public int nPowerUpsTotal;
        public float powerUpType1Chance;
        public float powerUpType2Chance;
        public float powerUpType3Chance;
        public float powerUpType4Chance;
        public float powerUpType5Chance;
        public bool isPowerUpType1;
        public bool isPowerUpType2;
        public bool isPowerUpType3;
        public bool isPowerUpType4;
        public bool isPowerUpType5;

        //levelobjectives:
        public int starsPickedGoldScore;
        public int starsToPickGold;
        public int nStarsTotal;
        public int starsToPick;
        public int scoreGoldTime;
        public float awardTimeEachLap;
        public int laps;
        public int coarseNumber;
        public int starsForFirstPlace;
        public float essenceAwardedCompleted;
        public bool isCountDown;
        public float timerStart;
        public float timeToBeatGold;
        public TrackRaceData()
        {
        }

        /// <summary>
        /// Reads ints, singles and booleans in exactly the order SaveToFile writes them; any added
        /// field must go in the same place in both.
        /// </summary>
        public TrackRaceData(BinaryReader r)
        {
            indexNum = r.ReadInt32();


            raceSkillLevel = r.ReadSingle();
            numOpponents = r.ReadInt32();
            timeHour = r.ReadSingle();
            timeMinute = r.ReadSingle();
            lavaFractionStart = r.ReadSingle();

            //powerups:
            nPowerUpsTotal = r.ReadInt32();
            powerUpType1Chance = r.ReadSingle();
            powerUpType2Chance = r.ReadSingle();
            powerUpType3Chance = r.ReadSingle();
            powerUpType4Chance = r.ReadSingle();
            powerUpType5Chance = r.ReadSingle();
            isPowerUpType1 = r.ReadBoolean();
            isPowerUpType2 = r.ReadBoolean();
            isPowerUpType3 = r.ReadBoolean();
            isPowerUpType4 = r.ReadBoolean();
            isPowerUpType5 = r.ReadBoolean();

            //levelobjectives:
            starsPickedGoldScore = r.ReadInt32();
            starsToPickGold = r.ReadInt32();
            nStarsTotal = r.ReadInt32();

            starsToPick = r.ReadInt32();
            scoreGoldTime = r.ReadInt32();
            awardTimeEachLap = r.ReadSingle();
            laps = r.ReadInt32();
            coarseNumber = r.ReadInt32();
            starsForFirstPlace = r.ReadInt32();

            essenceAwardedCompleted = r.ReadSingle();
            isCountDown = r.ReadBoolean();
            timerStart = r.ReadSingle();
            timeToBeatGold = r.ReadSingle();
        }

        public void SaveToFile(BinaryWriter w)
        {
            w.Write(indexNum);

            w.Write(raceSkillLevel);
            w.Write(numOpponents);
            w.Write(timeHour);
            w.Write(timeMinute);

            w.Write(lavaFractionStart);

            //powerups:
            w.Write(nPowerUpsTotal);
            w.Write(powerUpType1Chance);
            w.Write(powerUpType2Chance);
            w.Write(powerUpType3Chance);
            w.Write(powerUpType4Chance);
            w.Write(powerUpType5Chance);
            w.Write(isPowerUpType1);
            w.Write(isPowerUpType2);
            w.Write(isPowerUpType3);
            w.Write(isPowerUpType4);
            w.Write(isPowerUpType5);

            //levelobjectives:
            w.Write(starsPickedGoldScore);
            w.Write(starsToPickGold);
            w.Write(nStarsTotal);

            w.Write(starsToPick);
            w.Write(scoreGoldTime);
            w.Write(awardTimeEachLap);
            w.Write(laps);
            w.Write(coarseNumber);
            w.Write(starsForFirstPlace);
            w.Write(essenceAwardedCompleted);
            w.Write(isCountDown);
            w.Write(timerStart);
            w.Write(timeToBeatGold);
        }

        /// <summary>
        /// Returns true when the race is won. On a loss it sets isLostLevel and returns false;
        /// otherwise it returns false and leaves isLostLevel unchanged. The time-limit flag is
        /// reset to true at the start of each call.
        /// </summary>
        public bool CheckForVictoryLost(
            PlayerBall ball,
            Coaster coaster,
            Counter counter,
            Random random,
            Score scoreObj,
            ref bool isLostLevel)
        {
            scoreObj.isTimeLimitCompleted = true;
            bool isLapsCompleted = true;
            // Laps are tracked only for races of two or more laps. Passing segment nSegments-4
            // arms the counter, and the lap is counted once the ball is back on the surface below
            // the halfway segment; with 40 segments it arms at 36 and counts below 20.
            if (laps > 1)
            {
                if (ball.ride.segmentNum >= (coaster.nSegments - 4) &
                    !(ball.isLapsCounted))
                {
                    ball.isLapsCounted = true;
                }
                if (ball.ride.segmentNum < (coaster.nSegments / 2) &
                    ball.isLapsCounted & ball.ride.isOnSurface)
                {
                    ball.ride.lastSegmentNumVisited = ball.ride.segmentNum;
                    ball.lapCount += 1;
                    ball.rollinProp.isTimeAwarded = true;
                    // Each counted lap adds awardTimeEachLap to the level time and queues two
                    // messages; disarming afterwards stops the same lap from being counted twice.
                    ball.rollinProp.levelTime += this.awardTimeEachLap;
                    counter.AddPickUpMessage("Lap " +
                        ball.lapCount.ToString() + " completed",
                        new ColorValue(1f, 1f, 0f), // yellowish
                        random);
                    counter.AddPickUpMessage("+" + awardTimeEachLap.ToString("N0") + " secs",
                        new ColorValue(0f, 1f, 0f),
                        random);
                    ball.isLapsCounted = false;
                }
                // The final lap is completed by reaching the finish stretch itself, so laps 3
                // needs 2 counted laps here.
                isLapsCompleted = (ball.lapCount >= (laps - 1));
            }

            // The finish is reached when the ball is inside the bounding box of segment
            // nSegments-2 and closestZ is at least half that segment's nZ.
            bool isOnStretchSegment = ball.ride.IsInSegmentAABB(
                coaster.nSegments - 2) &
                    ball.ride.closestZ >= coaster.segments[
                    coaster.nSegments - 2].nZ / 2;
            // Star completion is recorded on the score every call, whether or not the finish has
            // been reached.
            bool isEnoughStarsCompleted = (scoreObj.numStarsCollected >= starsToPick);
            scoreObj.isStarsCompleted = isEnoughStarsCompleted;
            if (isOnStretchSegment & isLapsCompleted)
            {
                if (isEnoughStarsCompleted)
                {
                    // If the ball armed the counter on the way to the finish, that last lap is
                    // added before the win is reported.
                    if (ball.isLapsCounted)
                        ball.lapCount += 1;
                    return true;
                }
                else
                {
                    // Reaching the finish without enough stars loses the level instead of winning
                    // it.
                    isLostLevel = true;
                    return false;
                }
            } // isOnStretchSegment
            else if ((ball.rollinProp.levelTime < 0) & isCountDown)
            {
                scoreObj.isTimeLimitCompleted = false;
                scoreObj.isLevelCompleted = false;
                scoreObj.isUnlockedSpecialAbility = false;
                isLostLevel = true;
                return false;
            } // count
            else return false;
        }
    }
}
