/*
 * Places Peach and Lakitu for the title intro relative to a camera pose, and writes an edited
 * Peach position back into her behavior source. The constructor reads Peach's distance, pitch and
 * yaw offsets from single assignments in that file. It also loads the intro camera and Lakitu
 * splines from camera.c and fixes a reference camera at the start of the camera spline. Peach is
 * placed along the camera-to-focus direction, turned by her offsets; saving inverts that against
 * the reference camera. FlightPlayback steps Lakitu along its spline, holds him, and then runs a
 * closing orbit.
 */
using Sm64DecompLevelViewer.Models;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using OpenTK.Mathematics;
using V=OpenTK.Mathematics.Vector3;
namespace Sm64DecompLevelViewer.Services;
/// <summary>Places the title intro actors from the intro camera spline and the source polar transforms, and writes Peach's placement back to the source.</summary>
public sealed class IntroActorService{private const float Angle=MathF.PI/32768f;private readonly string peachPath;private byte[] peachVersion;private float distance,pitch,yaw;private readonly List<SplinePoint> lakituOffsets,lakituFocus;
public(V camera,V focus)ReferenceCamera{get;}
/// <summary>
/// The bytes captured here are what the first save passes to the commit. Fewer than four points in
/// either camera spline counts as missing data. Short Lakitu splines are tolerated because
/// SampleLakitu has fallbacks.
/// </summary>
public IntroActorService(string root){peachPath=Path.Combine(root,"src","game","behaviors","intro_peach.inc.c");peachVersion=File.ReadAllBytes(peachPath);string source=ActorSourceReader.Read(peachPath);distance=Value(source,"oIntroPeachDistToCamera");pitch=Value(source,"oIntroPeachPitchFromFocus");yaw=Value(source,"oIntroPeachYawFromFocus");string cameraPath=Path.Combine(root,"src","game","camera.c");var cutscenes=new CutsceneService();var position=cutscenes.LoadSpline(cameraPath,"sIntroStartToPipePosition");var focus=cutscenes.LoadSpline(cameraPath,"sIntroStartToPipeFocus");if(position.Count<4||focus.Count<4)throw new InvalidDataException("intro camera reference is missing");ReferenceCamera=CameraSplinePlayback.WorldPose("sIntroStartToPipe",CameraSplinePlayback.Evaluate(position,0,0),CameraSplinePlayback.ToWorld("sIntroStartToPipe",CameraSplinePlayback.Evaluate(focus,0,0)));lakituOffsets=cutscenes.LoadSpline(cameraPath,"gIntroLakituStartToPipeOffsetFromCamera");lakituFocus=cutscenes.LoadSpline(cameraPath,"gIntroLakituStartToPipeFocus");}
/// <summary>
/// Accepts only forms like o-&gt;field = -12.5f; or obj-&gt;field = 3; and fails unless exactly one
/// exists, so reads and edits both hit one unambiguous number held in group 1.
/// </summary>
private static Match Assignment(string source,string field){var values=Regex.Matches(source,@"\b(?:o|obj)->"+field+@"\s*=\s*([-+]?(?:\d+(?:\.\d*)?|\.\d+))[fF]?\s*;");if(values.Count!=1)throw new InvalidDataException("cannot uniquely edit peach setting: "+field);return values[0];}
private static float Value(string source,string field)=>float.Parse(Assignment(source,field).Groups[1].Value,CultureInfo.InvariantCulture);
/// <summary>
/// Pitch is the elevation above the XZ plane and yaw runs from +Z toward +X, the inverse of Polar:
/// Polar(v.Length, Angles(v)) rebuilds v.
/// </summary>
private static(float pitch,float yaw)Angles(V delta)=>(MathF.Atan2(delta.Y,new Vector2(delta.X,delta.Z).Length),MathF.Atan2(delta.X,delta.Z));
private static V Polar(float dist,float pitch,float yaw)=>new(MathF.Cos(pitch)*MathF.Sin(yaw)*dist,MathF.Sin(pitch)*dist,MathF.Cos(pitch)*MathF.Cos(yaw)*dist);
/// <summary>
/// Offsets use 65536 units per turn, so a yaw offset of 16384 gives 16384 × π/32768 = π/2, a
/// quarter turn from the viewing direction.
/// </summary>
private V PeachAt(V camera,V focus){var a=Angles(focus-camera);return camera+Polar(distance,a.pitch+pitch*Angle,a.yaw+yaw*Angle);}
public V PeachWorldPosition => PeachAt(ReferenceCamera.camera,ReferenceCamera.focus);
/// <summary>
/// Inverts PeachAt against the reference camera, subtracting the camera-to-focus angles and
/// wrapping. Any NaN or infinite component makes the sum non-finite and is rejected.
/// </summary>
public void SavePeachPosition(V world){if(!float.IsFinite(world.X+world.Y+world.Z)||world.Length>100000)throw new InvalidDataException("enter a finite peach position within 100000 world units");V delta=world-ReferenceCamera.camera;if(delta.Length<1f)throw new InvalidDataException("peach must be at least one unit from the intro camera");(float pitch,float yaw)reference=Angles(ReferenceCamera.focus-ReferenceCamera.camera),actual=Angles(delta);Dictionary<string,float>values=new(){["oIntroPeachDistToCamera"]=delta.Length,["oIntroPeachPitchFromFocus"]=Wrap((actual.pitch-reference.pitch)/Angle),["oIntroPeachYawFromFocus"]=Wrap((actual.yaw-reference.yaw)/Angle)};string original=File.ReadAllText(peachPath),updated=original;
// Offsets are preserved so match indices found here also apply to the raw text being edited.
string active=ActorSourceReader.Read(peachPath,preserveOffsets:true,sourceText:original);
// Splices run from the highest index down, so earlier positions stay valid when a number changes
// length. The format keeps one decimal: 300 becomes 300.0.
foreach(var pair in values.Select(p=>(group:Assignment(active,p.Key).Groups[1],value:p.Value.ToString("0.0######",CultureInfo.InvariantCulture))).ToArray().OrderByDescending(p=>p.group.Index))updated=updated[..pair.group.Index]+pair.value+updated[(pair.group.Index+pair.group.Length)..];
// Cached bytes and values change only after the commit returns, so a throwing commit leaves the
// earlier state intact.
byte[] bytes=Encoding.UTF8.GetBytes(updated);SourceFileTransaction.Commit(new(){[peachPath]=bytes},new(){[peachPath]=peachVersion});peachVersion=bytes;distance=values["oIntroPeachDistToCamera"];pitch=values["oIntroPeachPitchFromFocus"];yaw=values["oIntroPeachYawFromFocus"];}
/// <summary>
/// Peach's fixed rotation is converted from 65536-per-turn units to degrees. Lakitu is taken at the
/// start of both splines.
/// </summary>
public IntroActorPose[]Preview(V camera,V focus)=>new[]{new IntroActorPose("MODEL_PEACH",PeachAt(camera,focus),new V(0x0400,0x7500,-0x3700)*(360f/65536f),100),SampleLakitu(camera,focus,null,0)};
/// <summary>
/// With a cursor both splines are stepped; otherwise their start is used. Position follows the
/// focus spline turned by the camera direction, and facing follows the offset spline's direction in
/// degrees.
/// </summary>
private IntroActorPose SampleLakitu(V camera,V focus,CameraSplinePlayback? cursor,int frame){var offset=lakituOffsets.Count>=4?cursor?.Advance(lakituOffsets)??CameraSplinePlayback.Evaluate(lakituOffsets,0,0):V.UnitZ;var targetOffset=lakituFocus.Count>=4?cursor?.Advance(lakituFocus)??CameraSplinePlayback.Evaluate(lakituFocus,0,0):new V(0,0,300);var cameraAngles=Angles(focus-camera);var targetLocal=Angles(targetOffset);var offsetLocal=Angles(offset);V position=camera+Polar(targetOffset.Length,cameraAngles.pitch+targetLocal.pitch,cameraAngles.yaw+targetLocal.yaw);return new IntroActorPose("MODEL_LAKITU",position,new V(offsetLocal.pitch,offsetLocal.yaw,0)*(180f/MathF.PI),frame);}

/// <summary>Steps Lakitu's intro flight frame by frame: along the camera spline first, then a closing orbit.</summary>
public FlightPlayback CreateFlightPlayback()=>new(this);
/// <summary>
/// orbitFrame stays -1 until the orbit begins.
/// </summary>
public sealed class FlightPlayback{private readonly IntroActorService service;private IntroActorPose? last;private int frame,orbitFrame=-1;private readonly CameraSplinePlayback cursor=new(0f);
/// <summary>
/// Orbit state in 65536-per-turn units, with radius easing from 1400 toward 100 and the sideways
/// offset decaying toward zero.
/// </summary>
private float radius=1400f,bobAngle=-4096f,bobSpeed=2048f,xOffset=-200f;private int moveYaw=0x8000;private float faceYaw=0xC000;
internal FlightPlayback(IntroActorService service){this.service=service;}
/// <summary>
/// The first call yields nothing. While the cursor runs, Lakitu follows the spline. Afterwards his
/// last pose is held, and once call 720 has passed, the orbit starts on the next call.
/// </summary>
public IntroActorPose[]Advance(V camera,V focus){int current=frame++;if(current==0)return Array.Empty<IntroActorPose>();if(!cursor.Finished)last=service.SampleLakitu(camera,focus,cursor,current-1);
else if(current>720&&orbitFrame<0)orbitFrame=0;
else if(orbitFrame>=0&&last!=null){if(orbitFrame>98)return Array.Empty<IntroActorPose>();moveYaw+=512;radius+=(100f-radius)*.03f;
// The short cast wraps the facing error into a signed half turn, and faceYaw moves a quarter of
// it. On the first frame, 512 + 32768 − 49152 = −15872, so faceYaw drops by 3968.
float usedPitch=MathF.Atan2(last.Position.Y-400,200)/Angle;int wrapped=unchecked((short)(int)(moveYaw+0x8000-faceYaw));faceYaw+=wrapped/4;V lakituPosition=new V(-1128,560,4664)+Polar(radius,0,moveYaw*Angle),bob=new V(0,150*MathF.Cos(bobAngle*Angle),0);bobAngle+=bobSpeed;bobSpeed+=(512-bobSpeed)*.05f;lakituPosition+=bob;lakituPosition.X+=xOffset;xOffset+=-xOffset*.05f;last=new IntroActorPose("MODEL_LAKITU",lakituPosition,new V(usedPitch,faceYaw,0)*(360f/65536f),current-1);orbitFrame++;}
// A held pose is re-stamped with this call's frame.
return last==null?Array.Empty<IntroActorPose>():new[]{last with{AnimationFrame=current-1}};}
}
/// <summary>
/// Wraps into [-32768, 32768): 40000 gives 72768 − 65536 − 32768 = −25536.
/// </summary>
internal static float Wrap(float value)=>value+32768-MathF.Floor((value+32768)/65536)*65536-32768;
}
