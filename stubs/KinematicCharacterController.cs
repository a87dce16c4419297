// Stand-in for the character controller library the game's bodies move with: the motor places its
// body where it is told.
namespace KinematicCharacterController {
    public sealed class KinematicCharacterMotor : UnityEngine.MonoBehaviour {
        public void SetPosition(UnityEngine.Vector3 position) => transform.position = position;
    }
}
