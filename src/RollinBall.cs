/*
 * RollinBall holds the state of one racing ball: its movement, its contact with the coaster, its
 * race progress and its particle output. CheckCoaster, CheckGround and CheckLava test contact.
 * CheckCoaster writes its results into ride, and IsEndReached, PlaceBallAtSurface and the respawn
 * placers later read them. The Place methods reset move and ride. The respawn variants then call
 * PlaceBallAtSurface, which reruns CheckCoaster and lifts the ball clear of the track. Every
 * Release method reads move and rollinProp and adds particles to a Sparks pool, and most reactor
 * emitters also add to rollinProp.reactorLightIntensity.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;

namespace RollinCoaster {  public class RollinBall : GenericSceneObject {

 /// <summary>
 /// Each member has an explicit value from 0 to 3. BallColor and BallColorLight switch on exactly
 /// these four, so any other cast value falls through to a default ColorValue.
 /// </summary>
 public enum ElementTypes { Fire = 0, Water = 1, Earth = 2, Wind = 3, }; 

// Data for rolling balls
 public int indexInOpponentsArray; 
 public SoundHandler.SoundType revvingSoundType;  
 public int revvingSoundVolume;                     	// volume of wind or whatever sound
 public ElementTypes element;                       	// element of ball
 public Movement move;                             	// ball data: position, speed, etc

// Additional data for rolling balls
 public RollinProp rollinProp;                     	// rolling property variables
 public Coaster.CoasterRideData ride;               	// variable if and how ball is riding on the coaster
 public BallUpdates updates;                       		// some updates just for balls
 public BallGear gearData;                        		// gear data of ball


// Data for race
 public int lapCount;               	// how often ball has finished the level
 /// <summary>
 /// Set by IsEndReached once the ball nears the last segments, and cleared when the following lap
 /// is counted, so each pass over the end adds only one lap.
 /// </summary>
 public bool isLapsCounted;         	// if am counting now, but have not yet balanced lapCount
 public int racePosition;           	// current position in the race
 public int raceFinishPosition;     	// position when reached finish-line
 public float coasterPosition;       // overall position on entire coaster in meters (last reached segment inc. ride.closestZ)

// Texture data
 public float textureWeight;         // used to calculate texture factors of bump-mapping

////////////////////////////////////////////////////////////////////////////////////////////////

// Constructor
public RollinBall() {
 // The constructor creates every sub-object up front, so the methods below can use move,
 // rollinProp, ride, updates and gearData without null checks.
 this.move = new Movement();
 this.rollinProp = new RollinProp();
 this.ride = new Coaster.CoasterRideData();
 this.updates = new BallUpdates();
 this.gearData = new BallGear(0);
}

////////////////////////////////////////////////////////////////////////////////////////////////

// returns rgb color values that correspond to element
public ColorValue BallColor() {
 // If element matches none of the cases, the default-constructed ColorValue is returned unchanged.
 ColorValue color = new ColorValue();
 switch (element) {case ElementTypes.Fire:  color = new ColorValue(1.00f, 0.10f, 0.10f); break;
                   case ElementTypes.Earth: color = new ColorValue(0.10f, 1.00f, 0.10f); break;
                   case ElementTypes.Water: color = new ColorValue(0.10f, 0.40f, 1.00f); break;
                   case ElementTypes.Wind:  color = new ColorValue(0.30f, 0.25f, 1.00f); break; }
 return color;}


// returns light colors for HUD etc
public ColorValue BallColorLight() {
 // Same element mapping as BallColor, but each component is pulled toward 1 for a paler tint.
 ColorValue color = new ColorValue();
 switch (element) {case ElementTypes.Fire:  color = new ColorValue(1.00f, 0.50f, 0.50f); break;
                   case ElementTypes.Earth: color = new ColorValue(0.50f, 1.00f, 0.50f); break;
                   case ElementTypes.Water: color = new ColorValue(0.50f, 0.50f, 1.00f); break;
                   case ElementTypes.Wind:  color = new ColorValue(0.70f, 0.70f, 1.00f); break; }
 return color;}


// returns rgb color values that correspond to element
public static ColorValue BallColor(ElementTypes element) {
 // Static twin of the instance BallColor with identical values, usable when only an element is
 // known and no ball exists.
 ColorValue color = new ColorValue();
 switch (element) {case ElementTypes.Fire:  color = new ColorValue(1.00f, 0.10f, 0.10f); break;
                   case ElementTypes.Earth: color = new ColorValue(0.10f, 1.00f, 0.10f); break;
                   case ElementTypes.Water: color = new ColorValue(0.10f, 0.40f, 1.00f); break;
                   case ElementTypes.Wind:  color = new ColorValue(0.30f, 0.25f, 1.00f); break; }
 return color;}


// returns speed boost amount
public float SpeedBoostAmount() {
 // The base boost plus 20 times speedBoostIncrease is scaled by 1 minus speed/150, and that factor
 // never drops below 0.1. Example: speedBoost 10, increase 0.5 and a speed of 75 give (10+10)*0.5
 // = 10. At a speed of 150 or more the result is 20*0.1 = 2.
 float amount = (rollinProp.speedBoost + 20f*rollinProp.speedBoostIncrease) * Math.Max(0.1f, (1 - move.speed.Length()/150f));
 return amount;}

////////////////////////////////////////////////////////////////////////////////////////////////

public bool IsEndReached(Coaster coaster, RaceEvent currentEvent, bool isAllowEasyFinish) {
 // With laps of 1 or less, lapsReached stays true and only the end-area test decides. With more
 // laps, the counter is armed near the end and counted back in the first half. Example: with
 // nSegments 40 it arms at segment 36 or later and counts below 20. With laps 3 it needs lapCount
 // of at least 2 before the finish area counts.
 bool isEndReached = false;
 bool lapsReached = true;

 if (currentEvent.GetRaceData().laps > 1) {
  if (ride.segmentNum >= coaster.nSegments-4  &&  !isLapsCounted) {isLapsCounted = true;}                                                      // start counting last lap
  if (ride.segmentNum < coaster.nSegments/2  &&  isLapsCounted  &&  ride.isOnSurface) {                                                         // laps are counted
   // Resetting lastSegmentNumVisited to the current low segment lets CheckCoaster's
   // only-increasing update track progress again on the new lap. The lap's award time is also
   // added to levelTime.
   lapCount++; ride.lastSegmentNumVisited = ride.segmentNum; rollinProp.isTimeAwarded = true;                                            
   rollinProp.levelTime += currentEvent.GetRaceData().awardTimeEachLap; isLapsCounted = false;}

  if (lapCount >= currentEvent.GetRaceData().laps - 1) {lapsReached = true;} else {lapsReached = false;}}                                        // wait for last lap

 // The finish needs the ball inside the bounding box of the second-to-last segment and past the
 // middle row of that segment. The middle row uses integer division, e.g. nZ 21 needs closestZ of
 // at least 10. isAllowEasyFinish drops the row condition.
 bool isInEndArea = ride.IsInSegmentAABB(coaster.nSegments-2)  &&  (ride.closestZ >= coaster.segments[coaster.nSegments-2].nZ/2  ||  isAllowEasyFinish);

 if (lapsReached  &&  isInEndArea) {isEndReached = true;}

 return isEndReached;}

////////////////////////////////////////////////////////////////////////////////////////////////

public void SetEndReached() {
 // Marks the level finished, forces braking and formats levelTimeTotal as
 // minutes:seconds:hundredths. Example: 125.37 s gives minute 2, second 125 reduced to 5 and cent
 // 37, so "2:05:37".
 rollinProp.isEndOfLevelReached = true;
 rollinProp.isForceBreakToZero = true;

 float minute = (float)FMath.Floor(rollinProp.levelTimeTotal / 60f);
 float second = (float)FMath.Floor(rollinProp.levelTimeTotal);       while (second >= 60f) {second -= 60f;}
 float cent   = (float)FMath.Floor(rollinProp.levelTimeTotal * 100f - FMath.Floor(rollinProp.levelTimeTotal) * 100f);
 // A negative total zeroes only the seconds and hundredths; the minute value keeps its floor.
 if (second < 0f) {second = 0f; cent = 0f;}

 string strMin = minute.ToString("N0");
 // Values are already whole, so "N0" only drops decimals. Single digits are padded to two, so 5 s
 // prints as "05".
 string strSec = second.ToString("N0");   if (strSec.Length == 1) {strSec = "0" + strSec;}
 string strCent = cent.ToString("N0");    if (strCent.Length == 1) {strCent = "0" + strCent;}
 
 rollinProp.levelTimeTotalString = strMin + ":" + strSec + ":" + strCent;}

////////////////////////////////////////////////////////////////////////////////////////////////

// returns true if ball touches the ground, outputs plane and distance to ground
public bool CheckGround(GroundMap groundMap, Counter counter, out Plane plane, out float distToGround) {
 // FindIndex returns true when the ball is outside the map. Then no contact is reported, with an
 // empty plane and a distance of float.MaxValue.
 bool isOutside = groundMap.FindIndex(move.position.X, move.position.Z, out int ix, out int iz, out float u, out float v);
 if (isOutside) {plane = new Plane(); distToGround = float.MaxValue; return false;}

 // Example: worldXSize 1000 and numColsFine 100 give a fine cell of 10 and a size of 0.1. The
 // probe triangle then spans only a few tenths around the ball.
 float size = GameSetup.worldXSize / groundMap.numColsFine / 100f;                                              // make this a little smaller than the fine pattern

 Vector3 p0 = new Vector3(move.position.X - size, 0, move.position.Z + 2*size);                                 // define ground plane tri  0-2
 Vector3 p1 = new Vector3(move.position.X - size, 0, move.position.Z -   size);                                 // around ball to avoid steps    |\
 Vector3 p2 = new Vector3(move.position.X + 2*size, 0, move.position.Z - 2*size);                               // bottom plane 0-2-1         |  \
                                                                                                                // curvature of ball for this   |    \
 p0.Y = groundMap.Height(p0.X, p0.Z);                                                                           // is done by bounce rotate     |_____\
 p1.Y = groundMap.Height(p1.X, p1.Z);                                                                           //                              0      1
 p2.Y = groundMap.Height(p2.X, p2.Z);

 // The plane through the three sampled heights approximates the local ground slope. The two ray
 // casts below, along -n and +n, cover both sides, so the winding order does not decide the
 // result.
 plane = Plane.FromPoints(p0, p2, p1);
 Vector3 n = CommonTasks.PlaneNormal(plane);

 // A hit along -n means the ground lies beneath the centre along the normal, giving a positive
 // distance. A hit along +n means the centre is under the ground, giving a negative distance.
 bool i1 = Geometry.IntersectTri(p0, p2, p1, move.position, -n, out IntersectInformation bottomPoint);          // check if ball is below ground
 bool i2 = Geometry.IntersectTri(p0, p2, p1, move.position,  n, out IntersectInformation topPoint);
 if (!(i1 || i2)) {                                                                                             // no: check that center is above
  distToGround = move.position.Y - groundMap.Height(move.position.X, move.position.Z);
  // This fallback runs when the centre projects outside the small triangle. It uses a stricter
  // vertical test: with radius 2, a height difference of 0.9 touches but 1.5 does not.
  if (distToGround < rollinProp.radius*0.5f) {return true;} else {return false;}}

 if (i1) {distToGround = bottomPoint.Dist;} else {distToGround = -topPoint.Dist;}                               // yes: sign of dist indicates over/below
 // Any distance up to the radius counts as contact, including every negative distance, where the
 // ball has sunk below the surface.
 if (distToGround <= rollinProp.radius) {return true;} else {return false;}}

////////////////////////////////////////////////////////////////////////////////////////////////

// returns true if ball touches the lava, outputs plane and distance to lava
public bool CheckLava(LavaMap lava, Track level, Counter counter, out Plane plane, out float distToLava) {
 bool isOutside;
 // Lava is tested only when both the draw flag and the use flag are on. Otherwise the ball is
 // treated as outside and never touches lava.
 if (GameSetup.isDrawLava  &&  LavaMap.isUseLava) {isOutside = lava.FindIndexLava(level, move.position.X, move.position.Z, out int ix, out int iz, out float u, out float v);}
 else {isOutside = true;}
 if (isOutside) {plane = new Plane(); distToLava = float.MaxValue; return false;}

 // Same probe triangle as CheckGround, except that lava heights also take level and counter.
 float size = GameSetup.worldXSize / lava.numColsFine / 100f;

 Vector3 p0 = new Vector3(move.position.X - size, 0, move.position.Z + 2*size);                                 // define lava plane tri  0-2
 Vector3 p1 = new Vector3(move.position.X - size, 0, move.position.Z -   size);                                 // around ball to avoid steps    |\
 Vector3 p2 = new Vector3(move.position.X + 2*size, 0, move.position.Z - 2*size);                               // bottom plane 0-2-1         |  \
                                                                                                                // curvature of ball for this   |    \
 p0.Y = lava.Height(level, p0.X, p0.Z, counter);                                                                // is done by bounce rotate     |_____\
 p1.Y = lava.Height(level, p1.X, p1.Z, counter);                                                                //                              0      1
 p2.Y = lava.Height(level, p2.X, p2.Z, counter);

 plane = Plane.FromPoints(p0, p2, p1);
 Vector3 n = CommonTasks.PlaneNormal(plane);

 bool i1 = Geometry.IntersectTri(p0, p2, p1, move.position, -n, out IntersectInformation bottomPoint);          // check if ball is below lava
 bool i2 = Geometry.IntersectTri(p0, p2, p1, move.position,  n, out IntersectInformation topPoint);
 // Unlike CheckGround, the vertical distance is computed before the branch, so the fallback path
 // also returns it in distToLava. A ray hit below overwrites it.
 distToLava = move.position.Y - lava.Height(level, move.position.X, move.position.Z, counter);
 if (!(i1 || i2)) {                                                                                             // no: check that center is above
  if (distToLava < rollinProp.radius*0.5f) {return true;} else {return false;}}

 if (i1) {distToLava = bottomPoint.Dist;} else {distToLava = -topPoint.Dist;}                                  // yes: sign of dist indicates over/below
 if (distToLava <= rollinProp.radius) {return true;} else {return false;}}

////////////////////////////////////////////////////////////////////////////////////////////////

// updates ride data with railing and surface contact
public void CheckCoaster(Coaster coaster, Counter counter) {

 // All contact flags are cleared first, so no contact from the previous call survives unless a
 // test below sets it again.
 float closestDistance = float.MaxValue;
 ride.distToCoaster = float.MaxValue;
 ride.isOnSurface = false; ride.isOnCoaster = false; ride.isOnRailingPlane = false; ride.isOnRailingPoint = false;
 ride.isOnDownside = false; ride.isOnUpside = false; ride.isOnSide = false;
 bool anyOnCoaster = false; bool anyOnRailing = false;

 // which segments are close to ball
 Coaster.CoasterSegment[] segment = coaster.FindSegment(move.position, rollinProp.radius, ride);
 Coaster.CoasterRailing[] railing = coaster.FindRailings(ride);

 // check all railings: sets ride.isOnRailing if onRailing
 int k = 0;
 // Railings are checked in order, and the loop stops at the first one reporting an impact; later
 // railings are not tested.
 while (!anyOnRailing  &&  k < railing.Length) {

  // rideBackup
  Coaster.CoasterRideData rideBackup = new Coaster.CoasterRideData(ride);

  anyOnRailing = railing[k].CheckForImpact(move.position, rollinProp.radius, ride, counter);

  if (anyOnRailing) {

   // save railing data
   ride.railingSegmentNbr    = railing[k].segmentIndexNum;
   ride.railingLeftRightIndexNbr = railing[k].leftRightIndexNum;
  }

  if (ride.distToRailing < closestDistance  &&  ride.distToRailing > 0) {
   closestDistance = ride.distToRailing;}

  k++;}


 // check all segments: set ride.isOnCoaster if onSegment

 int bestHit = 0;  if (ride.isOnCoaster) {

  // Each candidate segment is tested on a fresh CoasterRideData built from ride, so a miss or a
  // worse hit leaves ride as it was. The candidate with the smallest distToCoaster wins.
  float bestDistToCoaster = float.MaxValue;
  // If no segment hits, bestRide stays the current ride and ride is reassigned to itself.
  // segmentNum is then taken from segment[0], and isOnCoaster is cleared below.
  Coaster.CoasterRideData bestRide = ride;

  // check all segments: set ride.onCoaster if onSegment
  for (int n = 0; n < ride.segsFound; n++) {

   // rideBackup
   Coaster.CoasterRideData rideBackup = new Coaster.CoasterRideData(ride);

   if (segment[n].FindIndex(move.position, rideBackup, counter)) { anyOnCoaster = true;

    if (rideBackup.distToCoaster < bestDistToCoaster) {
     bestDistToCoaster = rideBackup.distToCoaster;
     bestRide = rideBackup; bestHit = n;}}}


  // safe best data to external ride data
  ride = bestRide;
  ride.segmentNum = segment[bestHit].num;


  // if hit: set rollinProp.ride indices
  if (anyOnCoaster) {

   // calculate mixing using the vertex patterns
   ride.mixing = ride.U*segment[bestHit].vertMixing[ride.ix[1],ride.iz[1]] +
    ride.V*segment[bestHit].vertMixing[ride.ix[2],ride.iz[2]] +
     (1 - ride.U - ride.V)*segment[bestHit].vertMixing[ride.ix[0],ride.iz[0]];

   // The mixing value above is a barycentric blend of the hit triangle: vertices 1 and 2 are
   // weighted by U and V, and vertex 0 by 1-U-V. Travel counts as wrong-way when the velocity
   // points against the segment's forward vector at vertex 0, meaning their dot product is
   // negative.
   if (Vector3.Dot(segment[bestHit].forward[ride.ix[0],ride.iz[0]], move.speed) < 0) {ride.isWrongDirection = true;} else {ride.isWrongDirection = false;}

   ride.isOnSurface = false;

   // Orientation must be computed before the surface and side flags below, which rely on the
   // ride's orientation data.
   segment[bestHit].CalcOrientationVector(ride);            // required to calc dotUp

   // check if ball is jumping

   if (ride.distToCoaster > 0  &&  ride.distToCoaster <= rollinProp.radius*1.02f) {
    // Distances in (0, 1.02×radius] count as surface contact unless a jump is active. With radius
    // 1, anything up to 1.02 touches. Outside that band isJumping is cleared, ending any jump.
    if (!ride.isJumping) ride.isOnSurface = true;}

   else {ride.isJumping = false;}

   
   int sideIndex0, sideIndex1;
   sideIndex0 = segment[bestHit].nSurf;
   sideIndex1 = segment[bestHit].nX;
   int sideIndex2 = sideIndex1 - segment[bestHit].nSurf-4;

   // Classifies the column closestX. Example with nSurf 8 and nX 20: columns 0–7 are upside; 8, 9,
   // 18 and 19 are side; 10–17 are downside.
   if (ride.closestX < sideIndex0) {ride.isOnUpside = true;   ride.isOnSide = false;  ride.isOnDownside = false;}
    else if (ride.closestX == sideIndex0 || ride.closestX == sideIndex0+1 || ride.closestX == sideIndex1-2 || ride.closestX == sideIndex1-1)
     {ride.isOnUpside = false;  ride.isOnSide = true;  ride.isOnDownside = false;}
    else {ride.isOnUpside = false;  ride.isOnSide = false;  ride.isOnDownside = true;}

      
   // save last segment hit
   if (ride.segmentNum > ride.lastSegmentNumVisited) {ride.lastSegmentNumVisited = ride.segmentNum;}

   // save currently hit start point, but not when looping back to first segments
   if (segment[bestHit].isAStartingPoint  &&  ride.segmentNum > ride.lastStartingPointVisitied) {
    // Both markers only ever increase, so crossing a low-numbered start segment on a later lap
    // does not move the respawn point back. PlaceBallAtLastSegment uses this value to index
    // coaster.segments.
    ride.lastStartingPointVisitied = ride.segmentNum;}}

  else {ride.isOnCoaster = false;}
 }}


////////////////////////////////////////////////////////////////////////////////////////////////

public void PlaceOtherBallAtStartPosSingleLine(int num, Coaster coaster, Camera camera, float initalSpeedFactor) {

 // Opponent slots start two rows in and spill across segments by subtracting each segment's row
 // count. Example: segment 0 with nZ 5 and num 4 give n 6, which lands on segment 1, row 1.
 int n = 2 + num;
 int h = 0;
 while (n >= coaster.segments[h].nZ) {
  n -= coaster.segments[h].nZ; h++;}

 move.position = coaster.segments[h].BallStartPos(n, rollinProp);
 // lastPosition is set equal to position so that the emitters interpolating between the two do not
 // streak from the old location.
 move.lastPosition = move.position;

 move.speed = new Vector3();
 // The initial spin is about the segment's right vector at the middle surface column of the last
 // row, scaled by maxAngularSpeed and the given factor.
 move.angularVel = coaster.segments[h].right[coaster.segments[h].nSurf/2,coaster.segments[h].nZ-1]*rollinProp.maxAngularSpeed*initalSpeedFactor;
 move.gear = 0;

 // ride data
 ride.lastSegmentNumVisited = coaster.segments[h].num;
 // Both progress markers are reset to this segment, so CheckCoaster's only-increase updates start
 // from here.
 ride.lastStartingPointVisitied = coaster.segments[h].num;}


public void PlaceOtherBallAtSegmentSide(int num, Coaster.CoasterSegment segment, Camera camera, float initalSpeedFactor) {

 // Places an opponent in side slot num of the given segment instead of walking along the rows.
 move.position = segment.OtherBallStartPos(num, rollinProp);
 move.lastPosition = move.position;

 move.speed = new Vector3();
 move.angularVel = segment.right[segment.nSurf/2,segment.nZ-1]*rollinProp.maxAngularSpeed*initalSpeedFactor;
 move.gear = 0;

 // ride data
 ride.lastSegmentNumVisited = segment.num;
 ride.lastStartingPointVisitied = segment.num;}


public void PlaceBallAtSegment(Coaster.CoasterSegment segment, Camera camera, Counter counter, float initalSpeedFactor) {

 // Player placement: unlike the opponent versions, the spin uses row 1 of the segment. The camera
 // is moved and the first-contact flag is cleared.
 move.position = segment.BallStartPos(rollinProp);
 move.lastPosition = move.position;

 move.speed = new Vector3();
 move.angularVel = segment.right[segment.nSurf/2,1]*rollinProp.maxAngularSpeed*initalSpeedFactor;
 move.gear = 0;

 camera.PlaceAtSegmentStart(segment, move.position);
 counter.isFirstContactDone = false;

 // ride data
 ride.lastSegmentNumVisited = segment.num;
 ride.lastStartingPointVisitied = segment.num;}

////////////////////////////////////////////////////////////////////////////////////////////////

public void PlaceOtherBallAtLastSegment(Coaster coaster, int num, Counter counter) {

 // lastStartingPointVisitied is used directly as an index into coaster.segments. The segment's own
 // num is then written back into both markers.
 move.position = coaster.segments[ride.lastStartingPointVisitied].OtherBallStartPos(num, rollinProp);
 move.lastPosition = move.position;

 move.speed = new Vector3();
 move.angularVel = coaster.segments[ride.lastStartingPointVisitied].right[coaster.segments[ride.lastStartingPointVisitied].nSurf/2,
  coaster.segments[ride.lastStartingPointVisitied].nZ-1]*rollinProp.maxAngularSpeed*0.4f;
 move.gear = 0;

 // ride data
 ride.lastSegmentNumVisited = coaster.segments[ride.lastStartingPointVisitied].num;
 ride.lastStartingPointVisitied = coaster.segments[ride.lastStartingPointVisitied].num;

 // Snaps the respawned ball onto the track surface after the raw placement.
 PlaceBallAtSurface(coaster, counter);}


public void PlaceBallAtLastSegment(Coaster coaster, Camera camera, Counter counter) {

 // Respawn uses a spin factor of 0.4, while the level start below uses 0.2.
 PlaceBallAtSegment(coaster.segments[ride.lastStartingPointVisitied], camera, counter, 0.4f);
 PlaceBallAtSurface(coaster, counter);}


public void PlaceBallAtCoasterStart(Coaster coaster, Camera camera, Counter counter) {

 PlaceBallAtSegment(coaster.segments[0], camera, counter, 0.2f);
 PlaceBallAtSurface(coaster, counter);}


public void PlaceBallAtSurface(Coaster coaster, Counter counter) {

 // CheckCoaster runs first, so ride.isOnCoaster and ride.segsFound reflect the new position before
 // the segment search.
 CheckCoaster(coaster, counter);

 Coaster.CoasterSegment[] segment = coaster.FindSegment(move.position, rollinProp.radius, ride);

 if (ride.isOnCoaster) {

  bool foundIt = false; int k = 0;
  // Stops after the first candidate segment whose FindIndex succeeds.
  while (!foundIt  &&   k < ride.segsFound) {

   foundIt = segment[k].FindIndex(move.position, ride, counter);

   if (foundIt) {
    Vector3 centerOnSeg = segment[k].FindPosOfSegment(move.position, ride);
    Vector3 segNormal = CommonTasks.PlaneNormal(ride.coasterPlane);

    // The centre is lifted two radii along the coaster plane normal from the surface point,
    // leaving one radius of clearance.
    move.position = centerOnSeg + segNormal*rollinProp.radius*2;}

   k++;}}

 move.lastPosition = move.position;}

////////////////////////////////////////////////////////////////////////////////////////////////

public void ReleaseDustSparks(Sparks sparks, int surfaceType, float mixing, Random rand, Counter counter) {

 // Dust is skipped while the ball is partly underwater, and also without ground or surface
 // contact.
 if (move.waterSubFraction > 0) {return;}

 if (!(move.contact.isOnGround  ||  move.contact.isOnSurface)) {return;}

 float numSparks = rollinProp.numSparksPerSec*move.numSparks*counter.dt;
 int numSparksI = (int)numSparks;
 // Fractional counts become a probability: a count of 2.3 always emits 2 and emits a third 30% of
 // the time. Every emitter below uses the same pattern.
 if ((float)rand.NextDouble() <= numSparks-numSparksI) {numSparksI++;}

 if (numSparksI == 0) {return;}

 // move.radius is a vector here, and half of it offsets the emit point from the centre.
 Vector3 contactPos = move.position + move.radius*0.5f;
 Vector3 moveDist = move.speed*counter.dt;

 float scale = move.speed.Length()*0.01f;

 for (int n = 0; n < numSparksI; n++) {

  // The higher the mixing, the less often the surface colour is interpolated; with mixing 0.7, 30%
  // of sparks are interpolated.
  bool interpolate = false;  if ((float)rand.NextDouble() > mixing) {interpolate = true;}

  ColorValue color = Sparks.GetSurfaceColor(surfaceType, interpolate);

  // Sparks are spread back along this frame's travel at fractions n/(N+1). With N 3 they sit at 0,
  // 1/4 and 2/4 of the distance.
  sparks.AddSpark(
   contactPos - moveDist*(((float)n)/(numSparksI+1)) + sparks.CalcSparkVariationAdd(rollinProp.radius*0.4f, rand),
   sparks.CalcSparkVariationAdd(scale, rand), color, rand, counter);}}

////////////////////////////////////////////////////////////////////////////////////////////////

public void ReleaseBallSparks(Sparks sparks, int surfaceType, float mixing, Random rand, Counter counter, float amount) {

 if (move.waterSubFraction > 0) {return;}

 float numSparks = 0;
 if (move.contact.isOnGround  ||  move.contact.isOnSurface) {
  // The count scales with spin, amount and mixing, and stays zero without ground or surface
  // contact.
  numSparks = rollinProp.numBallSparksPerSec*move.angularVel.Length()*0.3f*counter.dt*amount*mixing;}

 int numSparksI = (int)numSparks;
 if ((float)rand.NextDouble() <= numSparks-numSparksI) {numSparksI++;}

 if (numSparksI == 0) {return;}

 Vector3 contactPos = move.position + move.radius;
 // Sparks are spread between the current contact point and the previous one, both taken at the
 // full radius vector.
 Vector3 previousContactPoint = move.contact.lastPosition + move.contact.lastRadius;
 Vector3 movePointsDist = contactPos-previousContactPoint;

 for (int n = 0; n < numSparksI; n++) {

  bool interpolate = false;  if ((float)rand.NextDouble() > mixing) {interpolate = true;}

  ColorValue color = Sparks.GetSurfaceColor(surfaceType, interpolate);  color.Alpha = 1.0f;

  // The spark velocity opposes the rolling velocity, and the radius vector is pushed back by spin
  // times 0.22 times a random factor in [0.4, 1.0).
  Vector3 ballSpeed = -move.rollingVelocityAlongSurface - move.radius*move.angularVel.Length()*0.22f*((float)rand.NextDouble()*0.6f+0.4f);

  sparks.AddSpark(contactPos-movePointsDist*(((float)n)/(numSparksI+1)), sparks.CalcSparkVariation(ballSpeed, 0.08f, rand),
   color, rand, counter);

  // Called right after each AddSpark.
  sparks.SetBallSparkLifeTime();}}

////////////////////////////////////////////////////////////////////////////////////////////////

public void ReleaseAtLvlStartFire(Sparks sparks, Random rand, Counter counter, float amount) {

 // Emits 200 per second. Example: amount 300 gives an offset of 2, a speed of about 1.67 and a
 // size of 4. Sparks start on a shell and move inward along -dir.
 float numSparks = counter.dt*200;
 int numSparksI = (int)numSparks;
 if ((float)rand.NextDouble() <= numSparks-numSparksI) {numSparksI++;}

 ColorValue color = new ColorValue(1, 0.2f, 0.1f, 1);

 float offset = (500-amount)/100;
 float speed = offset/1.2f;
 float size = 5-offset*0.5f;

 for (int n = 0; n < numSparksI; n++) {
  float phi   = ((float)rand.NextDouble())*FMath.PI*2;
  // A theta in [-π, 0] makes dir.Y never positive, so the shell is the lower half.
  float theta = ((float)rand.NextDouble())*FMath.PI*(-1);

  Vector3 dir = new Vector3(FMath.Cos(theta)*FMath.Cos(phi), FMath.Sin(theta), FMath.Cos(theta)*FMath.Sin(phi));

  sparks.AddSpark(move.position+offset*dir*0.9f, -dir*speed, color, rand, counter);
  sparks.SetSize(size);
  sparks.SetLifetime(1.2f);
}}

////////////////////////////////////////////////////////////////////////////////////////////////

public void ReleaseAtLvlStartWind(Sparks sparks, Random rand, Counter counter, float amount) {

 // The rate falls as amount grows: amount 0 gives 130 per second, and amount 380 gives 30 per
 // second.
 float numSparks = counter.dt*100*((380-amount)/380 + 0.3f);
 int numSparksI = (int)numSparks;
 if ((float)rand.NextDouble() <= numSparks-numSparksI) {numSparksI++;}

 ColorValue color = new ColorValue(0.3f, 0.5f, 0.7f, 0.2f);

 float offset = (380-amount)/25;
 // Speed is tied to lifetime0, so a spark travels 1.5 times its start offset over that lifetime.
 float speed = offset/sparks.lifetime0*1.5f;
 float size = rollinProp.radius*25;

 for (int n = 0; n < numSparksI; n++) {
  float phi   = ((float)rand.NextDouble())*FMath.PI*2;
  // theta spans 0.2π to 0.8π, so every direction points upward with a Y of at least about 0.59.
  float theta =((float)rand.NextDouble()*2-1)*FMath.PI*0.3f + FMath.PI/2;

  Vector3 dir = new Vector3(FMath.Cos(theta)*FMath.Cos(phi), FMath.Sin(theta), FMath.Cos(theta)*FMath.Sin(phi));

  sparks.AddSpark(move.position+offset*dir*0.9f, -dir*speed, color, rand, counter);
  sparks.SetSize(size);}}

////////////////////////////////////////////////////////////////////////////////////////////////

public void ReleaseAtLvlStartWater(Sparks sparks, Random rand, Counter counter, float amount) {

 float numSparks = counter.dt*300;
 int numSparksI = (int)numSparks;
 if ((float)rand.NextDouble() <= numSparks-numSparksI) {numSparksI++;}

 ColorValue color = new ColorValue(0, 0, 1, 1);

 // Example: amount 280 gives an offset of 1.0. The shell is raised two radii by upSpeed, and each
 // spark covers its offset in one lifetime0.
 float offset = (380-amount)/200 + 0.5f;
 float speed = offset/sparks.lifetime0*1;
 float size = 2.5f;

 Vector3 upSpeed = new Vector3(0, rollinProp.radius*2, 0);

 for (int n = 0; n < numSparksI; n++) {
  float phi   = ((float)rand.NextDouble())*FMath.PI*2;
  float theta = ((float)rand.NextDouble())*FMath.PI*-1;

  Vector3 dir = new Vector3(FMath.Cos(theta)*FMath.Cos(phi), FMath.Sin(theta), FMath.Cos(theta)*FMath.Sin(phi));

  sparks.AddSpark(move.position+offset*dir*0.9f + upSpeed, -dir*speed, color, rand, counter);
  sparks.SetSize(size);}}

////////////////////////////////////////////////////////////////////////////////////////////////

public void ReleaseAtLvlStartEarth(Sparks sparks, Random rand, Counter counter, float amount) {

 float numSparks = counter.dt*100;
 int numSparksI = (int)numSparks;
 if ((float)rand.NextDouble() <= numSparks-numSparksI) {numSparksI++;}

 ColorValue color = new ColorValue(0.5f, 1, 0.1f, 1);

 float offset = (400-amount)/50;
 float speed = offset/sparks.lifetime0;
 // One random size from 2.5 to 4 is drawn per call and shared by the whole batch.
 float size = (float)rand.NextDouble()*1.5f + 2.5f;

 for (int n = 0; n < numSparksI; n++) {
  float phi   = ((float)rand.NextDouble())*FMath.PI*2;
  float theta = ((float)rand.NextDouble())*FMath.PI*(-1);

  Vector3 dir = new Vector3(FMath.Cos(theta)*FMath.Cos(phi), FMath.Sin(theta), FMath.Cos(theta)*FMath.Sin(phi));

  sparks.AddSpark(move.position+offset*dir*0.9f, -dir*speed, color, rand, counter);
  sparks.SetSize(size);}}


////////////////////////////////////////////////////////////////////////////////////////////////

public void ReleaseReactorSparksFire(Sparks sparks, Random rand, Counter counter) {

 float numSparks = 0;
 int numSparksI = 0;

 // The base rate is 40 per second plus 5 per unit of spin, with speed boost adding 40 and super
 // boost adding 100.
 numSparks = counter.dt*40 + move.angularVel.Length()*counter.dt*5;
 if (move.isSpeedBoosting) {numSparks += counter.dt*40;}
 if (move.isSuperBoosting) {numSparks += counter.dt*100;}

 numSparksI = (int)numSparks;
 if ((float)rand.NextDouble() <= numSparks-numSparksI) {numSparksI++;}

 Vector3 pos = move.position;

 float speedScalar = move.angularVel.Length();
 // Opacity grows with spin and reaches 1 at a spin length of 100.
 ColorValue color = new ColorValue(1.0f, 0.2f, 0.1f, Math.Min(1, speedScalar/100));

 float offset = speedScalar*0.04f + 5;
 if (move.isSpeedBoosting) {offset += 2.5f;}
 if (move.isSuperBoosting) {offset += 50.0f;}
 if (move.isSuperBoostChargeUp) {offset += 50.0f;}

 float scale = move.speed.Length()*0.01f;

 for (int n = 0; n < numSparksI; n++) {

  float size = (float)rand.NextDouble()*offset;
  // The light intensity only accumulates here; every spark adds 3% of its size.
  rollinProp.reactorLightIntensity += size*0.03f;
  // alpha = n/N×1.2 − 0.2, clamped at 0, places sparks from position toward lastPosition. With N 5
  // this gives 0, 0.04, 0.28, 0.52 and 0.76.
  float alpha = (float)n/(float)numSparksI*1.2f - 0.2f;  if (alpha < 0) {alpha = 0;}

  sparks.AddSpark(pos*(1-alpha)+move.lastPosition*alpha, sparks.CalcSparkVariationAdd(scale, rand), color, rand, counter);
  sparks.SetSize(size);}}

////////////////////////////////////////////////////////////////////////////////////////////////

public void ReleaseReactorSparksEarth(Sparks sparks, Random rand, Counter counter, bool isPlayerBall) {

 float numSparks = 0;
 int numSparksI = 0;

 // Spin contributes spin×3.2 per second, because /125×400 reduces to ×3.2. Player balls have a
 // base of 50 per second and others 20.
 if (isPlayerBall) {numSparks = counter.dt*50 + move.angularVel.Length()/125*400*counter.dt;}
 else {numSparks = counter.dt*20 + move.angularVel.Length()/125*400*counter.dt;}

 if (move.isSuperBoosting) {numSparks += counter.dt*100;}

 numSparksI = (int)numSparks;
 if ((float)rand.NextDouble() <= numSparks-numSparksI) {numSparksI++;}


 // Squaring the random value biases the size toward the small end of 0.5 to 9.5, and one size is
 // used for the whole batch.
 float size = FMath.Sq((float)rand.NextDouble())*9 + 0.5f;

 ColorValue color;
 // Speed boost is checked before super boost, so it decides the colour when both are set. Alpha is
 // forced to 0.5 afterwards in every case.
 if (move.isSpeedBoosting) {
  float red = ((float)rand.NextDouble())*0.4f+0.6f;
  float green = ((float)rand.NextDouble())*0.5f+0.5f;
  color = new ColorValue(green, red, Math.Min(red, green)*0.1f, 1);}
 else if (move.isSuperBoosting) {color = new ColorValue(1, 0.5f, 0.1f);}
 else {color = new ColorValue(0.05f, ((float)rand.NextDouble())*0.4f+0.4f, 0);}

 color.Alpha = 0.5f;

 Vector3 dir = new Vector3();

 float scale = move.speed.Length();

 for (int n = 0; n < numSparksI; n++) {

  rollinProp.reactorLightIntensity += size*0.12f;

  float phi   = ((float)rand.NextDouble())*FMath.PI*2;
  float theta = ((float)rand.NextDouble())*FMath.PI*2;
  float vec = ((float)rand.NextDouble())*rollinProp.radius*0.7f;

  dir = new Vector3(FMath.Cos(theta)*FMath.Cos(phi), FMath.Sin(theta), FMath.Cos(theta)*FMath.Sin(phi));
  float alpha = (float)n/(float)numSparksI*1.2f - 0.2f;  if (alpha < 0) {alpha = 0;}

  // Each spark starts within 0.7 radii of the interpolated centre and drifts along the same random
  // direction at 1% of the ball's speed.
  sparks.AddSpark(move.position*(1-alpha)+move.lastPosition*alpha + vec*dir, scale*dir*0.01f, color, rand, counter);
  sparks.SetSize(size);}}

////////////////////////////////////////////////////////////////////////////////////////////////


public void ReleaseReactorSparksWater(Sparks sparks, Random rand, Counter counter, bool isPlayerBall) {

 ColorValue color = new ColorValue(0.01f, 0.05f, 1.0f, 0.5f);

 float numSparks = 0;
 int numSparksI = 0;

 // The spin term /125×125 reduces to plain spin, so the rate is 40 plus the spin length per
 // second.
 numSparks = counter.dt*40 + move.angularVel.Length()/125*125*counter.dt;

 if (move.isSuperBoosting) {
  numSparks += counter.dt*100;
  color = new ColorValue(0.5f, 0.51f, 1.0f, 1.0f);}

 numSparksI = (int)numSparks;
 if ((float)rand.NextDouble() <= numSparks-numSparksI) {numSparksI++;}

 float phi = 0, theta = 0;
 for (int n = 0; n < numSparksI; n++) {
  phi   = ((float)rand.NextDouble())*FMath.PI*2;
  theta = (FMath.PI/2) + (((float)rand.NextDouble())*2-1)*FMath.PI*0.2f;

  // Example: a speed of 50 allows up to 1.0, and up to 2.0 for non-player balls.
  float scale = ((float)rand.NextDouble())*(move.speed.Length()+200f)*0.004f; if (!isPlayerBall) {scale *= 2;}
  rollinProp.reactorLightIntensity += scale*0.07f;

  Vector3 dir = new Vector3(FMath.Cos(theta)*FMath.Cos(phi), FMath.Sin(theta), FMath.Cos(theta)*FMath.Sin(phi));
  float size = 10*((float)rand.NextDouble()*0.4f+0.6f);
  float alpha = (float)n/(float)numSparksI*1.2f - 0.2f;  if (alpha < 0) {alpha = 0;}

  // Each spark also gets one unit of upward velocity on top of its outward cone direction.
  sparks.AddSpark(move.position*(1-alpha)+move.lastPosition*alpha + rollinProp.radius*dir*0.3f, scale*dir + FMath.Up()*1,  color, rand, counter);
  sparks.SetSize(size);}}

////////////////////////////////////////////////////////////////////////////////////////////////

public void ReleaseReactorSparksWind(Sparks sparks, Random rand, Counter counter, bool isPlayerBall) {

 float numSparks = 0;
 int numSparksI = 0;

 // 60×(s/60+0.2) reduces to s+12 per second, which is tripled for the player ball.
 numSparks = counter.dt*60*(move.speed.Length()/60 + 0.2f);
 if (isPlayerBall) {numSparks *= 3;}
 if (move.isSuperBoosting) {numSparks += counter.dt*50;}

 numSparksI = (int)numSparks;
 if ((float)rand.NextDouble() <= numSparks-numSparksI) {numSparksI++;}

 float num = 0;
 // num scales every colour channel. Example: a player at a speed of 100 gets 0.05+0.1+0.3 = 0.45,
 // while others start at 0.5. Each channel is capped at 1.
 if (isPlayerBall) {num = move.speed.Length()/100*0.05f + 0.1f;} else {num = 0.5f;}
 if (move.isSpeedBoosting) {num += 0.1f;}
 if (move.isSuperBoosting) {num += 0.3f;}
 if (isPlayerBall) {num += 0.3f;}

 float red   = 0.3f*num;
 float green = 0.5f*num;
 float blue  = 0.7f*num;
 float alpha = 1.0f*num;
 ColorValue color = new ColorValue(Math.Min(1, red), Math.Min(1, green), Math.Min(1, blue), Math.Min(1, alpha));

 float size = rollinProp.radius*19;
 float offset = 0.1f;  if (isPlayerBall) {offset = 0.4f;}

 for (int n = 0; n < numSparksI; n++) {

  Vector3 pos = move.position;

  rollinProp.reactorLightIntensity += num*0.2f;

  // Sparks trail along this frame's travel, carry 10% of the ball velocity (40% for the player)
  // and live 0.3 for the player.
  sparks.AddSpark(pos-move.speed*counter.dt*((float)n/(numSparksI+1)), move.speed*offset, color, rand, counter);
  sparks.SetSize(size);
  if (isPlayerBall) {sparks.SetLifetime(0.3f);}}}

////////////////////////////////////////////////////////////////////////////////////////////////

public void ReleaseBubbles(Sparks sparks, Random rand, Counter counter) {

 float numSparks = 0;
 int numSparksI = 0;

 // Bubbles appear only while partly submerged, and a frame is capped at 100.
 if (move.waterSubFraction > 0) {numSparks = rollinProp.numSparksPerSec*(move.speed.Length()/2+2)*0.075f*counter.dt;}
 if (numSparks > 100) {numSparks = 100;}

 numSparksI = (int)numSparks;
 if ((float)rand.NextDouble() <= numSparks-numSparksI) {numSparksI++;}

 for (int n = 0; n < numSparksI; n++) {

  float phi = ((float)rand.NextDouble())*FMath.PI*2;
  float theta = ((float)rand.NextDouble())*FMath.PI*2;

  float radius = rollinProp.radius;
  Vector3 dir = new Vector3(radius*FMath.Cos(theta)*FMath.Cos(phi), radius*FMath.Cos(theta)*FMath.Sin(phi), radius*FMath.Sin(theta));

  Vector3 pos = move.position + dir;

  // Points on the ball's sphere above waterHeight are dropped, so fewer than numSparksI bubbles
  // may spawn.
  if (pos.Y < GameSetup.waterHeight) {

   ColorValue color = new ColorValue(1,1,1);
   Vector3    speed = new Vector3();

   sparks.AddSpark(pos-move.speed*counter.dt*((float)n/(numSparksI+1)), speed, color, rand, counter);}}}

////////////////////////////////////////////////////////////////////////////////////////////////

public void ReleaseRailingSparks(Sparks sparks, Random rand, Counter counter) {

 float numSparks = rollinProp.numRailingSparksPerSec*move.numRailingSparks*counter.dt;
 int numSparksI = (int)numSparks;
 if ((float)rand.NextDouble() <= numSparks-numSparksI) {numSparksI++;}

 // Example: a speed of 100 gives a base speed of 10.5, and any speed of 195 or more caps it at
 // 20.5.
 float v0 = 0.5f + Math.Min(20, 0.1f*move.speed.Length());

 for (int n = 0; n < numSparksI; n++) {

  Vector3 point = ride.railingPoint;
  Vector3 speed = move.speed + sparks.CalcSparkSpeedLines(v0, rand);

  sparks.AddSpark(point, speed, sparks.railingSparkColor, rand, counter);}}

////////////////////////////////////////////////////////////////////////////////////////////////

public void ReleaseImpactSparks(Sparks sparks, Random rand, Counter counter) {

 // Only fires in a frame flagged with a ball-to-ball impact, at five times the railing rate.
 if (!move.contact.isImpactOtherBall) {return;}

 float numSparks = rollinProp.numRailingSparksPerSec*counter.dt*5;
 int numSparksI = (int)numSparks;
 if ((float)rand.NextDouble() <= numSparks-numSparksI) {numSparksI++;}

 // The impact strength adds at most 50 to a base speed of 2.
 float v0 = 2 + Math.Min(50, move.contact.impactStrengthBall);

 for (int n = 0; n < numSparksI; n++) {

  Vector3 point = move.contact.impactPointBall;
  Vector3 speed = move.speed + sparks.CalcSparkSpeedLines(v0, 10, rand);

  sparks.AddSpark(point, speed, sparks.railingSparkColor, rand, counter);}}

////////////////////////////////////////////////////////////////////////////////////////////////

public void ReleasePickupSparks(Sparks sparks, Random rand, Counter counter, PowerUp powerUp) {

 // The count is fixed per call and does not scale with dt.
 int numSparksI = 500;	//numSparksPerEvent

 float size = 1;

 ColorValue color = new ColorValue();
 // Each channel is 0.3 times the sum of the power-up's ambient and diffuse components.
 color.Red   = 0.3f*(powerUp.material.AmbientColor.Red   + powerUp.material.DiffuseColor.Red);
 color.Green = 0.3f*(powerUp.material.AmbientColor.Green + powerUp.material.DiffuseColor.Green);
 color.Blue  = 0.3f*(powerUp.material.AmbientColor.Blue  + powerUp.material.DiffuseColor.Blue);

 Vector3 spawnDir = new Vector3();
 Vector3 newDir = new Vector3();

 for (int n = 0; n < numSparksI; n++) {

  float phi = ((float)rand.NextDouble())*FMath.PI*2;
  float theta = ((float)rand.NextDouble())*FMath.PI*2;
  float spawnDist = ((float)rand.NextDouble())*powerUp.size*5;

  float cosTheta = FMath.Cos(theta);
  spawnDir.X = cosTheta*FMath.Cos(phi);
  spawnDir.Y = FMath.Sin(theta);
  spawnDir.Z = cosTheta*FMath.Sin(phi);

  float phi2 = ((float)rand.NextDouble())*FMath.PI*2;
  float theta2 = ((float)rand.NextDouble())*FMath.PI*2;
  float vMag = ((float)rand.NextDouble())*1 + 1;

  float cosTheta2 = FMath.Cos(theta2);
  newDir.X = cosTheta2*FMath.Cos(phi2);
  newDir.Y = FMath.Sin(theta2);
  newDir.Z = cosTheta2*FMath.Sin(phi2);

  // Sparks start up to 5 times the power-up size from its position and move with the ball's
  // velocity plus 10 to 20 units in a random direction.
  sparks.AddSpark(powerUp.position + spawnDist*spawnDir, move.speed + vMag*newDir*10, color, rand, counter);
  sparks.SetSize(size);}}
}}
