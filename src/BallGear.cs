using System;
using Microsoft.DirectX;

namespace RollinCoaster
{
    // This class defines the performance of RollinBalls (like RMs) in a particular gear

    public class BallGear
    {
        // gearData about the gears
        // gearData[gear,rpm]
        // gear:  0=racing, 1=passive, 2=active
        // the second value in the array is the corresponding peak power.
        public Vector2[,] gearData;
        public float[] perfPeak;  //performance factor (power output of rm) during directThrottlePhase
        public float[] perfPeakRPM; //RPM at which the perfPeak condition occurs
        // rpm speeds at which the racing ball reduces or sets gear
        public float[] maxRPM;
        public float[] gearDownRPM;
        public float[] gearUpRPM;

        public BallGear(int ballType)
        {
            gearData = new Vector2[3, 20];
            maxRPM = new float[3];
            gearDownRPM = new float[3];
            gearUpRPM = new float[3];

            // First lets initialize all points to an rpm of 100 with a factor of 0
            for (int g = 0; g < 3; g++)
                for (int rpm = 0; rpm < 20; rpm++)
                    gearData[g, rpm] = new Vector2(100.0f, 0.0f);

            // Then we define the gears. They are
            // the same for all ball types.
            // Racing gear:
            gearData[0, 0] = new Vector2(0.0f, 1.0f);
            gearData[0, 1] = new Vector2(10.0f, 0.0f);
            maxRPM[0] = 10.0f;
            gearDownRPM[0] = -1.0f;
            gearUpRPM[0] = 8.0f;
            // Passive gear:
            gearData[1, 0] = new Vector2(0.0f, 0.1f);
            gearData[1, 1] = new Vector2(10.0f, 0.7f);
            gearData[1, 2] = new Vector2(20.0f, 0.0f);
            maxRPM[1] = 20.0f;
            gearDownRPM[1] = 6.0f;
            gearUpRPM[1] = 18.0f;

            // Active gear:
            gearData[2, 0] = new Vector2(0.0f, 0.0f);
            gearData[2, 1] = new Vector2(10.0f, 0.1f);
            gearData[2, 2] = new Vector2(20.0f, 0.4f);
            gearData[2, 3] = new Vector2(25.0f, 0.1f);
            gearData[2, 4] = new Vector2(30.0f, 0.0f);
            maxRPM[2] = 30.0f;
            gearDownRPM[2] = 15.0f;
            // Points 5 to 19 of this gear keep (100, 0), so power stays at 0 from rpm 30 up to
            // 100.
            gearUpRPM[2] = 100.0f;    // Very high rpm, i.e. stop active gear at maximum active power (without superspeed or booster).

            // The racing gear is then replaced by a finer curve:
            int i = 0;
            // This overwrites the coarse racing points set above. Only indices 0 to 10 are
            // replaced, and the rest stay at (100, 0).
            gearData[0, i++] = new Vector2(0.0f, 6.0f);
            gearData[0, i++] = new Vector2(1.0f, 3.5f);
            gearData[0, i++] = new Vector2(2.0f, 3.0f);
            gearData[0, i++] = new Vector2(2.5f, 1.8f);
            gearData[0, i++] = new Vector2(2.9f, 0.7f);
            gearData[0, i++] = new Vector2(4.0f, 0.35f);
            gearData[0, i++] = new Vector2(5.0f, 0.14f);
            gearData[0, i++] = new Vector2(6.5f, 0.10f);
            gearData[0, i++] = new Vector2(8.0f, 0.09f);
            gearData[0, i++] = new Vector2(15.0f, 0.04f);
            gearData[0, i++] = new Vector2(50.0f, 0.0f);
            maxRPM[0] = 25.0f;
            gearDownRPM[0] = -1.0f;
            // Racing gear is never left by rpm, because gearUpRPM is 100 and gearDownRPM is -1.
            gearUpRPM[0] = 100.0f;

        }

        public float MaxAngularSpeed(int gear)
        {
            float maxRPS = maxRPM[gear];
            // For racing gear, maxRPM 25 gives PI * 25 / 0.3, about 261.8.
            float maxAngularSpeed = FMath.PI*maxRPS / 0.3f;
            return maxAngularSpeed;
        }
        
        /// <summary>
        /// Linear interpolation over the gear's curve, scaled by upgrades and boosts. With no
        /// upgrades or boost, passive gear at rpm 15 falls between (10, 0.7) and (20, 0.0) and
        /// gives 0.35.
        /// </summary>
        public float PerformanceFactor(int gear, float rpm, RollinBall ball, Counter counter)
        {
            //factor by which the upgrades grant increased power for performance and both superspeed and booster (additive stacking with booster, multiplicative stack)
            float gearScaleFactor = 1.0f;
            // Each unit of speedIncrease adds 1.2 to the multiplier. For example, 0.5 gives 1.6
            // before any booster.
            gearScaleFactor += ball.rollinProp.speedIncrease * 1.2f;

            // add effects of booster
            if (ball.move.isSuperSpeeding)
                gearScaleFactor += ball.updates.sSpeed.boosterEffect * (1.0f + ball.rollinProp.speedIncrease);

            // Find out between which values for rpm we are. We need the index before
            int i = 0;
            // The loop stops at i = 18, so i + 1 never goes past the last of the 20 points. An rpm
            // below the first point keeps i = 0 and extrapolates along the first segment.
            while ((i < 18) && (rpm > gearData[gear, i + 1].X))
                i++;

            //scaled performance factor at which the upper and lower power maximum are achieved.
            float y1 = gearData[gear, i + 1].Y * gearScaleFactor;
            float y0 = gearData[gear, i].Y * gearScaleFactor;

            // The superspeed bonus is added after scaling, so it is the same 0.1 at every rpm and
            // in every gear.
            if (ball.move.isSuperSpeeding)
            {
                y1 += 0.1f;
                y0 += 0.1f;
            }

            // Now interpolate
            float x1 = gearData[gear, i + 1].X;
            float x0 = gearData[gear, i].X;
            float slope = (y1 - y0) / (x1 - x0);
            float res = y0 + slope * (rpm - x0);

            return res;

        }

        public void UpdateData(RollinBall ball) {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
