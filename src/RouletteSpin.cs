/*
 * Simulates a roulette ball and wheel from a seed. Every run with the same seed gives the same
 * frames and result. The constructor steps physics at 120 Hz for at most 2401 steps, about 20
 * seconds. It records every fourth step as a BallFrame for playback, stops early once the ball
 * rests in a pocket, and reads the winning pocket from the last frame's ball angle relative to the
 * wheel. Wrap and Pocket are the shared angle helpers for that final lookup.
 */
namespace BazaarCasino;

using System;
using System.Collections.Generic;

public struct BallFrame
{
 public float time, angle, radius, wheel;
 public BallFrame(float t, double a, double r, double w) { time = t; angle = (float)a; radius = (float)r; wheel = (float)w; }
}

public sealed class RouletteSpin
{
 public readonly List<BallFrame> frames = new();
 public int number, pocket;
 /// <summary>
 /// The last recorded frame's time, so this throws if called on an empty list; the constructor
 /// always adds frames.
 /// </summary>
 public float duration => frames[^1].time;
 public RouletteSpin(int seed)
 {
  var rng = new Random(seed);
  const double tau = Math.PI * 2;
  double ball = rng.NextDouble() * tau, speed = 6.8 + rng.NextDouble() * 2.4, spiral = .94, spiralV = 0, wheel = rng.NextDouble() * tau, wheelV = -.7 - rng.NextDouble() * .65;
  double nextKick = 2.7 + rng.NextDouble() * .5;
  int still = 0;
  for (int step = 0; step <= 2400; step++)
  {
   const double dt = 1.0 / 120;
   double time = step * dt, previous = wheelV;
   wheelV *= Math.Exp(-.002); wheel += wheelV * dt;
   // While the radius stays above 0.83, the ball runs the outer track and slows. Once it drops
   // below, it settles toward radius 0.8 and locks to the turning wheel.
   if (spiral > .83)
   {
    speed *= Math.Exp(-dt * .4);
    double a = Math.Min(.9, speed * speed * .055) - .72 - spiralV * 5;
    spiralV += a * dt; spiral += spiralV * dt;
    // The radius is capped at 0.94, and hitting the cap reverses the radial velocity at 55%
    // strength.
    if (spiral > .94) { spiral = .94; spiralV = -Math.Abs(spiralV) * .55; }
    // After each kick time, if the ball is below 0.93, its speed is cut to 65–87%, it is pushed
    // outward, and the next kick is set 0.23–0.55 s later.
    if (time >= nextKick && spiral < .93) { speed *= .65 + rng.NextDouble() * .22; spiralV = .07 + rng.NextDouble() * .1; nextKick = time + .23 + rng.NextDouble() * .32; }
   }
   else
   {
    spiral += (.8 - spiral) * 5 * dt;
    double rim = Wrap(ball - wheel + wheelV * dt);
    // The speed relative to the wheel is damped, and a sin(rim*37) term pulls it toward one of 37
    // evenly spaced pockets.
    double relative = speed - previous, a = relative - (relative * 5 + 2.8 * Math.Sin(rim * 37)) * dt;
    speed = a + wheelV;
    // This counts consecutive steps with almost no relative motion near a pocket centre. More than
    // 100 such steps, about 0.84 s, ends the spin.
    still = Math.Abs(a) < .003 && Math.Abs(Math.Sin(rim * 37)) < .025 ? still + 1 : 0;
   }
   ball += speed * dt;
   // Every fourth step is recorded, so playback runs at 30 frames per second.
   if (step % 4 == 0) frames.Add(new BallFrame((float)time, ball, spiral, wheel));
   // The stopping step is always appended, so duration ends exactly when the ball rests. The frame
   // may duplicate one just added.
   if (still > 100) { frames.Add(new BallFrame((float)time, ball, spiral, wheel)); break; }
  }
  var final = frames[^1]; pocket = Pocket((double)final.angle - final.wheel); number = Games.Wheel[pocket];
 }
 /// <summary>
 /// Wraps into [-π, π). For example, 4 becomes 4 − 2π ≈ −2.28.
 /// </summary>
 public static double Wrap(double angle) => angle - Math.Floor((angle + Math.PI) / (Math.PI * 2)) * Math.PI * 2;
 /// <summary>
 /// Adds half a pocket (2π/74) so each pocket is centred on its index, and the double modulo maps
 /// negatives into 0–36. For example, angle 0 gives floor(0.5) = 0, and −π gives floor(−18) = −18,
 /// which becomes 19.
 /// </summary>
 public static int Pocket(double angle) => ((int)Math.Floor((Wrap(angle) + Math.PI * 2 / 74) * 37 / (Math.PI * 2)) % 37 + 37) % 37;
}
