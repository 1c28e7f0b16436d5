using System;
using System.Collections.Generic;
using System.IO;

namespace RollinCoaster
{
    public class Opponent
    {
        public string name="";
        public bool isPlayer=false;
        public int arrayIndex;
        public int oldArrayIndex;
        public float[] updateLevel;
        public RollinBall.ElementTypes element;
        public float speedModifier;
        /// <summary>
        /// This sets isPlayer and the name on the last entry of the passed array when no entry is
        /// flagged, so callers' arrays can change.
        /// </summary>
        public static int PlayerIndex(Opponent[] opponents)
        {
            for (int i = 0; i < opponents.Length; i++)
                if (opponents[i].isPlayer)
                    return i;
            //If there is no player in the array (shouldn't happen), then pick the last ball
            int playerIndex=opponents.Length-1;
            opponents[playerIndex].isPlayer=true;
            opponents[playerIndex].name = "Player";
            return playerIndex;
        }

        public static Opponent[] DefaultOpponents()
        {
            
            Random rn = new Random();
            
            string[] elements1 = { "Lithium", "Beryllium", "Boron", "Carbon", "Sodium", 
            "Magnesium", "Aluminum", "Silicon", "Phosphorus", "Sulfur", "Potassium", 
            "Calcium", "Scandium", "Titanium", "Vanadium", "Chromium", "Manganese", 
            "Iron", "Cobalt", "Nickel", "Copper", "Zinc", "Gallium", "Germanium", 
            "Selenium", "Bromine", "Rubidium", "Strontium", "Yttrium", "Zirconium", 
            "Niobium", "Molybdenum", "Technetium", "Ruthenium", "Rhodium", "Palladium", 
            "Silver", "Cadmium", "Indium", "Tin", "Antimony", "Tellurium", "Iodine", 
            "Cesium", "Barium", "Tantalum", "Tungsten", "Rhenium", "Osmium", "Iridium", 
            "Platinum", "Gold", "Mercury", "Thallium", "Lead", "Bismuth", "Polonium", 
            "Astatine", "Francium", "Radium", "Lanthanum", "Cerium", "Praseodymium", 
            "Neodymium", "Promethium", "Gadolinium", "Dysprosium", "Holmium", "Erbium", 
            "Thulium", "Ytterbium", "Lutetium", "Actinium", "Thorium", "Protactinium", 
            "Uranium", "Plutonium", "Curium", "Berkelium" };
            
            string[] elements2 = { "Guano", "Asbestos", "Bauxite", "Calcite", 
            "Cryolite", "Flint", "Marble", "Graphite", "Pyrite", "Barylite", 
            "Zircon" };
            
            string[] elements3 = { "Alabaster", "Amber", "Onyx", "Amethyst", 
            "Topaz", "Emerald", "Ruby", "Sapphire", "Diamond" };
            
            string[][] elements = new string[3][];
            elements[0] = elements1;
            elements[1] = elements2;
            elements[2] = elements3;

            // The three name lists hold 79 + 11 + 9 = 99 names, exactly one for each non-player
            // opponent.
            String[] containedElements = new String[99];
            int containedElementsIndex = 0;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < elements[i].Length; j++)
                {
                    containedElements[containedElementsIndex] = elements[i][j];
                    containedElementsIndex++;
                }
            }

            int elementsStartIndex = 0;

