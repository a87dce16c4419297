// Stand-in for Rewired, the game's input library: a player's buttons read the state that the host
// program sets for the coming frame.
using System.Collections.Generic;
using System.Linq;

namespace Rewired {
    public class Player {
        readonly HashSet<int> held = new HashSet<int>(), before = new HashSet<int>(), down = new HashSet<int>();
        int frame = -1;
        /// <summary>Stand-in only: the action ids held during the next frame.</summary>
        public void Hold(IEnumerable<int> actionIds) { held.Clear(); foreach (var id in actionIds) held.Add(id); }
        void Edges() {
            if (frame == UnityEngine.Time.frameCount) return;
            frame = UnityEngine.Time.frameCount;
            down.Clear(); foreach (var id in held.Where(id => !before.Contains(id))) down.Add(id);
            before.Clear(); before.UnionWith(held);
        }
        public bool GetButton(int actionId) { Edges(); return held.Contains(actionId); }
        public bool GetButtonDown(int actionId) { Edges(); return down.Contains(actionId); }
    }
}
