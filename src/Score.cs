/*
 * Holds one round's scoring results: record flags, completion and gold-award flags, unlocks,
 * counters and a total. CurrentZero returns them to their empty values, and SumCurrent derives
 * currentTotalScore from the three gold-award amounts.
 */
using System.Windows.Forms;

namespace RollinCoaster {
    public class Score {   // Data for computing score, and info about whether score items were unlocked/won this round + more.
        public bool isUnlockedSpecialAbility;
        public float totalEssenceWonAtEventEnd;
        public bool isRecordTime;
        public bool isRecordRPMmax;
        public bool isRecordRPMMean;
        public bool isRecordSpeedMax;
        public bool isRecordSpeedMean;
        public bool isLostDueToLava;
        public bool isStarsCompleted;
        public bool isTimeLimitCompleted;
        public bool isLevelCompleted;
        public Track[] levelsUnlocked = null;
        /// <summary>
        /// -1 is the value CurrentZero restores here, and it resets levelsUnlocked to null.
        /// </summary>
        public int ballUnlocked = -1;
        public bool isCurrentGoldTimeGoldAward;
        public bool isCurrentCollectedGoldAward;
        public bool isCurrentMiscUnlocked;
        public int goldAwardLevelCompleted;
        public int timeLeft;
        public int goldAwardBeatingTime;
        public int goldAwardCollected;
        public int numStarsCollected;
        public int currentBallsLost;
        public int currentTotalScore;
        /// <summary>
        /// Resets every per-round field except totalEssenceWonAtEventEnd, which keeps its value.
        /// </summary>
        public void CurrentZero() {
            isRecordTime = false; isRecordRPMmax = false;
            isRecordRPMMean = false;
            isRecordSpeedMax = false;
            isRecordSpeedMean = false;
            isLevelCompleted = false;
            isUnlockedSpecialAbility = false;
            isCurrentCollectedGoldAward = false;
            isCurrentGoldTimeGoldAward = false;
            isCurrentMiscUnlocked = false;
            isStarsCompleted = false;
            isTimeLimitCompleted = false;
            isLostDueToLava = false;
            goldAwardLevelCompleted = 0;
            timeLeft = 0;
            goldAwardBeatingTime = 0;
            goldAwardCollected = 0;
            currentBallsLost = 0;
            currentTotalScore = 0;
            numStarsCollected = 0;
            levelsUnlocked = null;
            ballUnlocked = -1;
        }
        public void SumCurrent() {
            // Only the three gold-award amounts count; timeLeft, stars and balls lost do not.
            // Example: 100 + 50 + 25 gives 175.
            currentTotalScore = goldAwardLevelCompleted + goldAwardBeatingTime + goldAwardCollected;
        }
    }
}