            int numOpponents = 100;
            Opponent[] opponents = new Opponent[numOpponents];
            for (int i = 0; i < numOpponents; i++)
            {
                Opponent opp = new Opponent();
                if (i == numOpponents - 1)
                {   
                    //one of the opponents is the player
                    opp.isPlayer = true;
                    opp.name = "Player";
                }
                else
                {
                    opp.isPlayer = false;
                    if (elementsStartIndex + i > containedElements.Length)
                        elementsStartIndex = -i;
                    // Names are taken from the end, so index 0, the fastest opponent, gets the
                    // last listed name.
                    opp.name = containedElements[containedElements.Length - 1 - (elementsStartIndex + i)];
                }

                // Assign a speed modifier to the opponent.
                // The number ranges from about 0.4 to 1.0, where the fast
                // opponents (low numbers) have a higher value.
                float sLevel = ((float)(99 - i))/99.0f;
                if (sLevel < 0.2f)
                {
                    opp.speedModifier = 0.4f + ((sLevel) / 0.2f) * 0.4f;
                }
                else if (sLevel < 0.5f)
                {
                    // This band covers sLevel 0.2 to 0.5 and yields 0.74 up to just under 0.8.
                    opp.speedModifier = 0.8f + (sLevel - 0.5f) * 0.2f;
                }
                else
                {
                    opp.speedModifier = 1.0f;
                }
                // The random jitter of up to ±0.01 can push values slightly past 0.4 or 1.0.
                opp.speedModifier += (((float)rn.NextDouble()) * 0.02f - 0.01f);

                // Find the total number of update points and assign them
                float totalPoints = Math.Min(40,
                    // If we have 20 total level points, 
                    // one opponent has up to one upgrade on each aspect right away.
                   ((float)Math.Floor((((float)(99 - i)) / 99.0f) * 1 * 40))
                    // Give each opponent a random value for the added stuff.
                    + Math.Max(0,(float)Math.Round(rn.NextDouble() * 2.5 * ((((float)(99 - i)) / 99.0f) + 1))));
                if (totalPoints < 0)
                    totalPoints = 0;
                if (totalPoints > 40)
                    totalPoints = 40;
                
                opp.updateLevel = new float[4];
                for (int j = 0; j < totalPoints; j++)
                {
                    int index = rn.Next(4);
                    int count = 0;
                    // When the chosen slot is full, this walks to the next slot, wrapping around.
                    // After more than 10 steps it stops searching and increments whatever slot it
                    // ended on.
                    while (opp.updateLevel[index] >= GameSetup.maxUpdateLevelOpponents)
                    {
                        count++;
                        if (count > 10)
                            break;
                        index++;
                        if (index >= 4)
                            index = 0;
                    }
                    opp.updateLevel[index]++;
                }

                // Choose one of the four elements at random.
                opp.element = (RollinBall.ElementTypes)rn.Next(4);

                // Both indices start equal, so the first re-ranking sees no prior move.
                opp.arrayIndex = i;
                opp.oldArrayIndex = i;

                opponents[i] = opp;

            }
           
