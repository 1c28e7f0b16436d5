/*
 * Turns a ball's four upgrade levels into its stats, special-ability flags and race rewards. The
 * upgrade-level array is indexed energy, speedboost, grip, speed. The alignment factors read all
 * four entries and scale the element's own base bonus. ElementBonuses and UpdateForElement then
 * add level-based parts with per-element multipliers. UpdateForElement writes the results into the
 * ball's rollinProp and sets the isSuper flags from the ability instances the constructor creates,
 * while GetUpdateDesc and UpdateDescUpgrading turn the same figures into text. CalcWinEssence
 * combines the completion award with position gains and losses, whose sizes come from
 * PriceUpdate's table, into one non-negative reward.
 */
using System;

namespace RollinCoaster
{
  public class BallUpdates
  {
    /// <summary>
    /// A 0.1 s pulse with effect 100, no charge-up and a cost of 40. Water balls qualify at level
    /// 2, Wind and Earth balls at 4, Fire balls at 6.
    /// </summary>
    public class SuperStick : SuperAbiity
		{
			public SuperStick()
			{
				this.duration = 0.10f;
				this.chargeUpTime = 0.00f;
				this.boosterEffect = 100f;
				this.energyCost = 40f;
				this.levelNeeded = new Int32 [4];
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Fire] = 6;
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Wind] = 4;
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Earth] = 4;
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Water] = 2;
			}
		}
    /// <summary>
    /// The longest charge-up of the four abilities: 4 s of its 5 s duration, with a cost of 100.
    /// Wind balls qualify at level 2, Earth balls need 6.
    /// </summary>
    public class SuperSpeed : SuperAbiity
		{
			public SuperSpeed()
			{
				this.duration = 5.00f;
				this.chargeUpTime = 4.00f;
				this.boosterEffect = 3.00f;
				this.energyCost = 100f;
				this.levelNeeded = new Int32 [4];
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Fire] = 4;
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Wind] = 2;
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Earth] = 6;
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Water] = 4;
			}
		}
    /// <summary>
    /// The longest duration, 10 s, with no charge-up and a cost of 10. Earth balls qualify at level
    /// 2, Wind balls need 6.
    /// </summary>
    public class SuperTraction : SuperAbiity
		{
			public SuperTraction()
			{
				this.duration = 10.00f;
				this.chargeUpTime = 0.00f;
				this.boosterEffect = 3f;
				this.energyCost = 10f;
				this.levelNeeded = new Int32 [4];
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Fire] = 4;
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Wind] = 6;
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Earth] = 2;
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Water] = 4;
			}
		}
		/// <summary>
		/// Charges for 2 s of its 3.5 s duration, which leaves a 1.5 s window over which
		/// SuperBoosterEffect scales the push. Fire balls qualify at level 2, Water balls need 6.
		/// </summary>
		public class SuperBooster : SuperAbiity
		{
			public SuperBooster()
			{
				this.duration = 3.50f;
				this.chargeUpTime = 2.00f;
				this.boosterEffect = 150f;
				this.levelNeeded = new Int32 [4];
				// Fire:2 - Wind:4 - Earth:4 - Water:6
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Fire] = 2;
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Wind] = 4;
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Earth] = 4;
				this.levelNeeded[(Int32)RollinBall.ElementTypes.Water] = 6;
			}
			public float SuperBoosterEffect(Counter counter, RollinProp rollinProp)
			{
				// Fraction of the post-charge window still left. With duration 3.5 and
				// chargeUpTime 2 the denominator is 1.5, so the ratio is 1.5 / 1.5 = 1 two seconds
				// after startTimeLevelTime and 0 at 3.5 s. Both times must be on the same clock as
				// counter.timeSecsLevelPlay.
				float mult = 	(this.startTimeLevelTime + this.duration - counter.timeSecsLevelPlay) / (this.duration - this.chargeUpTime);
				mult = FMath.Sq(mult);
				// Maps 0 to 0.3 and 1 to 1, so at the end of the window the push is 30% of
				// boosterEffect, 150 × 0.3 = 45.
				mult = mult * 0.7f + 0.3f;
				// The ball's speedBoostIncrease, set by UpdateForElement, scales the push further:
				// 0.2 turns 150 into 180.
				float vel = this.boosterEffect * (mult) * (1.0f + rollinProp.speedBoostIncrease);
				return vel;
			}
		}
    /// <summary>
    /// Base for the four abilities. levelNeeded is indexed by the cast element value, and each
    /// subclass constructor replaces the {4,3,2,1} default with its own table.
    /// </summary>
    public class SuperAbiity
		{
			/// <summary>
			/// Checks only the upgrade at the ball's own element index against that element's
			/// threshold. UpdateForElement applies the same test inline. A Water ball asking about
			/// SuperStick passes once upgrades[(Int32)Water] reaches 2, and fails at 1.5.
			/// </summary>
			public bool IsPossible(float[] upgrades, RollinBall.ElementTypes ballElement)
			{
				Int32 iElement = (Int32)ballElement;
				float upgradeLevel = upgrades[iElement];
				bool b = (upgradeLevel >= this.levelNeeded[iElement]);
				return b;
			}
			/// <summary>
			/// Not set in this class; SuperBoosterEffect measures the boost's elapsed time from it.
			/// </summary>
			public float startTimeLevelTime;
      public Int32[] levelNeeded = {4,3,2,1};
			public float energyCost;
			public float duration;
			public float chargeUpTime;
			public float boosterEffect;
		}
    /// <summary>
    /// Alignment-only part of the ball's own stat, written by UpdateForElement only in the four
    /// element cases.
    /// </summary>
    public float baseBonus;
    /// <summary>
    /// Level-only parts written by UpdateForElement, in upgrade-index order energy, speedboost,
    /// grip, speed, without the alignment base.
    /// </summary>
    public float[] upgradeBonus;

    /// <summary>
    /// These four flags are set only by UpdateForElement and are all false after a call with a null
    /// player.
    /// </summary>
    public bool isSuperBooster;
    public bool isSuperStick;
    public bool isSuperSpeed;
    public bool isSuperTraction;

    /// <summary>
    /// UpdateForElement replaces this array, and AddUpdateDesc appends to it.
    /// </summary>
    public string[] updatesDesc;

    // SPECIAL ABILITIES
    public SuperBooster sBoost = null;
    public SuperTraction sTraction = null;
    public SuperSpeed sSpeed = null;
    public SuperStick sStick = null;
    /// <summary>
    /// Creates one instance of each ability, whose levelNeeded thresholds UpdateForElement reads.
    /// </summary>
    public BallUpdates()
    {
      this.updatesDesc = new String[0];
      sBoost = new SuperBooster();
      sStick = new SuperStick();
      sSpeed = new SuperSpeed();
      sTraction = new SuperTraction();
    }
    /// <summary>
    /// Adds the race's completion award, the gain for balls beaten and the loss for balls that
    /// finished ahead. The sum is floored at 0, so a poor finish can shrink the reward but never
    /// make it negative.
    /// </summary>
    public float CalcWinEssence(
      RaceEvent levent,
      PlayerData player,
      PlayerBall ball,
      OtherBall[] xBalls)
    {
      float f = 0;
      f += levent.GetRaceData().essenceAwardedCompleted;
      f += CalcWinPositionAddEssence(ball,xBalls);
      f += this.CalcWinPositionSubEssence(player, ball,xBalls);

      if (f < 0f)
        f = 0f;

      return f;
    }
    /// <summary>
    /// A lower raceFinishPosition means finishing ahead. Each beaten ball is worth 5% of its
    /// TotalPriceUpdates, capped at 500, plus a bonus that falls 25, 10, 5, then 0 for each further
    /// ball beaten. xBalls needs at least GameSetup.numOtherBalls entries.
    /// </summary>
    public float CalcWinPositionAddEssence(PlayerBall ball,OtherBall[] xBalls)
    {
      float f = 0;
      float balAdd = 0f;

      float extraAmount = 25f;
      for (int i = 0; i < GameSetup.numOtherBalls; ++i)
      {
        if (ball.raceFinishPosition < xBalls[i].raceFinishPosition)
        {
          float beat = TotalPriceUpdates(xBalls[i].updateLevel);
          if (beat > 10000f) beat = 10000f;

          f += beat * 0.05f;
          f += extraAmount;
          // Takes a tenth, floors it and multiplies by 5: 25 → floor(2.5) × 5 = 10, 10 → 5, 5 →
          // floor(0.5) × 5 = 0, and it stays 0 after that.
          extraAmount = FMath.Floor(extraAmount * 0.5f*0.2f) * 5f;
        }
      }
      // Softens large totals: each full 50 is kept and the excess is quartered before the next
      // check. For f = 300: keep 50, 250 → 62.5; keep 50, 12.5 → 3.125; result 103.125.
      float maxBal = 50;
      while (f > maxBal)
      {
        balAdd += maxBal;
        f -= maxBal;
        f *= 0.25f;
      }

      balAdd += f;
      return balAdd;
    }
    /// <summary>
    /// Each ball that finished ahead costs 5% of the player's own TotalPriceUpdates, capped at 500,
    /// so the loss grows with the player's upgrades rather than the rival's. The same 50-step
    /// softening follows.
    /// </summary>
    public float CalcWinPositionSubEssence(PlayerData player,PlayerBall ball,OtherBall[] xBalls)
    {
      float f = 0;
      float balSub = 0f;

      for (int i=0;i<GameSetup.numOtherBalls;++i)
      {
        if (ball.raceFinishPosition > xBalls[i].raceFinishPosition)
        {
          float beat = this.TotalPriceUpdates(player.updateLevel);
          if (beat > 10000f) beat = 10000f;
          f += beat * 0.05f;
        }
      }
      float maxBal = 50f;
      while (f > maxBal)
      {
        balSub += maxBal;
        f -= maxBal;
        f *= 0.25f;
      }
      balSub += f;
      // The result is returned as a non-positive number, which CalcWinEssence adds.
      return -balSub;
    }

    /// <summary>
    /// Formats this element's bonuses as lines such as "+30 grip". Grip, speed and speedboost are
    /// fractions shown times 100, energy is shown as is, each is rounded by N0, and bonuses of zero
    /// are left out.
    /// </summary>
    public string[] GetUpdateDesc(RollinBall.ElementTypes element, PlayerData player)
    {
      string[] desc = new string[0];
      float[] bonus = ElementBonuses(element, player.updateLevel);
      float energyBonus = bonus[0];
      float speedBoostBonus = bonus[1];
      float gripBonus = bonus[2];
      float speedBonus = bonus[3];

      bool bAdd;
      if (energyBonus > 0f) desc = CommonTasks.AddUniqueToArray(desc, "+" + energyBonus.ToString("N0") + " energy", out bAdd);
      if (gripBonus > 0f) desc = CommonTasks.AddUniqueToArray(desc, "+" + (gripBonus * 100).ToString("N0") + " grip", out bAdd);
      if (speedBonus > 0f) desc = CommonTasks.AddUniqueToArray(desc, "+" + (speedBonus * 100).ToString("N0") + " speed", out bAdd);
      if (speedBoostBonus > 0f) desc = CommonTasks.AddUniqueToArray(desc, "+" + (speedBoostBonus * 100).ToString("N0") + " speedboost", out bAdd);

      return desc;
    }

    /// <summary>
    /// The bonuses a ball of this element gets at these upgrade levels, indexed like the upgrades
    /// (energy, speedboost, grip, speed): the same formulas as UpdateForElement.
    /// </summary>
    private float[] ElementBonuses(RollinBall.ElementTypes element, float[] updateLevel)
    {
      float energyBonus = 0f;
      float gripBonus = 0f;
      float speedBonus = 0f;
      float speedBoostBonus = 0f;

      // Only the ball's own stat gets an alignment-scaled base: 100 energy for Fire, or 1 (shown
      // as 100) for the other stats.
      switch (element)
      {
        case RollinBall.ElementTypes.Fire:
          energyBonus = 100 * AlignmentFactorFire(updateLevel);
          break;
        case RollinBall.ElementTypes.Earth:
          gripBonus = 1 * AlignmentFactorEarth(updateLevel);
          break;
        case RollinBall.ElementTypes.Wind:
          speedBonus = 1 * AlignmentFactorWind(updateLevel);
          break;
        case RollinBall.ElementTypes.Water:
          speedBoostBonus = 1 * AlignmentFactorWater(updateLevel);
          break;
      }
      // Each level adds mult × mult0, and in every stat the matching element has the largest
      // multiplier. A Fire ball at levels {3,0,0,0} has Fire factor 1, so its energy is 100 + 3 ×
      // 10 × 2 = 160.
      float mult = 0f;
      float mult0 = 2f;
      switch (element)
      {
        case RollinBall.ElementTypes.Fire: mult = 10f; break;
        case RollinBall.ElementTypes.Earth: mult = 7.5f; break;
        case RollinBall.ElementTypes.Wind: mult = 7.5f; break;
        case RollinBall.ElementTypes.Water: mult = 5f; break;
      }
      energyBonus = energyBonus + updateLevel[0] * mult * mult0;
      switch (element)
      {
        case RollinBall.ElementTypes.Fire: mult = 0.075f; break;
        case RollinBall.ElementTypes.Earth: mult = 0.100f; break;
        case RollinBall.ElementTypes.Wind: mult = 0.05f; break;
        case RollinBall.ElementTypes.Water: mult = 0.075f; break;
      }
      gripBonus = gripBonus + updateLevel[2] * mult * mult0;
      switch (element)
      {
        case RollinBall.ElementTypes.Fire: mult = 0.075f; break;
        case RollinBall.ElementTypes.Earth: mult = 0.05f; break;
        case RollinBall.ElementTypes.Wind: mult = 0.100f; break;
        case RollinBall.ElementTypes.Water: mult = 0.075f; break;
      }
      speedBonus = speedBonus + updateLevel[3] * mult * mult0;
      switch (element)
      {
        case RollinBall.ElementTypes.Fire: mult = 0.05f; break;
        case RollinBall.ElementTypes.Earth: mult = 0.075f; break;
        case RollinBall.ElementTypes.Wind: mult = 0.075f; break;
        case RollinBall.ElementTypes.Water: mult = 0.100f; break;
      }
      speedBoostBonus = speedBoostBonus + updateLevel[1] * mult * mult0;

      // Returned in upgrade-index order, which differs from the order in which GetUpdateDesc
      // prints.
      return new float[] { energyBonus, speedBoostBonus, gripBonus, speedBonus };
    }

    /// <summary>
    /// Describes what one more level of the upgrade at index element would change (the upgrade
    /// indices follow the elements: Fire energy, Water speedboost, Earth grip, Wind speed). Returns
    /// one line per ball element whose bonuses would change, for example "Fire: +20 energy". The
    /// level part and the alignment-scaled base bonus both count (ElementBonuses, as in
    /// GetUpdateDesc). elementalWeightsAffected gets one line per element whose
    /// alignment factor would change, with its old and new value.
    /// </summary>
    public string[] UpdateDescUpgrading(RollinBall.ElementTypes element, PlayerData player, out string[] elementalWeightsAffected)
    {
      string[] statNames = { "energy", "speedboost", "grip", "speed" };

      float[] levelsNow = player.updateLevel;
      // Works on a copy so the trial +1 is not written into the player's own array; levelsNow is
      // that array itself.
      float[] levelsUp = (float[])player.updateLevel.Clone();
      levelsUp[(Int32)element] += 1f;

      string[] desc = new string[0];
      elementalWeightsAffected = new string[0];
      bool bAdd;
      // Every element is recomputed because each alignment factor reads all four levels. For a
      // Fire ball at all zeros, raising index 1 drops the Fire factor to 0.9 and adds 1 × 0.05 × 2
      // = 0.1 speedboost, giving "Fire: -10 energy, +10 speedboost".
      for (int e = 0; e < 4; ++e)
      {
        RollinBall.ElementTypes ballElement = (RollinBall.ElementTypes)e;
        float alignNow = AlignmentFactor(ballElement, levelsNow);
        float alignUp = AlignmentFactor(ballElement, levelsUp);
        float[] bonusNow = ElementBonuses(ballElement, levelsNow);
        float[] bonusUp = ElementBonuses(ballElement, levelsUp);
        string line = "";
        for (int s = 0; s < 4; ++s)
        {
          float diff = bonusUp[s] - bonusNow[s];
          // Fractions are shown times 100, as in GetUpdateDesc.
          if (s > 0) diff *= 100f;
          // The check comes after scaling, so it skips changes that N0 would round to 0, with
          // fractions compared in their shown units.
          if (Math.Abs(diff) < 0.5f) continue;
          if (line != "") line += ", ";
          // Negative changes get no "+", because ToString already writes the minus sign.
          line += (diff > 0f ? "+" : "") + diff.ToString("N0") + " " + statNames[s];
        }
        if (line != "")
          desc = CommonTasks.AddUniqueToArray(desc, ballElement.ToString() + ": " + line, out bAdd);
        if (Math.Abs(alignUp - alignNow) > 0.001f)
          elementalWeightsAffected = CommonTasks.AddUniqueToArray(elementalWeightsAffected,
            ballElement.ToString() + " balance: " + (alignNow * 100).ToString("N0") + "% to " + (alignUp * 100).ToString("N0") + "%", out bAdd);
      }
      return desc;
    }

    /// <summary>
    /// Any value other than Fire, Water or Earth falls through to the Wind formula.
    /// </summary>
    private float AlignmentFactor(RollinBall.ElementTypes element, float[] updateLevel)
    {
      switch (element)
      {
        case RollinBall.ElementTypes.Fire: return AlignmentFactorFire(updateLevel);
        case RollinBall.ElementTypes.Water: return AlignmentFactorWater(updateLevel);
        case RollinBall.ElementTypes.Earth: return AlignmentFactorEarth(updateLevel);
        default: return AlignmentFactorWind(updateLevel);
      }
    }

    /// <summary>
    /// Sums one table price per upgrade, the entry for level − 1, not every price paid to reach it.
    /// Levels {1,3,0,0} give 50 + 175 + 0 + 0 = 225.
    /// </summary>
    public float TotalPriceUpdates(float[] updateLevel)
    {
      float price = 0;
      for (int k = 0; k < 4; ++k)
        price = price + PriceUpdate((RollinBall.ElementTypes)k, updateLevel[k] - 1);
      return price;
    }
    public float PriceUpdate(RollinBall.ElementTypes element, float updateLevel)
    {
      float[] updatePrice = new float [16]
      {
        50,100,175,325,500,800,1400,2250,4000,7500,25000,100000,500000,3141592,123456789,System.Single.PositiveInfinity
      };

      // The cast truncates toward zero, so fractional levels take the lower entry. An argument of
      // -0.5 (level 0.5 passed through TotalPriceUpdates) reads index 0, price 50, while -1 or
      // lower gives 0. The CalcWin methods cap the price total at 10000 before using it.
      Int32 idx=(int)updateLevel;
      if (idx < 0)
        return 0;
      else if (idx >= updatePrice.Length)
        return System.Single.PositiveInfinity;
      else
        return updatePrice[idx];        
    }
    public void AddUpdateDesc(string desc)
    {
      // Recreates a null array first so the add always has a target.
      if (this.updatesDesc == null)
        this.updatesDesc = new String[0];

      bool b;
      this.updatesDesc = CommonTasks.AddUniqueToArray(this.updatesDesc,desc,out b);
    }
    /// <summary>
    /// Applies the upgrade levels to the ball using the same stat formulas as ElementBonuses. Earth
    /// and Wind also change cor, railingCOR and stickyCoeffRough. cor and stickyCoeffRough start
    /// from the values the ball holds at the call, so a repeated call builds on the earlier
    /// adjustment.
    /// </summary>
    public void UpdateForElement(RollinBall ball, float[] updateLevel, PlayerData player)
		{
      this.updatesDesc = new String[0];
      this.upgradeBonus = new float [4];
      float energyBonus = 0f;
      float gripBonus = 0f;
      float speedBonus = 0f;
      float speedBoostBonus = 0f;

      float corMult = 1f;
      float railingCOR = 0.35f;
      switch (ball.element)
      {
        case RollinBall.ElementTypes.Fire:
          energyBonus = 100 * AlignmentFactorFire(updateLevel);
          this.baseBonus = energyBonus;
          break;
        case RollinBall.ElementTypes.Earth:
          gripBonus = 1 * AlignmentFactorEarth(updateLevel);
          this.baseBonus = gripBonus;
          // Blends toward each Earth target by the Earth factor a, as x·(1 − a) + target·a. With a
          // = 1, corMult becomes 0.05 and railingCOR 0.01; with a = 0.5 they are 0.525 and 0.18.
          corMult = corMult * (1f - AlignmentFactorEarth(updateLevel)) + AlignmentFactorEarth(updateLevel) * 0.05f;
          railingCOR = railingCOR * (1f - AlignmentFactorEarth(updateLevel)) + AlignmentFactorEarth(updateLevel) * 0.010f;
          ball.rollinProp.stickyCoeffRough = ball.rollinProp.stickyCoeffRough * (1f - AlignmentFactorEarth(updateLevel)) + AlignmentFactorEarth(updateLevel) * 0.01f;
          break;
        case RollinBall.ElementTypes.Wind:
          speedBonus = 1 * AlignmentFactorWind(updateLevel);
          this.baseBonus = speedBonus;
          // Wind sets corMult to 1.2 whatever its alignment, blends railingCOR toward 0.6 and adds
          // a flat 0.1 to stickyCoeffRough.
          corMult = 1.2f;
          railingCOR = railingCOR * (1f - AlignmentFactorWind(updateLevel)) + AlignmentFactorWind(updateLevel) * 0.6f;
          ball.rollinProp.stickyCoeffRough = ball.rollinProp.stickyCoeffRough + 0.1f;
          break;
        case RollinBall.ElementTypes.Water:
          speedBoostBonus = 1 * AlignmentFactorWater(updateLevel);
          this.baseBonus = speedBoostBonus;
          break;
      }
      float mult = 0f;
      float mult0 = 2f;
      switch (ball.element)
      { 
        case RollinBall.ElementTypes.Fire: mult = 10f; break;
        case RollinBall.ElementTypes.Earth: mult = 7.5f; break;
        case RollinBall.ElementTypes.Wind: mult = 7.5f; break;
        case RollinBall.ElementTypes.Water: mult = 5f; break;
      }
      energyBonus = energyBonus + updateLevel[0] * mult*mult0;
      this.upgradeBonus[0] = updateLevel[0] * mult*mult0;
      switch (ball.element)
      {
        case RollinBall.ElementTypes.Fire: mult = 0.075f; break;
        case RollinBall.ElementTypes.Earth: mult = 0.100f; break;
        case RollinBall.ElementTypes.Wind: mult = 0.05f; break;
        case RollinBall.ElementTypes.Water: mult = 0.075f; break;
      }
      gripBonus = gripBonus + updateLevel[2] * mult*mult0;
      this.upgradeBonus[2]= updateLevel[2] * mult*mult0;
      switch (ball.element)
      {
        case RollinBall.ElementTypes.Fire: mult = 0.075f; break;
        case RollinBall.ElementTypes.Earth: mult = 0.05f; break;
        case RollinBall.ElementTypes.Wind: mult = 0.100f; break;
        case RollinBall.ElementTypes.Water: mult = 0.075f; break;
      }
      speedBonus = speedBonus + updateLevel[3] * mult*mult0;
      this.upgradeBonus[3]=updateLevel[3] * mult*mult0;
      switch (ball.element)
      {
        case RollinBall.ElementTypes.Fire: mult = 0.05f; break;
        case RollinBall.ElementTypes.Earth: mult = 0.075f; break;
        case RollinBall.ElementTypes.Wind: mult = 0.075f; break;
        case RollinBall.ElementTypes.Water: mult = 0.100f; break;
      }
      speedBoostBonus = speedBoostBonus + updateLevel[1] * mult*mult0;
      this.upgradeBonus[1]=updateLevel[1] * mult*mult0;

      // Energy is refilled to the new maximum of 100 plus the bonus. A Fire ball with factor 1 and
      // energy level 0 gets 200.
      ball.rollinProp.energyMax = energyBonus + 100f;
      ball.rollinProp.energy = ball.rollinProp.energyMax;
      ball.rollinProp.fricCoefAdded = gripBonus;
      ball.rollinProp.speedIncrease = speedBonus;
      ball.rollinProp.speedBoostIncrease = speedBoostBonus;
      // cor is multiplied, while railingCOR is replaced outright; it stays at 0.35 for Fire and
      // Water balls.
      ball.rollinProp.cor = ball.rollinProp.cor*corMult;
      ball.rollinProp.railingCOR = railingCOR;
      if (energyBonus > 0f) this.AddUpdateDesc("+" + energyBonus.ToString("N0") + " energy");
      if (gripBonus > 0f) this.AddUpdateDesc("+" + (gripBonus * 100).ToString("N0") + " grip");
      if (speedBonus > 0f) this.AddUpdateDesc("+" + (speedBonus * 100).ToString("N0") + " speed");
      if (speedBoostBonus > 0f) this.AddUpdateDesc("+" + (speedBoostBonus * 100).ToString("N0") + " speedboost");


      // Cleared first so a ball that no longer qualifies, or a null player, keeps no flag from an
      // earlier call.
      this.isSuperBooster = false;
      this.isSuperStick = false;
      this.isSuperSpeed = false;
      this.isSuperTraction = false;
      if (player != null)
      {
        // Unlock indices 0 to 3 map to booster, stick, speed and traction. Each ability also needs
        // the level at the ball's element index to reach that ability's threshold.
        if (player.isSpecialAbilityUnlocked[0] && (updateLevel[(Int32)ball.element]>=this.sBoost.levelNeeded[(Int32)ball.element]))
        {
          this.isSuperBooster = true;
        }
        if (player.isSpecialAbilityUnlocked[1] && (updateLevel[(Int32)ball.element]>=this.sStick.levelNeeded[(Int32)ball.element]))
        {
          this.isSuperStick = true;
        }
        if (player.isSpecialAbilityUnlocked[2] && (updateLevel[(Int32)ball.element]>=this.sSpeed.levelNeeded[(Int32)ball.element]))
        {
          this.isSuperSpeed = true;
        }
        if (player.isSpecialAbilityUnlocked[3] && (updateLevel[(Int32)ball.element] >= this.sTraction.levelNeeded[(Int32)ball.element]))
        {
          this.isSuperTraction = true;
        }
      }
		}

    
    /// <summary>
    /// Starts at 1 and loses 0.1 per level that index 1 is above index 0 (only that direction
    /// counts), plus 0.05 per level of gap between indices 2 and 3, floored at 0. Levels {3,5,2,4}
    /// give 1 − 0.2 − 0.1 = 0.7.
    /// </summary>
    public float AlignmentFactorFire(float[] updateLevel)
		{
      float val = 1f;

			float offFire = (updateLevel[1] - updateLevel[0]);
      offFire = Math.Max(0f, offFire);
      val -= offFire * 0.1f;

			float offWindEarth = (updateLevel[2] - updateLevel[3]);
      offWindEarth = Math.Abs(offWindEarth);
      val -= offWindEarth * 0.05f;

      if (val < 0f)
        val = 0f;

      return val;
		}
    /// <summary>
    /// Mirrors the Fire rule: the one-sided 0.1 penalty is for index 0 above index 1, so {3,5,2,4}
    /// gives 1 − 0 − 0.1 = 0.9.
    /// </summary>
    public float AlignmentFactorWater(float[] updateLevel)
    {
      float val = 1f;

      float offFire = (updateLevel[0] - updateLevel[1]);
      offFire = Math.Max(0f, offFire);
      val -= offFire * 0.1f;

      float offWindEarth = (updateLevel[2] - updateLevel[3]);
      offWindEarth = Math.Abs(offWindEarth);
      val -= offWindEarth * 0.05f;

      if (val < 0f)
        val = 0f;

      return val;
		}
    /// <summary>
    /// One-sided 0.1 penalty for index 3 above index 2, plus 0.05 per level of gap between indices
    /// 0 and 1. Levels {3,5,2,4} give 1 − 0.2 − 0.1 = 0.7.
    /// </summary>
    public float AlignmentFactorEarth(float[] updateLevel)
    {
      float val = 1f;

      // Earth
      float offEarth = (updateLevel[3] - updateLevel[2]);
      offEarth = Math.Max(0f, offEarth);
      val -= offEarth * 0.1f;
      float offEarthWater = (updateLevel[0] - updateLevel[1]);
      offEarthWater = Math.Abs(offEarthWater);
      val -= offEarthWater * 0.05f;

      if (val < 0f)
        val = 0f;

      return val;
		}
    /// <summary>
    /// One-sided 0.1 penalty for index 2 above index 3, so {3,5,2,4} gives 1 − 0 − 0.1 = 0.9. Ten
    /// levels of that one-sided gap alone reach the floor of 0.
    /// </summary>
    public float AlignmentFactorWind(float[] updateLevel)
    {
      float val = 1f;

      float offWind = (updateLevel[2] - updateLevel[3]);
      offWind = Math.Max(0f, offWind);
      val -= offWind * 0.1f;
      float offWindWater = (updateLevel[0] - updateLevel[1]);
      offWindWater = Math.Abs(offWindWater);
      val -= offWindWater * 0.05f;

      if (val < 0f)
        val = 0f;
      return val;
		}
	}
}
