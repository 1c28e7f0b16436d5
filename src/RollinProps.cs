/*
 * Holds tuning values and per-level state for a ball. MovementProperties carries mass, gravity and
 * thrust vectors. RollinProp adds the rolling-ball coefficients that Movement reads, the loss
 * countdown for other balls, level counters and limits, and two helpers that turn heat and reactor
 * light into colors.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{

    public class MovementProperties
    {
        public Vector3 speedFricCoef, rotationInertia, rudderMaxAngularVel, rotFricCoef;
        public Vector3 maxThrust, maxRotationalThrust, grav;
        public float mass;

        /// <summary>
        /// Defaults: all vectors are zero and mass is 1.
        /// </summary>
        public MovementProperties()
        {
            speedFricCoef = new Vector3();
            maxThrust = new Vector3();
            maxRotationalThrust = new Vector3();
            rotationInertia = new Vector3();
            rotFricCoef = new Vector3();
            grav = new Vector3();
            mass = 1f;
        }
    }

    public class RollinProp : MovementProperties
    {
        public float reactorLightIntensity;
        public Vector3 reactorLightColor;

        //-----------------------------------------------------------

        public float frictionIncreaseWithSpeedDivider;

        public float speedBoost;
        public bool isLosingBall = false;
        public float losingCountdown;
        /// <summary>
        /// Expected in [0, 1]; Movement reports the ball lost above 0.999 and resets this value to
        /// 0.
        /// </summary>
        public float heatValue;
        public bool isStopAllMovement = false;
        public float speedBoostIncrease;
        public float speedIncrease;
        public float overallSpeedIncrease;

        public bool isForceBreakToZero = false;

        public bool isEndOfLevelReached = false;

        public bool isTimeAwarded = false;
        public float timeSecsEnergyWasUsed;
        // Rolling ball properties
        //-----------
        public float radius, metalFricCoef, snowFricCoef, overalFricCoef, fricCoefAdded, momentOfInertiaFactor, cor, railingCOR, groundCOR;
        public float railingBreak, railingBreakRubbing;
        public float controllerAcc, controllerRotationSpeed, controllerNudge;
        public float numSparksPerSec, numBallSparksPerSec, numRailingSparksPerSec;
        public float maxSpeed, maxAngularSpeed;
        /// <summary>
        /// By default rough surfaces slow the ball and flat ones do not; Movement blends the two
        /// using the ride's mixing value.
        /// </summary>
        public float stickyCoeffRough = 0.9f;
        public float stickyCoeffFlat = 0f;

        public float levelTime, levelTimeTotal;
        public string levelTimeTotalString;
        public float energy, energyMax;
        public int speedUps;
        public bool isInfiniteSpeedUps;
        public bool isAllowSpeedUps;
        public int magneticBoosters;
        public bool isInfiniteMagneticBoosters;
        public bool isAllowMagneticBoosters;
        public int jumpJets;
        public bool isInifiniteJumps;
        public bool isAllowJumps;
        //-----------



        public RollinProp() : base()
        {
            metalFricCoef = 1f;
            overalFricCoef = 1f;
            // 0.4 gives the solid-sphere moment of inertia 0.4·m·r² in Movement; cor 1 means a
            // fully elastic bounce.
            momentOfInertiaFactor = 0.4f;
            cor = 1f;

            levelTime = 0f;
            levelTimeTotal = 0f;

            reactorLightColor = new Vector3(1f, 1f, 1f);
        }

        /// <summary>
        /// Clamps heatValue into [0, 1] in place, then raises red fastest and blue slowest, so
        /// growing heat goes from black through red and orange toward pale yellow. For example,
        /// heat 0.4 gives (1, 0.5, 0.25), and blue reaches only 0.625 at full heat.
        /// </summary>
        public ColorValue GetHeatColor()
        {
            if (heatValue < 0f) heatValue = 0f;
            if (heatValue > 1f) heatValue = 1f;

            float r = (float)Math.Min(1f, heatValue / 0.4f);
            float g = (float)Math.Min(1f, heatValue / 0.8f);
            float b = (float)Math.Min(1f, heatValue / 1.6f);
            return new ColorValue(r, g, b);
        }

        /// <summary>
        /// Each channel is color times intensity, capped at 1 from above; e.g. color (1, 0.5, 0.2)
        /// with intensity 1.5 gives (1, 0.75, 0.3).
        /// </summary>
        public ColorValue CalcReactorLight()
        {
            float r = reactorLightColor.X * reactorLightIntensity;
            if (r > 1f) r = 1f;
            float g = reactorLightColor.Y * reactorLightIntensity;
            if (g > 1f) g = 1f;
            float b = reactorLightColor.Z * reactorLightIntensity;
            if (b > 1f) b = 1f;
            return new ColorValue(r,g,b);
        }
    }



}
