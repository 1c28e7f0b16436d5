/*
 * Provides an axis-aligned bounding box with helpers to grow, transform and test it and to measure
 * distance to its border, plus a LightProperties object that turns the sun's pitch and yaw and the
 * current area into light, fog, haze, button, emissive and flash-particle colors. The constructor
 * fills the menu, level and underwater presets. SetFogFactorMenu, SetLevel, SetMenuUnderwater or
 * SetLevelUnderwater then pick the fog distances and the isUnderWater flag, which
 * SetLightProperties reads when it recomputes every color for a new sun angle. Results are shared
 * through GameSetup's static fields: SetSetup copies fog distances, fog color and light colors
 * there, while SetLightProperties copies only the colors.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectInput;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
	/*
	 some global datastructures and options
	*/
	
	
    public class AxisAlignedBoundingBox
    {
        /// <summary>
        /// The corners and midpoint are public and the methods below write them directly; only
        /// CheckForMaxMin and the constructors recompute centerPt, so code that changes maxPt or
        /// minPt by hand must keep centerPt in step itself.
        /// </summary>
        public Vector3 maxPt;
        public Vector3 minPt;
        public Vector3 centerPt;

        public AxisAlignedBoundingBox(Vector3 maxPt, Vector3 minPt, Vector3 centerPt)
        {
            this.maxPt = maxPt;
            this.minPt = minPt;
            this.centerPt = centerPt;
        }

        /// <summary>
        /// Chains to the three-argument constructor with a zero center, then replaces it with the
        /// midpoint, e.g. max (4,2,0) and min (0,0,0) give center (2,1,0).
        /// </summary>
        public AxisAlignedBoundingBox(Vector3 maxPt, Vector3 minPt)
            : this(maxPt, minPt, new Vector3(0f, 0f, 0f))
        {
            centerPt = 0.5f*(maxPt + minPt);
        }

        /// <summary>
        /// Starts as an inverted, empty box, so the first CheckForMaxMin call sets both corners to
        /// that point; float.MinValue is the negation of float.MaxValue, so the starting center is
        /// the origin.
        /// </summary>
        public AxisAlignedBoundingBox()
        {
            maxPt = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            minPt = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            centerPt = 0.5f * (maxPt + minPt);
        }

        /// <summary>
        /// Grows the box on each axis independently to include point and refreshes the center;
        /// feeding every vertex of a mesh, in any order, yields its bounds.
        /// </summary>
        public void CheckForMaxMin(Vector3 point)
        {
            if (point.X > maxPt.X)
                maxPt.X = point.X;
            if (point.X < minPt.X)
                minPt.X = point.X;
            if (point.Y > maxPt.Y)
                maxPt.Y = point.Y;
            if (point.Y < minPt.Y)
                minPt.Y = point.Y;
            if (point.Z > maxPt.Z)
                maxPt.Z = point.Z;
            if (point.Z < minPt.Z)
                minPt.Z = point.Z;

            centerPt = 0.5f * (maxPt + minPt);
        }

        /// <summary>
        /// Composes rotation about Y, then scaling, then translation (Direct3D row-vector order)
        /// and applies it in place to the stored corners and center, so each call builds on the
        /// result of the previous one.
        /// </summary>
        public void TransformBox(float yRotation, Vector3 scale, Vector3 translation)
        {
            Matrix transformMatrix = Matrix.RotationY(yRotation) * Matrix.Scaling(scale) * Matrix.Translation(translation);
            minPt = Vector3.TransformCoordinate(minPt, transformMatrix);
            maxPt = Vector3.TransformCoordinate(maxPt, transformMatrix);
            centerPt = Vector3.TransformCoordinate(centerPt, transformMatrix);
        }

        /// <summary>
        /// Rebuilds this box from a local-space box instead of from its own points, so repeated
        /// calls do not compound; heading supplies yaw, pitch and roll in X, Y, Z order, and no
        /// scaling is applied.
        /// </summary>
        public void TransformBox(AxisAlignedBoundingBox AABBlocalSpace, Vector3 heading, Vector3 position)
        {
            Matrix transformMatrix = Matrix.RotationYawPitchRoll(heading.X, heading.Y, heading.Z) * Matrix.Translation(position);
            minPt = Vector3.TransformCoordinate(AABBlocalSpace.minPt, transformMatrix);
            maxPt = Vector3.TransformCoordinate(AABBlocalSpace.maxPt, transformMatrix);
            centerPt = Vector3.TransformCoordinate(AABBlocalSpace.centerPt, transformMatrix);
        }

        /// <summary>
        /// Same as the previous overload, but first multiplies each local point by factor, which
        /// scales about the local origin; factor 2 turns a local max of (1,1,1) into (2,2,2) before
        /// rotation and translation.
        /// </summary>
        public void TransformBox(float factor, AxisAlignedBoundingBox AABBlocalSpace, Vector3 heading, Vector3 position)
        {
            Matrix transformMatrix = Matrix.RotationYawPitchRoll(heading.X, heading.Y, heading.Z) * Matrix.Translation(position);
            minPt = Vector3.TransformCoordinate(AABBlocalSpace.minPt*factor, transformMatrix);
            maxPt = Vector3.TransformCoordinate(AABBlocalSpace.maxPt*factor, transformMatrix);
            centerPt = Vector3.TransformCoordinate(AABBlocalSpace.centerPt*factor, transformMatrix);
        }


        /// <summary>
        /// Inclusive test on the X-Z footprint only; Y is ignored, so a point above or below the
        /// box still counts as inside.
        /// </summary>
        public bool IsWithinBox(float x, float z)
        {
            bool result = false;
            if (x >= minPt.X && z >= minPt.Z && x <= maxPt.X && z <= maxPt.Z)
                result = true;

            return result;
        }


        /// <summary>
        /// Three-axis inclusive test with the box grown by dpos on every side; a dpos of 0 gives an
        /// exact test and a negative dpos shrinks the box.
        /// </summary>
        public bool IsWithinBox(Vector3 pos, float dpos)
        {
            bool result = false;
            if (pos.X <= maxPt.X + dpos && pos.X >= minPt.X - dpos
                && pos.Y <= maxPt.Y + dpos && pos.Y >= minPt.Y - dpos
                && pos.Z <= maxPt.Z + dpos && pos.Z >= minPt.Z - dpos)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Checks whether this box's max corner or min corner lies within AABB grown by dPos, or
        /// its center lies within AABB with no margin; only these three points are tested, so
        /// swapping the two boxes can change the answer.
        /// </summary>
        public bool IsWithinBox(AxisAlignedBoundingBox AABB, float dPos)
        {
            bool result = false;
            if (AABB.IsWithinBox(maxPt, dPos) || AABB.IsWithinBox(minPt, dPos) || AABB.IsWithinBox(centerPt,0.0f))
                result = true;

            return result;
        }
        /// <summary>
        /// Returns the smallest absolute distance from (x, z) to the lines of the four X-Z edges.
        /// Example: min X and Z of 0, max X 10 and max Z 20, with point (3, 15), give candidates 3,
        /// 7, 15 and 5, so 3. Because absolute values are used, a point outside the box gets its
        /// distance to the nearest edge line, not a signed value.
        /// </summary>
        public float DistanceFromBorder(float x, float z)
        {
            float shortest;
            shortest = Math.Abs(x - minPt.X);
            float temp = Math.Abs(maxPt.X - x);
            if(temp < shortest)
                shortest = temp;
            temp = Math.Abs(z - minPt.Z);
            if(temp < shortest)
                shortest = temp;
            temp = Math.Abs(maxPt.Z - z);
            if(temp < shortest)
                shortest = temp;
            return shortest;
        }
    }

    /*holds all variables for the lights*/
    public class LightProperties
    {
        /// <summary>
        /// Static scale for the level fog distances read by SetLightProperties; SetLevel and
        /// SetFogFactorMenu take their own fogFactor parameter, which hides this field inside them.
        /// </summary>
        public static float fogFactor = 1.0f;

        // holds everything that is modified whenever the view direction of the camera changes
        // the light, fog, ...


        public ColorValue flashParticleColor;
        public ColorValue buttonColor;
        public ColorValue buttonSpecularColor;

        /// <summary>
        /// Latch for the deep-night state in SetLightProperties. It is set on the first call below
        /// the horizon where diffuse red and specular red are both zero or less, and trueNightDeg
        /// records the pitch in degrees at that moment so later calls can fade in from it.
        /// </summary>
        private bool isUpLightVecSet = false;
        private float trueNightDeg = 0;
        

        /// <summary>
        /// These are outputs of SetLightProperties: emissiveStrength stays in 0..1, addLightFactor
        /// in 0..0.2 above water and exactly 0.4 underwater, nightTimeFrac in 0..1, and
        /// grayScaleFactors at most (0.8, 0.7, 0.6).
        /// </summary>
        public float emissiveStrength = 0;
        public float addLightFactor = 0;
        public Vector3 grayScaleFactors = new Vector3();
        public float nightTimeFrac = 0;

        public float sunBrightness = 0;
        /// <summary>
        /// Set at the end of SetLightProperties from the clamped sun tint but read at the start of
        /// its specular step, so specular is based on the value left by the previous call; before
        /// any call it is zero. AdjustForSun also reads it.
        /// </summary>
        public Vector3 sunColorMod = new Vector3();
			
        /// <summary>
        /// These are the active haze values. SetFogFactorMenu and the two underwater setters copy
        /// the matching *Menu, *Level or *Underwater presets into them, and SetLightProperties
        /// overwrites them with values of its own.
        /// </summary>
        public float hazeHeight=0;
        public float hazeHeightLevel = 0;
        public float hazeHeightMenu  = 0;
        public float hazeHeightLevelUnderwater = 0;
        public float hazeHeightMenuUnderwater = 0;

        public float hazeDensity = 0;
        public float hazeDensityLevel = 0;
        public float hazeDensityMenu = 0;
        public float hazeDensityLevelUnderwater = 0;
        public float hazeDensityMenuUnderwater = 0;

        public ColorValue hazeColor;
        public ColorValue hazeColorNormal;
        public ColorValue hazeColorUnderwater;

        /// <summary>
        /// Set only by the four Set* mode methods and read by SetLightProperties, so the mode must
        /// be chosen before the lighting is recomputed for the underwater overrides to apply.
        /// </summary>
        public bool isUnderWater = false;

        public ColorValue ambientUnderwater;
        public ColorValue diffuseUnderwater;
        public ColorValue specularUnderwater;

        public ColorValue ambient;
        public ColorValue diffuse;
        public ColorValue specular;

        public ColorValue ambientNormal;
        public ColorValue diffuseNormal;
        public ColorValue specularNormal;

        /// <summary>
        /// Direction used for the light: a copy of sunLightVec, or straight up during deep night
        /// and underwater. sunVec follows the real sun pitch, while sunLightVec uses an elevation
        /// that never drops below the horizon.
        /// </summary>
        public Vector3 lightVec;

        public Vector3 sunVec;
        public Vector3 sunLightVec;
        public float sunPitchAngle = 0;
        public float sunYawAngle = 0;

        public ColorValue fogColor;
        public ColorValue fogColorNormal;
        public ColorValue fogColorUnderwater;

        /// <summary>
        /// Active fog distances that SetSetup sends to GameSetup; the *Menu and *Level fields are
        /// presets, and the underwater presets start the fog at the camera with a range of 500.
        /// </summary>
        public float fogStart = 0;
        public float fogRange = 0;
        public float fogStartMenu = 0;
        public float fogRangeMenu = 0;
        public float fogStartMenuUnderwater = 0;
        public float fogRangeMenuUnderwater = 0;

        public float fogStartLevel = 0;
        public float fogRangeLevel = 0;
        public float fogStartLevelUnderwater = 0;
        public float fogRangeLevelUnderwater = 0;

        public LightProperties()
        {
            fogStartMenu = 2000;
            fogRangeMenu = 10000;

            fogStartMenuUnderwater = 0;
            fogRangeMenuUnderwater = 500;

            fogStartLevel = 2000;
            fogRangeLevel = 10000;

            fogStartLevelUnderwater = 0;
            fogRangeLevelUnderwater = 500;

            hazeDensityMenu = 0.0001f;
            hazeHeightMenu = 1200f;

            hazeDensityLevel = 0.0001f;
            hazeHeightLevel = 1200f;

            hazeDensityLevelUnderwater = 0.01f;
            hazeHeightLevelUnderwater = 100f;

            hazeDensityMenuUnderwater = 0.01f;
            hazeHeightMenuUnderwater = 100f;

            fogColorNormal = new ColorValue(127, 151, 189);
            fogColorUnderwater = new ColorValue(82, 98, 127);

            hazeColorNormal = new ColorValue(220, 231, 251);
            hazeColorUnderwater = new ColorValue(0, 0, 20);
							

            ambientNormal = new ColorValue(0.4f, 0.4f, 0.4f);
            diffuseNormal = new ColorValue(0.8f, 0.8f, 0.8f);
            specularNormal = new ColorValue(1f, 0.95f, 0.9f);
            ambientUnderwater = new ColorValue(0.0f, 0.2f, 0.4f);
            diffuseUnderwater = new ColorValue(0.4f, 0.5f, 0.8f);
            specularUnderwater = new ColorValue(0.4f, 0.5f, 0.8f);

            grayScaleFactors = new Vector3();

            // Publishes menu fog at unscaled distances (start 2000, range 10000) and the menu haze
            // preset; ambient, diffuse, specular and fogColor have not been assigned yet, so their
            // zero defaults reach GameSetup until SetLightProperties runs.
            SetFogFactorMenu(1);
        
            isUnderWater = false;
        }
        
        /// <summary>
        /// Scales the red, green and blue of emissiveColor by emissiveStrength; alpha is not
        /// carried over.
        /// </summary>
        public static ColorValue CalcEmissive(ColorValue emissiveColor, float emissiveStrength)
        {
            ColorValue result = new ColorValue(emissiveColor.Red * emissiveStrength, emissiveColor.Green * emissiveStrength, emissiveColor.Blue * emissiveStrength);

            return result;
        }
        /// <summary>
        /// Adds emissive light at twice the given strength to color and caps each channel at 1,
        /// with no lower bound. Example: red 0.6 plus emissive red 0.5 at strength 0.4 gives 0.6 +
        /// 0.4 = 1.0. The input alpha is dropped.
        /// </summary>
        public static ColorValue AddEmissivePowerup(ColorValue color, ColorValue emissiveColor, float emissiveStrength)
        {
            ColorValue result = CalcEmissive(emissiveColor, emissiveStrength * 2);
            float red = result.Red + color.Red;
            float blue = result.Blue + color.Blue;
            float green = result.Green + color.Green;
            if (red > 1) red = 1;
            if (blue > 1) blue = 1;
            if (green > 1) green = 1;
            return new ColorValue(red, green, blue);
        }
        /// <summary>
        /// Pushes the active fog distances, fog color and the three light colors into GameSetup's
        /// static fields; fog distances reach GameSetup only through this method.
        /// </summary>
        public void SetSetup()
        {
            GameSetup.fogStart = fogStart;
            GameSetup.fogRange = fogRange;
            GameSetup.fogColor = fogColor;

            GameSetup.lightAmbient = ambient;
            GameSetup.lightDiffuse = diffuse;
            GameSetup.lightSpecular = specular;
        }

        /// <summary>
        /// Level mode above water: scales the level fog distances by fogFactor, so 0.5 turns start
        /// 2000 and range 10000 into 1000 and 5000. Unlike SetFogFactorMenu, it leaves hazeDensity
        /// and hazeHeight as they were.
        /// </summary>
        public void SetLevel(float fogFactor)
        {
            isUnderWater = false;
            fogStart = fogStartLevel*fogFactor;
            fogRange = fogRangeLevel * fogFactor;
            SetSetup();
        }

        /// <summary>
        /// Menu mode above water: scales the menu fog distances by fogFactor and restores the menu
        /// haze preset.
        /// </summary>
        public void SetFogFactorMenu(float fogFactor)
        {
            isUnderWater = false;
            fogStart = fogStartMenu*fogFactor;
            fogRange = fogRangeMenu *fogFactor;
            hazeDensity = hazeDensityMenu;
            hazeHeight = hazeHeightMenu;
            SetSetup();
        }

        /// <summary>
        /// The underwater presets ignore any fog factor; setting isUnderWater makes the next
        /// SetLightProperties call apply its underwater colors.
        /// </summary>
        public void SetMenuUnderwater()
        {
            isUnderWater = true;

            fogStart = fogStartMenuUnderwater;
            fogRange = fogRangeMenuUnderwater;
            hazeDensity = hazeDensityMenuUnderwater;
            hazeHeight = hazeHeightMenuUnderwater;

            SetSetup();
        }

        /// <summary>
        /// Level counterpart of SetMenuUnderwater, whose presets hold the same numbers by default.
        /// </summary>
        public void SetLevelUnderwater()
        {
            isUnderWater = true;

            fogStart = fogStartLevelUnderwater;
            fogRange = fogRangeLevelUnderwater;
            hazeDensity = hazeDensityLevelUnderwater;
            hazeHeight = hazeHeightLevelUnderwater;

            SetSetup();
        }

        /// <summary>
        /// Blends colv with colv tinted by sunColorMod: fraction 0 returns the color unchanged and
        /// fraction 1 returns it multiplied per channel. Example: red 0.8, sunColorMod.X 0.5 and
        /// fraction 0.5 give 0.5·0.4 + 0.5·0.8 = 0.6. Alpha is kept.
        /// </summary>
        public ColorValue AdjustForSun(ColorValue colv, float fraction)
        {
            return new ColorValue(colv.Red, colv.Green, colv.Blue, colv.Alpha)
            {
                Red = fraction * (colv.Red) * sunColorMod.X + (1 - fraction) * colv.Red,
                Green = fraction * (colv.Green) * sunColorMod.Y + (1 - fraction) * colv.Green,
                Blue = fraction * (colv.Blue) * sunColorMod.Z + (1 - fraction) * colv.Blue
            };
        }

        /// <summary>
        /// Recomputes all lighting for a sun pitch and yaw given in radians. Separate channel sets
        /// are built: the sun tint (red/green/blue, ending in sunColorMod), button colors (D and
        /// N), specular (S), diffuse (F), ambient (H), fog color (Fog) and haze color (Haze). Night
        /// and underwater rules then override them, and the results are written to the fields and
        /// GameSetup. Per-track constants depend on the area's index in GameSetup.areaNames.
        /// </summary>
        public void SetLightProperties(float pitch, float yaw, bool isMenu, RaceArea currentArea)
        {

            int track = 0; // default
            // Index 0 of areaNames is never matched, and no match leaves track at 0; tracks 1, 2
            // and 3 get special constants below, and every other index uses the defaults.
            for (int i = 1; i < GameSetup.areaNames.Length; ++i)
            {
                if (GameSetup.areaNames[i] == currentArea.name)
                {
                    track = i;
                    break;
                }
            }


            sunPitchAngle = pitch;
            sunYawAngle = yaw;

            // All thresholds below work in degrees.
            float pitchDegrees = pitch*180/FMath.PI;

            // setting night and "day" flags

            float nightFrac = pitchDegrees/20;
            // nightFrac is pitch/20 and grows as the sun rises: 10° gives 0.5 and -10° gives -0.5.
            float dayFrac = (1-nightFrac);

            float range = System.Math.Min(1, nightFrac);
            // dayRange is 1 minus that, floored at 0 but not capped: 0 at 20° and above, 1 at the
            // horizon and 1.5 at -10°. Most color ramps below are linear in it, so they keep
            // moving as the sun sinks further.
            float dayRange = System.Math.Max(0, dayFrac);

            // set ambient
            float red = nightFrac * 0.2f + 0.82f;
            float green = nightFrac * 0.33f + 0.66f;
            float blue = nightFrac * 0.8f + 0.2f;

          
            // Below -5° the sun tint is pushed further, with red and green dropping and blue
            // rising. At -15°, red 0.67 - 0.75 and green 0.41 - 0.65 clamp to 0, while blue -0.4 +
            // 0.45 gives 0.05. The clamped values become sunColorMod at the end.
            if(pitchDegrees < -5)
            {
                red += (pitchDegrees+5)/20*1.5f;
                green += (pitchDegrees+5)/20*1.3f;
                blue -= (pitchDegrees+5)/20*0.9f;
            }

            // restrict
            red = System.Math.Max(System.Math.Min(red, 1),0);
            green = System.Math.Max(System.Math.Min(green, 1),0);
            blue = System.Math.Max(System.Math.Min(blue, 1),0);
			
            // Button colors are clamped only inside the below -5° branch, where each track has its
            // own per-channel floor; above that pitch they follow the linear ramp, and redD passes
            // 1 beyond 20°.
            float redD = nightFrac * 0.2f + 0.8f;
            float greenD = nightFrac * 0.4f + 0.6f;
            float blueD = nightFrac * 0.6f + 0.4f;

            // night
            float redN = 0.85f;
            // Fixed button specular color, replaced only underwater outside the menu.
            float greenN = 0.85f;
            float blueN = 0.7f;


            if(pitchDegrees < -5)
            {
                if(track == 1)
                {
                    redD -= ((pitchDegrees+5)/20*1.5f)*0.15f;
                    greenD -= ((pitchDegrees+5)/20*1.3f)*0.6f;
                    blueD -= ((pitchDegrees+5)/20*0.9f)*1.4f;
					
                    redD = System.Math.Max(System.Math.Min(redD, 1),0.55f);
                    greenD = System.Math.Max(System.Math.Min(greenD, 1),0.65f);
                    blueD = System.Math.Max(System.Math.Min(blueD, 1),0.7f);
                }
                else if(track == 2)
                {
                    redD -= ((pitchDegrees+5)/20*1.5f)*1.5f;
                    greenD -= ((pitchDegrees+5)/20*1.3f)*0.3f;
                    blueD -= ((pitchDegrees+5)/20*0.9f)*0.7f;
					
                    redD = System.Math.Max(System.Math.Min(redD, 1),0.7f);
                    greenD = System.Math.Max(System.Math.Min(greenD, 1),0.3f);
                    blueD = System.Math.Max(System.Math.Min(blueD, 1),0.2f);
                }
                else
                {
                    redD -= ((pitchDegrees+5)/20*1.5f)*0.2f;
                    greenD -= ((pitchDegrees+5)/20*1.3f)*0.5f;
                    blueD -= ((pitchDegrees+5)/20*0.9f)*1.8f;
					
                    redD = System.Math.Max(System.Math.Min(redD, 1),0.7f);
                    greenD = System.Math.Max(System.Math.Min(greenD, 1),0.7f);
                    blueD = System.Math.Max(System.Math.Min(blueD, 1),0.7f);
                }
            }

			
            // lightVec

            float p = sunPitchAngle;
            // Light elevation p: pitches from -10° to 10° map linearly onto 0° to 10°, and
            // anything lower maps to 0°, so the light never comes from below the horizon. Example:
            // 0° gives t 0.5 and p 5°, while 10° and above keep the real pitch.
            if(sunPitchAngle*180/FMath.PI<10)
            {
                float t = System.Math.Max(0,(sunPitchAngle*180/FMath.PI+10)/20);
                p = t * 10 * FMath.PI / 180;
            }

            // Spherical to Cartesian, with yaw measured in the X-Z plane and pitch as elevation;
            // sunVec uses the real pitch and sunLightVec uses the remapped p.
            sunVec = new Vector3((float)(FMath.Cos(sunPitchAngle) * FMath.Cos(sunYawAngle)),
                (float)FMath.Sin(sunPitchAngle),
                (float)(FMath.Cos(sunPitchAngle) * FMath.Sin(sunYawAngle)));
            sunLightVec = new Vector3((float)(FMath.Cos(p) * FMath.Cos(sunYawAngle)),
                (float)FMath.Sin(p),
                (float)(FMath.Cos(p) * FMath.Sin(sunYawAngle)));

            lightVec = new Vector3(sunLightVec.X, sunLightVec.Y, sunLightVec.Z);

            // specular
            float redS = sunColorMod.X;
            // Specular starts from sunColorMod, which at this point still holds the previous
            // call's sun tint.
            float greenS = sunColorMod.Y;
            float blueS = sunColorMod.Z;

            float min = -2;
            // Below -2° specular fades, green fastest; at -12° the offsets are -0.5, -0.9 and -0.1
            // before clamping.
            if (pitchDegrees < min)
            {
                redS += (pitchDegrees - min) / 20 * 1.0f;
                greenS += (pitchDegrees - min) / 20 * 1.8f;
                blueS += (pitchDegrees - min) / 20 * 0.2f;
            }

            if (track == 2)
            {
                redS += 0.12f;
                greenS += 0.1f;
                blueS -= 0.2f;
            }

            // restrict
            redS = System.Math.Max(System.Math.Min(redS, 1), 0);
            greenS = System.Math.Max(System.Math.Min(greenS, 1), 0);
            blueS = System.Math.Max(System.Math.Min(blueS, 1), 0);


            // set fog 
            float redF = -0.5f * dayRange + 1.2f;
            // The F channels become the diffuse light and feed the flash color. On the default
            // ramp they start at 1.2, 1.0 and 1.0 at 20° and above, clamping to white, and fall to
            // 0.7, 0.3 and 0 at the horizon.
            float greenF = -0.7f * dayRange + 1.0f;
            float blueF = -1.0f * dayRange + 1.0f;


            if (track == 1)
            {
                redF = -0.6f * dayRange + 1.2f;
                greenF = -0.5f * dayRange + 1.0f;
                blueF = -0.6f * dayRange + 1.0f;
            }
            else if (track == 2)
            {
                redF = 0.4f * dayRange + 1.0f;
                greenF = -0.6f * dayRange + 0.9f;
                blueF = -1.3f * dayRange + 0.6f;
            }

            // Below -10°, red and green diffuse drop by 0.15 per degree; at -20°, red 0.2 - 1.5
            // clamps to 0.
            min = -10;
            if (pitchDegrees < min)
            {
                redF += ((pitchDegrees - min) / 10 * 1.5f);
                greenF += ((pitchDegrees - min) / 10 * 1.5f);
            }

            // restrict
            redF = System.Math.Max(System.Math.Min(redF, 1), 0);
            greenF = System.Math.Max(System.Math.Min(greenF, 1), 0);
            blueF = System.Math.Max(System.Math.Min(blueF, 1), 0);


            // set hazeColor
            float redH = -0.3f * dayRange + 0.4f;
            // The H channels are the ambient light, grey by default: 0.4 at high sun and 0.1 at
            // the horizon. Blue is floored at 0.1 when restricted below.
            float greenH = -0.3f * dayRange + 0.4f;
            float blueH = -0.3f * dayRange + 0.4f;

            if (track == 1)
            {
                redH = -0.3f * dayRange + 0.3f;
                greenH = -0.2f * dayRange + 0.45f;
                blueH = -0.2f * dayRange + 0.45f;
            }

            // restrict
            redH = System.Math.Max(System.Math.Min(redH, 1), 0);
            greenH = System.Math.Max(System.Math.Min(greenH, 1), 0);
            blueH = System.Math.Max(System.Math.Min(blueH, 1), 0.1f);


            // set fogColor
            float redFog = -0.5f * dayRange + 0.7f;
            // Fog color ramp, darkened further below -10°; each track then clamps to its own
            // range, and track 2 first scales red and green up and blue down.
            float greenFog = -0.7f * dayRange + 0.8f;
            float blueFog = -0.8f * dayRange + 1.0f;

            min = -10;
            if (pitchDegrees < min)
            {
                redFog += ((pitchDegrees - min) / 10 * 1.5f);
                greenFog += ((pitchDegrees - min) / 10 * 1.5f);
                blueFog += ((pitchDegrees - min) / 10 * 0.9f);
            }

            if (track == 1)
            {
                redFog = System.Math.Max(System.Math.Min(redFog, 0.7f), 0.1f);
                greenFog = System.Math.Max(System.Math.Min(greenFog, 0.7f), 0.08f);
                blueFog = System.Math.Max(System.Math.Min(blueFog, 0.7f), 0.02f);
            }
            else if (track == 2)
            {
                redFog *= 1.2f;
                greenFog *= 1.2f;
                blueFog *= 0.7f;

                redFog = System.Math.Max(System.Math.Min(redFog, 0.7f), 0.1f);
                greenFog = System.Math.Max(System.Math.Min(greenFog, 0.7f), 0);
                blueFog = System.Math.Max(System.Math.Min(blueFog, 0.5f), 0);

            }
            else
            {
                redFog = System.Math.Max(System.Math.Min(redFog, 0.7f), 0);
                greenFog = System.Math.Max(System.Math.Min(greenFog, 0.8f), 0);
                blueFog = System.Math.Max(System.Math.Min(blueFog, 0.9f), 0);
            }

            // set haze
            float redHaze = -0.35f * dayRange + 0.75f;
            // Haze color per track. Unlike the other sets it is never clamped, so at -20°
            // (dayRange 2) the default ramp gives 0.05, -0.09 and -0.5.
            float greenHaze = -0.42f * dayRange + 0.75f;
            float blueHaze = -0.6f * dayRange + 0.7f;

            if (track == 1)
            {
                redHaze = -0.3f * dayRange + 0.4f;
                greenHaze = -0.35f * dayRange + 0.5f;
                blueHaze = -0.45f * dayRange + 0.7f;
            }
            else if (track == 2)
            {
                redHaze = -0.25f * dayRange + 0.25f;
                greenHaze = -0.25f * dayRange + 0.25f;
                blueHaze = -0.45f * dayRange + 0.15f;
            }
            // set addLight

            addLightFactor = System.Math.Min(0.2f, System.Math.Max(0f, -(pitchDegrees - 5) / 20));

            //set emissive
            emissiveStrength = System.Math.Min(1f, System.Math.Max(0f, -(pitchDegrees - 5) / 15));

            // Emissive strength ramps up as the sun sets: the default is 0 at 5° and above and 1
            // at -10° and below, while addLightFactor reaches its 0.2 cap at 1°. Tracks 1, 2 and 3
            // shift the ramp; for 2 and 3 the added 0.3 keeps it from falling below 0.3, e.g.
            // track 2 at 12° gives 0.3.
            if (track == 1) emissiveStrength = System.Math.Min(1f, System.Math.Max(0f, -(pitchDegrees - 8) / 20));
            if (track == 2) emissiveStrength = System.Math.Min(1f, System.Math.Max(0f, -(pitchDegrees - 12) / 25) + 0.3f);
            else if (track == 3) emissiveStrength = System.Math.Min(1f, System.Math.Max(0f, -(pitchDegrees - 13) / 25) + 0.3f);

            // make everything darker

            // set Gray
            if (pitchDegrees < 0)
            {
                // nightTimeFrac grows from 0 at the horizon to 1 at -15° and drives the grayscale
                // and ambient changes below.
                nightTimeFrac =  System.Math.Min(1f, System.Math.Max(0f, (-pitchDegrees - 0) / 15));

                // Deep night: once diffuse red and specular red have both reached zero, the light
                // points straight up and dim diffuse values fade in over the next 2° of descent
                // from the pitch latched on entry. Example: latched at -14°, a pitch of -15° gives
                // inv 0.5. The new diffuse is subtracted from ambient.
                if (redF <= 0 && redS <= 0)
                {
                    if (!isUpLightVecSet)
                    {
                        isUpLightVecSet = true;
                        trueNightDeg = pitchDegrees;
                    }

                    float inv = (trueNightDeg - pitchDegrees)/2;
                    inv = System.Math.Max(System.Math.Min(inv, 1), 0);

                    lightVec = FMath.Up();
                    redF = inv * 0.01f;
                    greenF = inv*0.05f;
                    blueF = inv*0.08f;

                    if(track == 1) 
                    {
                        redF = inv*0.01f;
                        greenF = inv*0.07f;
                        blueF = inv*0.07f;
                    }
                    else if(track == 2)
                    {
                        redF = inv*0.05f;
                        greenF = inv*0.05f;
                        blueF = inv*0.05f;
                    }
					
                    redH-=redF;
                    greenH-=greenF;
                    blueH-=blueF;
                }
                else
                {
                    // Leaving the deep-night condition while still below the horizon clears the
                    // latch, so the next entry records a new pitch; the latch is not cleared at a
                    // pitch of 0 or above.
                    isUpLightVecSet = false;
                }

                // Grayscale strength at night reaches up to 0.8, 0.7 and 0.6, followed by a small
                // ambient lift of up to 0.05.
                grayScaleFactors.X = nightTimeFrac * 0.8f;
                grayScaleFactors.Y = nightTimeFrac * 0.7f;
                grayScaleFactors.Z = nightTimeFrac * 0.6f;

                redH += nightTimeFrac * 0.05f;
                greenH += nightTimeFrac * 0.05f;
                blueH += nightTimeFrac * 0.05f;

                if (track == 2)
                {
                    blueH -= nightTimeFrac*0.1f;
                }
            }
            else
            {
                nightTimeFrac = 0;

                grayScaleFactors.X = 0;
                grayScaleFactors.Y = 0;
                grayScaleFactors.Z = 0;
            }

            // Underwater overrides: ambient, diffuse, fog and haze lose their red and keep reduced
            // green and blue, specular is off, the sun tint is fixed at 0.2, 0.3 and 0.5, and the
            // light points up.
            if (isUnderWater)
            {
                redH *= 0;
                greenH *= 0.3f;
                blueH *= 0.4f;
			
                redF *= 0;
                greenF *= 0.3f;
                blueF *= 0.7f;

                redS = 0;
                greenS = 0;
                blueS = 0;

                grayScaleFactors.X = grayScaleFactors.X*1.0f;
                grayScaleFactors.Y = grayScaleFactors.Y*0.9f;
                grayScaleFactors.Z = grayScaleFactors.Z*0.7f;

                red = 0.2f;
                green = 0.3f;
                blue = 0.5f;

                redFog *= 0;
                greenFog *= 0.3f;
                blueFog *= 0.5f;
                redHaze *= 0;
                greenHaze *= 0.3f;
                blueHaze *= 0.5f;

                lightVec = FMath.Up();

                // This always yields exactly 0.4, since the inner term is at least 0.4 before the
                // cap.
                addLightFactor = System.Math.Min(0.4f, System.Math.Max(0f, -(pitchDegrees - 8) / 20) + 0.4f);

                // Button colors change underwater only outside the menu.
                if (!isMenu)
                {
                    redD = 0.4f;
                    greenD = 0.5f;
                    blueD = 0.6f;

                    redN = 1;
                    blueN = 0.5f;
                    greenN = 1;
                }
            }

            // restrict
            float length = (FMath.Sqrt(redH * redH + greenH * greenH + blueH * blueH));
            // Caps the Euclidean length of the ambient vector at 0.4 (0.15 on track 2) while
            // keeping its ratios: (0.4, 0.4, 0.4) has length about 0.69 and is scaled to about
            // 0.23 per channel.
            float max = 0.4f;
            if (track == 2)
            {
                max = 0.15f;
            }

            if (length > max)
            {
                redH = redH / length * max;
                greenH = greenH / length * max;
                blueH = blueH / length * max;
            }

            // In the menu, ambient and diffuse get a 0.1 floor per channel, applied after the
            // length cap.
            if (isMenu)
            {
                redH = System.Math.Max(redH, 0.1f);
                greenH = System.Math.Max(greenH, 0.1f);
                blueH = System.Math.Max(blueH, 0.1f);

                redF = System.Math.Max(redF, 0.1f);
                greenF = System.Math.Max(greenF, 0.1f);
                blueF = System.Math.Max(blueF, 0.1f);
            }

            // Flash particle color: the sum of ambient, diffuse and specular, with blue raised by
            // 0.5 per degree below the horizon, then scaled to unit length so only the hue
            // remains; alpha is 1.
            float redFl = redH + redF + redS;
            float greenFl = greenH + greenF + greenS;
            float blueFl = blueH + blueF + blueS;

            if(pitchDegrees < 0) blueFl += (-pitchDegrees) * 0.5f;
            // normalize
            float l = (FMath.Sqrt(redFl * redFl + greenFl * greenFl + blueFl * blueFl));
            redFl /= l;
            greenFl /= l;
            blueFl /= l;


            // set light
            diffuse.Red = System.Math.Max(System.Math.Min(redF, 1), 0);
            // Only here are the working channels clamped to 0..1 and written into the color
            // fields.
            diffuse.Green = System.Math.Max(System.Math.Min(greenF, 1), 0);
            diffuse.Blue = System.Math.Max(System.Math.Min(blueF, 1), 0);

            ambient.Red = System.Math.Max(System.Math.Min(redH, 1), 0);
            ambient.Green = System.Math.Max(System.Math.Min(greenH, 1), 0);
            ambient.Blue = System.Math.Max(System.Math.Min(blueH, 1), 0);

            specular.Red = System.Math.Max(System.Math.Min(redS, 1), 0);
            specular.Green = System.Math.Max(System.Math.Min(greenS, 1), 0);
            specular.Blue = System.Math.Max(System.Math.Min(blueS, 1), 0);

            // set fog
            fogColor.Red = System.Math.Max(System.Math.Min(redFog, 1), 0);
            fogColor.Green = System.Math.Max(System.Math.Min(greenFog, 1), 0);
            fogColor.Blue = System.Math.Max(System.Math.Min(blueFog, 1), 0);

            // set haze
            hazeColor.Red = redHaze;
            hazeColor.Green = greenHaze;
            hazeColor.Blue = blueHaze;

            // set button light

            sunColorMod = new Vector3(red, green, blue);
            // sunBrightness uses only the red and green of the sun tint.
            sunBrightness = (FMath.Sqrt(red*red+green*green));
            buttonColor = new ColorValue(redD, greenD, blueD);

            buttonSpecularColor = new ColorValue(redN, greenN, blueN);
				
            // set flashLight

            flashParticleColor = new ColorValue(redFl, greenFl, blueFl, 1);
				

            // set Fog

            if (isUnderWater)
            {
                // Underwater fog and haze distances are fixed here, regardless of the menu or
                // level presets.
                hazeDensity = 0.01f;
                hazeHeight = 100;

                fogStart = 0;
                fogRange = 500;
            }
            else
            {
                // set Fog
                if (track == 1)
                {
                    // Track 1 starts the fog at the camera. Its range is the level start plus
                    // range, scaled by the static fogFactor capped at 0.7, so with default presets
                    // and fogFactor 1 the range is 12000 · 0.7 = 8400.
                    fogStart = 0;
                    float fog = System.Math.Min(fogFactor, 0.7f);
                    fogRange = (fogStartLevel * fog) + fogRangeLevel * fog;
                }
                else
                {
                    // Other tracks scale the level presets by the static fogFactor, even in the
                    // menu.
                    fogStart = fogStartLevel*fogFactor;
                    fogRange = fogRangeLevel*fogFactor;
                }

                // This is the haze for a sun at or below the horizon. Between 0° and 35°, height
                // rises from 100 to 300 and density falls along a squared curve from 0.0035 to
                // 0.0001, meeting both end values. Example: 17.5° gives h 0.5, height 200 and
                // density (1 + 34·0.25)·0.0001 = 0.00095, before the multipliers below.
                hazeHeight = 100;
                hazeDensity = 0.0035f;

                if (pitchDegrees > 0 && pitchDegrees < 35)
                {
                    float h = (pitchDegrees/35);
                    hazeHeight = (100 + 200*h);
                    hazeDensity = ((1 + FMath.Pow(1 - h, 2) * 34) * 0.0001f);
                }
                if (pitchDegrees >= 35)
                {
                    hazeHeight = 300;
                    hazeDensity = 0.0001f;
                }

                // The doubling and the intro and track multipliers stack; for example, track 2 at
                // 35° ends with density 0.0001·2·0.4 = 0.00008 and height 600.
                hazeDensity *= 2;

                // The first press-start intro screen in the menu gets triple density and 1.25
                // times the height.
                if (isMenu && Intro.introType == Intro.IntroType.PressStartFirstTime)
                {
                    hazeDensity *= 3;
                    hazeHeight *= 1.25f;
                }

                if (track == 1)
                {
                    hazeDensity *= 1.5f;
                }
                else if (track == 2)
                {
                    hazeDensity *= 0.4f;
                    hazeHeight *= 2;
                }

            }

            // normalize
            sunVec.Normalize();
            // All three directions are made unit length before use.
            sunLightVec.Normalize();
            lightVec.Normalize();

            // set light properties
            GameSetup.lightAmbient = ambient;
            // Only the colors are published here; fogStart and fogRange reach GameSetup only
            // through SetSetup.
            GameSetup.lightDiffuse = diffuse;
            GameSetup.lightSpecular = specular;

            GameSetup.fogColor = fogColor;
        }

        public void MoveFog(float dt, KeyboardState state)
        {
            float speed = 100;
            float speedInv = 100;

            if(state != null)
            {
                if (state[Key.O])
                {
                    fogStart += (dt) * speed;
                }
                if (state[Key.L])
                {
                    fogStart -= (dt) * speed;
                    if (fogStart < 0)
                        fogStart = 0;
                }
                if (state[Key.I])
                {
                    fogRange += (dt) * speedInv;
                }
                if (state[Key.K])
                {
                    fogRange -= (dt) * speedInv;
                    if (fogRange < 0)
                        fogRange = 0;
                }
            }
        }
    }

    
}
