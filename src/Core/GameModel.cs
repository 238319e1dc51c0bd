/*
 * Defines the simulation's building blocks: an immutable double vector, the player controller with
 * sobriety-dependent steering lag and clamping to the field, a level-based speed curve,
 * projectiles with a rotated off-field test, and a seeded spawner that places projectiles on the
 * field border aimed inward.
 */
using System;
using System.Numerics;

namespace BoozeVasya.Core;

public readonly struct Vec2
{
    public readonly double X, Y;
    public Vec2(double x,double y){X=x;Y=y;}
    public double LengthSquared => X*X+Y*Y;
    /// <summary>
    /// A zero vector is returned unchanged instead of dividing by zero.
    /// </summary>
    public Vec2 Normalized => LengthSquared>0?this*(1/Math.Sqrt(LengthSquared)):this;
    public static Vec2 operator +(Vec2 a,Vec2 b)=>new Vec2(a.X+b.X,a.Y+b.Y);
    public static Vec2 operator -(Vec2 a,Vec2 b)=>new Vec2(a.X-b.X,a.Y-b.Y);
    public static Vec2 operator *(Vec2 a,double b)=>new Vec2(a.X*b,a.Y*b);
    public static double Dot(Vec2 a,Vec2 b)=>a.X*b.X+a.Y*b.Y;
}
public sealed class VasyaController
{
    public const double Speed=400, Radius=27, HalfSegment=7;
    public Vec2 Position { get; private set; } = new Vec2(240, 450);
    public Vec2 Velocity { get; private set; }
    public int Sobriety { get; private set; } = 5;
    /// <summary>
    /// Time constant of the velocity lag in Move: sobriety 5 responds instantly, and lower sobriety
    /// responds ever more slowly.
    /// </summary>
    public double ResponseTime => Sobriety>=5?0:Sobriety==4?0.08:Sobriety==3?0.18:Sobriety==2?0.34:0.55;
    /// <summary>
    /// The tint rises 0.196 per lost point, reaching 0.98 at sobriety 1 and 1 at zero.
    /// </summary>
    public double BlueAlpha => Sobriety==0?1:(5-Sobriety)*0.196;
    public void Reset(){Position=new Vec2(240,450);Velocity=default;Sobriety=5;}
    public void Move(Vec2 direction, double dt)
    {
        if(dt<=0)return;
        // Long inputs are cut to unit length so diagonals are no faster; shorter inputs keep
        // partial speed.
        if(direction.LengthSquared>1)direction=direction.Normalized;
        var target=direction*Speed;
        Vec2 displacement;
        var tau=ResponseTime;
        if(tau==0){Velocity=target;displacement=target*dt;}
        else
        {
            // Exact solution of v' = (target - v) / tau over dt, so the result is independent of
            // substep size; for tau 0.18 and dt 1/120, k ≈ 0.045.
            var k=1-Math.Exp(-dt/tau); var oldVelocity=Velocity;
            Velocity=target+(oldVelocity-target)*Math.Exp(-dt/tau);
            // Displacement is the integral of that decaying velocity over dt.
            displacement=target*dt+(oldVelocity-target)*(tau*k);
        }
        var raw=Position+displacement;
        Position=new Vec2(Math.Max(0,Math.Min(480,raw.X)),Math.Max(0,Math.Min(720,raw.Y)));
        // A velocity component that pushes into a wall is zeroed, so lag does not press against
        // it; a component moving away is kept.
        Velocity=new Vec2(raw.X<0&&Velocity.X<0||raw.X>480&&Velocity.X>0?0:Velocity.X,
            raw.Y<0&&Velocity.Y<0||raw.Y>720&&Velocity.Y>0?0:Velocity.Y);
    }
    public void ChangeSobriety(int amount)=>Sobriety=Math.Max(0,Math.Min(5,Sobriety+amount));
}
public sealed class DifficultyController
{
    public int Level { get; private set; }
    public double MinBeerSpeed => 150+Level*50;
    public double MaxBeerSpeed => 250+Level*50;
    public void Reset()=>Level=0;
    /// <summary>
    /// Level rises every 10 active seconds: at 25 s it is 2, so beers spawn at 250 to 350.
    /// </summary>
    public void Update(double activeSeconds)=>Level=(int)Math.Floor((activeSeconds+1e-8)/10);
}
public sealed class Projectile
{
    public int Id { get; }
    public bool IsPancake { get; }
    public Vec2 Position { get; set; }
    public Vec2 Velocity { get; }
    public double Angle { get; }
    public Projectile(int id,bool pancake,Vec2 position,Vec2 velocity,double angle){Id=id;IsPancake=pancake;Position=position;Velocity=velocity;Angle=angle;}
    public bool IsOutside { get {
        // Outside once past the field edge by the rotated box extent, using |cos| and |sin| of the
        // angle.
        var w=IsPancake?30.0:50.0; var h=IsPancake?28.0:21.0; var c=Math.Abs(Math.Cos(Angle));var s=Math.Abs(Math.Sin(Angle));
        var hw=c*w+s*h;var hh=s*w+c*h;
        return Position.X<-hw||Position.X>480+hw||Position.Y<-hh||Position.Y>720+hh;}}
}
public sealed class ProjectileSpawner
{
    private readonly Random random;
    private int nextId;
    public ProjectileSpawner(int? seed=null)=>random=seed.HasValue?new Random(seed.Value):new Random();
    public void Reset()=>nextId=0;
    public Projectile Spawn(bool pancake,DifficultyController difficulty)
    {
        // A uniform point on the 2400-unit perimeter walked top, right, bottom and left; t = 600
        // gives (480, 120) aimed along -X.
        var t=random.NextDouble()*2400;
        Vec2 p; double baseAngle;
        if(t<480){p=new Vec2(t,0);baseAngle=Math.PI/2;}
        else if(t<1200){p=new Vec2(480,t-480);baseAngle=Math.PI;}
        else if(t<1680){p=new Vec2(1680-t,720);baseAngle=-Math.PI/2;}
        else {p=new Vec2(0,2400-t);baseAngle=0;}
        // Turns the inward direction by up to 45 degrees either way.
        var angle=baseAngle+(random.NextDouble()-0.5)*Math.PI/2;
        // Pancake speed is 150 to 250 whatever the level.
        var speed=(pancake?150:difficulty.MinBeerSpeed)+random.NextDouble()*100;
        // Ids start at 1 after each Reset.
        return new Projectile(++nextId,pancake,p,new Vec2(Math.Cos(angle),Math.Sin(angle))*speed,angle);
    }
}