            return opponents;
        }

        public static void SaveOpponents(Opponent[] opponents, BinaryWriter w)
        {
            try
            {
                // Write a special number that identifies this as being the correct 
                // save version.
                w.Write(9002);

                // Write the number of opponents
                w.Write(opponents.Length);

                for (int i = 0; i < opponents.Length; i++)
                {
                    w.Write(opponents[i].isPlayer);
                    w.Write(opponents[i].name);
                    CommonTasks.WriteToBinary(opponents[i].updateLevel, w);
                    w.Write((Int32)opponents[i].element);
                    w.Write(opponents[i].speedModifier);
                    w.Write(opponents[i].oldArrayIndex);
                }
            }
            catch (Exception)
            {
            }
        }
        public static Opponent[] LoadOpponents(BinaryReader r)
        {
            Opponent[] opponents = null;
            try
            {
                int saveVersion=r.ReadInt32();
                // A wrong marker yields a freshly randomised roster rather than an error.
                if(saveVersion!=9002) {
                    // First, make a default opponents list
                    opponents = Opponent.DefaultOpponents();
                } else {
                    int numOpponents = r.ReadInt32();
                    opponents = new Opponent[numOpponents];
                    
                    for (int i = 0; i < numOpponents; i++)
                    {
                        Opponent opp = new Opponent();
                        opp.isPlayer = r.ReadBoolean();
                        opp.name = r.ReadString();
                        opp.updateLevel = CommonTasks.FloatArrayFromBinary(r);
                        opp.element = (RollinBall.ElementTypes)r.ReadInt32();
                        opp.speedModifier = r.ReadSingle();
                        opp.oldArrayIndex = r.ReadInt32();
                        // The position in the file becomes arrayIndex, and the stored
                        // oldArrayIndex is kept as read.
                        opp.arrayIndex = i;
                        opponents[i] = opp;
                    }
                }
            }
            catch (EndOfStreamException) {
                // First, make a default opponents list
                opponents = Opponent.DefaultOpponents();
                return opponents;
            }
            catch (Exception) {
                // First, make a default opponents list
                opponents = Opponent.DefaultOpponents();
                return opponents;
            }
            return opponents;
        }
        public static Opponent[] SelectOpponents(int numOpponents, float skill, Opponent[] opponents)
        {
            Opponent[] sub = null;

            // filter out the case if the number of opponents is 0 or less
            if (numOpponents <= 0)
            {
                sub = new Opponent[0];
                return sub;
            }

            // Find the indices of the first and 
            // last opponent in the whole array (opponents) to extract:
            int n = numOpponents / 2;
            int m = numOpponents - n;
            // skill 1 centres the window at index 0 and skill 0 at the end. With 100 opponents, 5
            // picked and skill 0.5, this gives n = 2, m = 3, i = 50, and the window is 48 to 52,
            // since the end is exclusive.
            int i = (int)((1.0f - skill) * opponents.Length);
            int firstOpponentIndex = i - n;
            int lastOpponentIndex = i + m;
            int playerIndex = PlayerIndex(opponents);
            // If the player is inside the segment of opponents extracted, shift 
            // against the player to better accommodate him/her:
            if ((playerIndex < lastOpponentIndex) && (playerIndex >= firstOpponentIndex))
            {
                // The window moves one place toward index 0 because the copy loop below skips the
                // player's slot and reads one entry further.
                firstOpponentIndex--;
                lastOpponentIndex--;
            }
            // Shift the segment so that it stays inside the array:
            if (firstOpponentIndex < 0)
            {
                lastOpponentIndex -= firstOpponentIndex;
                firstOpponentIndex -= firstOpponentIndex;
            }
            if (lastOpponentIndex >= opponents.Length)
            {
                // This clamp keeps the exclusive end at Length - 1, so the last slot, which holds
                // the player in the default roster, is left out.
                firstOpponentIndex -= lastOpponentIndex - opponents.Length + 1;
                lastOpponentIndex -= lastOpponentIndex - opponents.Length + 1;
            }
            // Read their and define the opponents array with that
            // number:
            sub = new Opponent[numOpponents];
            int count = firstOpponentIndex;
            for (i = firstOpponentIndex; i < lastOpponentIndex; i++)
            {
                // count runs one ahead after passing the player, so the player is never copied
                // into the selection.
                if (i == playerIndex)
                    count++;
                sub[i - firstOpponentIndex] = opponents[count];
                count++;
            }

            return sub;
           
        }

        public static Opponent[] UpdateOpponentlist(Opponent[] oldList, OtherBall[] otherBalls, int numOpponents, PlayerBall ball)
        {
            // First, we turn both lists into simple integer lists containing
            // the array index (to oldList or ball, respecctively. Then we sort 
            // the actual output by the permutation that was necessary to sort the lists.

            // List all indices of the old opponents as they were before:
            int[] old = new int[numOpponents + 1];
            // Slot 0 is the player and slots 1 to numOpponents are the race balls. otherBalls must
            // hold at least numOpponents entries in the same order as finish below.
            old[0] = Opponent.PlayerIndex(oldList);
            for (int i = 0; i < numOpponents; i++)
            {
                old[i + 1] = otherBalls[i].indexInOpponentsArray;
            }

            // List all indices to produce the permutation between the 
            // old list and the new list that we want to generate.
            // We need to generate one list that is sorted and 
            // and another one containing the indices of the ball that
            // are sorted at the same time (= used to access the
            // new array).
            int[] sortedOld = new int[old.Length];
            for (int i = 0; i < old.Length; i++)
            {
                sortedOld[i] = old[i];
            }
            Array.Sort(sortedOld);


            // Create the list of finish_positions:
            int[] finish = new int[numOpponents + 1];
            finish[0] = ball.raceFinishPosition;
            for (int i = 0; i < numOpponents; i++)
            {
                finish[i + 1] = otherBalls[i].raceFinishPosition;
            }
            // Sort the finish order list and shift the old indices list
            // in exactly the same way, so that we can use the new 
            // old list for the proper set of balls in the new array
            // that is sorted by finish position:
            int[] permutedOldIndices = new int[old.Length];
            for (int i = 0; i < old.Length; i++)
            {
                permutedOldIndices[i] = old[i];
            }
            // This sorts finish positions and carries each ball's old roster index along, so
            // permutedOldIndices lists old indices in finishing order.
            Array.Sort(finish, permutedOldIndices);

            // We just create a new list instead of altering the old one
            Opponent[] tempOpponents = new Opponent[oldList.Length];
            for (int j = 0; j < oldList.Length; j++)
            {
                tempOpponents[j] = oldList[j];
            }

            // Scale that array to account for the time shift that
            // the balls are ahead, so that a 0.1 sec leader (but
            // just by a bit) remains above a 0.15 sec leader.
            // First we fill it with the current indices:
            float[] tempOldScale = new float[oldList.Length];
            for (int j = 0; j < oldList.Length; j++)
            {
                tempOldScale[j] = j;
            }

            // Modify these numbers to account for the shift of the scales:
            for (int j = 0; j < permutedOldIndices.Length; j++)
            {
                float adjust = 0.0f;
                for (int k = 0; k < j; k++)
                {
                    if (permutedOldIndices[k] > permutedOldIndices[j])
                    {
                        // A ball that finished behind one ranked lower than itself is pushed down
                        // by 1, plus 0.1 for each further finishing place between them.
                        adjust -= (1.0f + ((j - k) - 1) * 0.1f);
                    }
                }
                for (int k = j + 1; k < permutedOldIndices.Length; k++)
                {
                    if (permutedOldIndices[k] < permutedOldIndices[j])
                    {
                        // A ball that finished ahead of one ranked higher than itself moves up by
                        // the same weights. For example, old index 5 finishing just ahead of index
                        // 3 changes 5 to 4 and 3 to 4.
                        adjust += (1.0f + ((k - j) - 1) * 0.1f);
                    }
                }
                // Balls that did not race keep their integer position, so racers are only
                // reordered among the slots around them.
                tempOldScale[permutedOldIndices[j]] -= adjust;
            }


            // This sorts the copied roster by the adjusted scores. The old array is left in its
            // original order.
            Array.Sort(tempOldScale, tempOpponents);
            for (int j = 0; j < oldList.Length; j++)
            {
                // The previous rank is kept in oldArrayIndex so the move can be shown, and
                // arrayIndex becomes the new position.
                tempOpponents[j].oldArrayIndex = tempOpponents[j].arrayIndex;
                tempOpponents[j].arrayIndex = j;
                
            }
            return tempOpponents;
        }

        public void SetBallProps(OtherBall otherBall)
        {
            otherBall.name = this.name;
            // This shares the same array rather than copying it, so upgrade changes on either side
            // affect both.
            otherBall.updateLevel = this.updateLevel;
            // updateLevel must hold at least four entries. Fractional levels are truncated by the
            // int cast.
            otherBall.numUpdates = (int)(updateLevel[0] + updateLevel[1] + updateLevel[2] + updateLevel[3]);
            otherBall.speedModifier = this.speedModifier;
            otherBall.indexInOpponentsArray = this.arrayIndex;
        }
        
    }
}
