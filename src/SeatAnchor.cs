/*
 * Holds and checks the data that keeps a player pinned to a table chair. SeatAnchor stores a
 * validated pose for one body and slot and writes it back each time Pin is called, for as long as
 * Keeps holds. SeatLayout gives the table-local chair position for each of 8 slots. SeatPlacement
 * has the gating checks and the root height used while seated.
 */
namespace BazaarCasino;

using System;

public sealed class SeatAnchor
{
 public readonly uint BodyId; public readonly int Slot; public readonly float X, Y, Z, Yaw;
 public SeatAnchor(uint body, int slot, float x, float y, float z, float yaw)
 {
  // The constructor rejects body 0, any slot outside 0–7, and non-finite coordinates by throwing.
  if (body == 0 || slot is < 0 or >= 8 || !Finite(x) || !Finite(y) || !Finite(z) || !Finite(yaw)) throw new ArgumentException("Invalid seat anchor");
  BodyId = body; Slot = slot; X = x; Y = y; Z = z; Yaw = yaw;
 }
 /// <summary>
 /// The anchor holds only while the same body is present, connected and alive, and the scene is not
 /// exiting.
 /// </summary>
 public bool Keeps(uint currentBody, bool connected, bool alive, bool sceneExiting) => currentBody == BodyId && connected && alive && !sceneExiting;
 /// <summary>
 /// Overwrites the caller's pose with the stored values.
 /// </summary>
 public void Pin(ref float x, ref float y, ref float z, ref float yaw) { x = X; y = Y; z = Z; yaw = Yaw; }
 private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

public readonly struct SeatPoint
{
 public readonly float x, z;
 public SeatPoint(float x, float z) { this.x = x; this.z = z; }
}

public static class SeatLayout
{
 public static SeatPoint Chair(TableKind kind, int slot)
 {
  if (slot is < 0 or >= 8) throw new ArgumentOutOfRangeException(nameof(slot));
  if (kind == TableKind.Blackjack)
  {
   // Blackjack chairs sit on an arc from −100° to +100° in steps of 200/7 ≈ 28.6°, on an ellipse
   // with radii 3.45 by 2.7. Slot 0 is at about (−3.40, 0.47) and slot 7 at about (3.40, 0.47).
   double angle = (-100 + slot * 200.0 / 7) * Math.PI / 180;
   return new SeatPoint((float)Math.Sin(angle) * 3.45f, -(float)Math.Cos(angle) * 2.7f);
  }
  // Roulette chairs form two rows of four at x −3, −1, 1 and 3. Slots 0–3 sit at z −2.85 and slots
  // 4–7 at z 2.85.
  if (kind == TableKind.Roulette) return new SeatPoint(-3 + 2 * (slot % 4), slot < 4 ? -2.85f : 2.85f);
  throw new ArgumentOutOfRangeException(nameof(kind));
 }
}

public static class SeatPlacement
{
 public static bool PauseMovement(bool seated, bool alive, bool inBazaar, bool sceneExiting) => seated && alive && inBazaar && !sceneExiting;
 public static bool Accept(uint body, uint currentBody, int slot, bool rootReturn, double x, double y, double z)
  => body != 0 && body == currentBody && slot is >= 0 and < 8 && rootReturn && Finite(x) && Finite(y) && Finite(z);
 public static float RootHeight(float capsuleHeight, float colliderBottomOffset)
 {
  // Half the capsule height is used when it is positive and finite; otherwise the collider bottom
  // offset is used.
  float radius = capsuleHeight > 0 && Finite(capsuleHeight) ? capsuleHeight * .5f : colliderBottomOffset;
  // The value is clamped to 0–12 and raised by 0.12, with a fallback of 0.12 if it is not finite.
  // For example, a capsule height of 2 gives 1.12.
  return Finite(radius) ? Math.Max(0, Math.Min(12, radius)) + .12f : .12f;
 }
 private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
