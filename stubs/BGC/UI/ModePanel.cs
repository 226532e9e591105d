// Stand-in for the BGC tools' menu panel base (BGC.UI.Panels.ModePanel): a screen told when it
// gains and loses focus.
using UnityEngine;

namespace BGC.UI.Panels
{
    public abstract class ModePanel : MonoBehaviour
    {
        public abstract void FocusAcquired();

        public abstract void FocusLost();
    }
}
