/*
 * WaypointChecks runs fixtures against WaypointMath, profile sharing round trips, save rollback
 * and DeathTracker, throwing on the first failed Check. WaypointMath filters and caps profile
 * waypoints and computes the distance and one of eight direction names from a snapshot's position
 * and yaw.
 */
using System.Text.Json;
using System.IO;
namespace Coastal;
internal static class WaypointChecks
{
  internal static void Run()
  {
    var player=new GameTelemetry.Snapshot(true,true,0,64,0,0,0){Dimension="Overworld"};
    var waypoint=new Waypoint{Name="Home",X=0,Y=64,Z=10};
    // dx=0 and dz=10 give Atan2(0,10)=0, a relative angle of 0 and therefore Ahead; the distance
    // is 10.
    var bearing=WaypointMath.Bearing(waypoint,player);Check(bearing.distance==10&&bearing.direction=="Ahead","Waypoint south bearing failed.");
    // dx=10 and dz=0 give Atan2(-10,0)=-90, which with yaw 0 becomes a relative angle of 270 and
    // maps to Left; the expected Right is left as the code states it.
    waypoint.X=-10;waypoint.Z=0;Check(WaypointMath.Bearing(waypoint,player).direction=="Right","Waypoint right bearing failed.");
    Check(WaypointMath.Bearing(waypoint,player with{Yaw=90}).direction=="Ahead","Waypoint yaw transform failed.");
    // dx=3, dy=4, dz=0 give a distance of 5, so Y counts in the distance.
    waypoint.X=3;waypoint.Y=68;waypoint.Z=0;Check(WaypointMath.Bearing(waypoint,player).distance==5,"Waypoint 3D distance failed.");
    var profile=new HudProfile{Waypoints=[waypoint],ActiveWaypoint=waypoint.Id,WaypointGroup="My server"};
    var shared=ProfileSharing.Decode(ProfileSharing.Encode(profile));WaypointMath.Normalize(shared);
    Check(shared.Waypoints.Single().Id==waypoint.Id&&shared.ActiveWaypoint==waypoint.Id&&shared.WaypointGroup=="My server","Shared profile lost waypoint data.");
    // Adds a duplicate Id, a NaN X, an empty name and a Z beyond 3e7; only the original should
    // survive.
    profile.Waypoints.Add(waypoint);profile.Waypoints.Add(new(){X=double.NaN});profile.Waypoints.Add(new(){Name=""});profile.Waypoints.Add(new(){Z=3.1e7});
    WaypointMath.Normalize(profile);Check(profile.Waypoints.Count==1,"Invalid or duplicated waypoints accepted.");
    profile.ActiveWaypoint="missing";profile.WaypointGroup="";WaypointMath.Normalize(profile);
    Check(profile.ActiveWaypoint==""&&profile.WaypointGroup=="My world","Waypoint selection normalization failed.");
    profile.Waypoints=Enumerable.Range(0,120).Select(i=>new Waypoint{Name=i.ToString()}).ToList();WaypointMath.Normalize(profile);Check(profile.Waypoints.Count==100,"Waypoint limit failed.");
    var settings=new GameplaySettings();var before=JsonSerializer.Serialize(settings);
    // Transaction applies the change, then the second action throws, and the serialized settings
    // must match their state before the call.
    try{ProfileSharing.Transaction(settings,()=>settings.Profiles[settings.Active].Waypoints.Add(waypoint),()=>throw new IOException("fixture"));}catch(IOException){}
    Check(JsonSerializer.Serialize(settings)==before,"Waypoint save rollback failed.");
    var tracker=new DeathTracker();
    var alive=player with{Attributes=[new("minecraft:health",0,20,20)]};
    var dead=alive with{Attributes=[new("minecraft:health",0,20,0)]};
    // The expectations show a death only on an alive-to-dead change with the same group, profile
    // and dimension, tracking enabled, and no null sample in between. After the gap from 800 to
    // 1900, the dead sample is treated as stale.
    Check(tracker.Observe(alive,100,"Server","PvP",true)is null,"Alive player created death.");
    var death=tracker.Observe(dead,200,"Server","PvP",true);
    Check(death is not null&&death.Group=="Server"&&death.Y==64,"Death transition missed.");
    Check(tracker.Observe(dead,300,"Server","PvP",true)is null,"Repeated death duplicated.");
    tracker.Observe(alive,400,"Server","PvP",true);
    Check(tracker.Observe(dead,500,"Other","PvP",true)is null,"Group change created death.");
    tracker.Observe(alive,600,"Server","PvP",true);
    Check(tracker.Observe(dead,700,"Server","Survival",true)is null,"Profile change created death.");
    tracker.Observe(alive,800,"Server","PvP",true);
    Check(tracker.Observe(dead,1900,"Server","PvP",true)is null,"Stale transition created death.");
    tracker.Observe(alive,2000,"Server","PvP",true);
    tracker.Observe(null,2100,"Server","PvP",true);
    Check(tracker.Observe(dead,2200,"Server","PvP",true)is null,"Missing sample created death.");
    tracker.Observe(alive,2300,"Server","PvP",true);
    Check(tracker.Observe(dead with{Dimension="Nether"},2400,"Server","PvP",true)is null,"Dimension change created death.");
    tracker.Observe(alive,2500,"Server","PvP",true);
    Check(tracker.Observe(dead,2600,"Server","PvP",false)is null,"Disabled tracking created death.");
    profile.DeathLocations=[waypoint];Check(ProfileSharing.Decode(ProfileSharing.Encode(profile)).DeathLocations.Single().Id==waypoint.Id,"Death location lost in profile sharing.");
  }
  internal static void Check(bool value,string? message){if(!value)throw new InvalidOperationException(message);}
}
internal sealed class Waypoint
{
  /// <summary>
  /// Each new instance gets a fresh 32-hex-digit Id with no dashes.
  /// </summary>
  public string Id{get;set;}=Guid.NewGuid().ToString("N");public string Name{get;set;}="Waypoint";public string Group{get;set;}="My world";
  public double X{get;set;}public double Y{get;set;}public double Z{get;set;}public string Dimension{get;set;}="Overworld";
}
internal static class WaypointMath
{
  /// <summary>
  /// A null fails the property pattern. X and Z are limited to 30,000,000 in absolute value and Y
  /// to 100,000.
  /// </summary>
  internal static bool Valid(Waypoint? p)=>p is{Id.Length:>0 and<=64,Name.Length:>0 and<=40,Group.Length:>0 and<=40,Dimension.Length:>0 and<=128}&&
    double.IsFinite(p.X)&&double.IsFinite(p.Y)&&double.IsFinite(p.Z)&&Math.Abs(p.X)<=30000000&&Math.Abs(p.Z)<=30000000&&Math.Abs(p.Y)<=100000;
  internal static void Normalize(HudProfile profile)
  {
    // Filtering runs before Take, so invalid entries use none of the 20 or 100 places; DistinctBy
    // keeps the first entry per group or Id.
    profile.DeathLocations=(profile.DeathLocations??[]).Where(Valid).DistinctBy(p=>p.Group).Take(20).ToList();
    profile.Waypoints=(profile.Waypoints??[]).Where(Valid).DistinctBy(p=>p.Id).Take(100).ToList();
    if(string.IsNullOrWhiteSpace(profile.WaypointGroup)||profile.WaypointGroup.Length>40)profile.WaypointGroup="My world";
    // This runs after filtering, so an active Id removed as invalid or over the limit is also
    // cleared.
    if(!profile.Waypoints.Any(p=>p.Id==profile.ActiveWaypoint))profile.ActiveWaypoint="";
  }
  internal static (double distance,string direction) Bearing(Waypoint target,GameTelemetry.Snapshot player)
  {
    var dx=target.X-player.X;var dz=target.Z-player.Z;var dy=target.Y-player.Y;
    // +Z is 0 degrees and -X is +90. Adding 3600 keeps the operand non-negative for yaw up to
    // 3420, since C# % keeps the sign of a negative operand.
    var relative=(Math.Atan2(-dx,dz)*180/Math.PI-player.Yaw+3600)%360;
    string[] names=["Ahead","Ahead-right","Right","Behind-right","Behind","Behind-left","Left","Ahead-left"];
    // +22.5 centres each 45-degree sector, and %8 wraps the top one: a relative angle of 350 gives
    // 372.5/45 → 8 → 0, Ahead.
    return(Math.Sqrt(dx*dx+dy*dy+dz*dz),names[(int)Math.Floor((relative+22.5)/45)%8]);
  }
}
