/*
 * Keeps a stack of window states and shows only the panel of the top one. Pushing unfocuses and
 * hides the panel it covers, then shows and focuses the new one; popping reverses this and
 * restores the panel left on top. Awake must run before any push: it hands each panel this manager
 * and starts both hidden.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the menu's screens and moves focus between them: the screen of the pushed state is shown
/// and focused, the one it covers loses focus and is hidden until its state is on top again.
/// </summary>
public class MenuManager : MonoBehaviour
{
    public enum WindowState
    {
        Pod_Calibration,
        Pod_ViewCalibration
    }

    [SerializeField]
    private PodCalibrationPanel podCalibrationPanel = null;
    [SerializeField]
    private Pod.ViewPodCalibrationPanel viewPodCalibrationPanel = null;

    /// <summary>
    /// The top of this stack is the only shown, focused panel; the others stay hidden until popped
    /// back to the top.
    /// </summary>
    private readonly Stack<WindowState> windowStates = new Stack<WindowState>();

    private void Awake()
    {
        podCalibrationPanel.Initialize(this);
        viewPodCalibrationPanel.Initialize(this);

        podCalibrationPanel.gameObject.SetActive(false);
        viewPodCalibrationPanel.gameObject.SetActive(false);
    }

    private BGC.UI.Panels.ModePanel GetPanel(WindowState windowState)
    {
        switch (windowState)
        {
            case WindowState.Pod_Calibration: return podCalibrationPanel;
            // Every state other than Pod_Calibration falls here, so a new enum member would show
            // the view panel.
            default: return viewPodCalibrationPanel;
        }
    }

    public void PushWindowState(WindowState windowState)
    {
        if (windowStates.Count > 0)
        {
            BGC.UI.Panels.ModePanel covered = GetPanel(windowStates.Peek());
            covered.FocusLost();
            covered.gameObject.SetActive(false);
        }

        windowStates.Push(windowState);
        BGC.UI.Panels.ModePanel panel = GetPanel(windowState);
        panel.gameObject.SetActive(true);
        panel.FocusAcquired();
    }

    public void PopWindowState()
    {
        // Popping an empty stack throws InvalidOperationException from Stack.Pop.
        BGC.UI.Panels.ModePanel panel = GetPanel(windowStates.Pop());
        panel.FocusLost();
        panel.gameObject.SetActive(false);

        if (windowStates.Count > 0)
        {
            BGC.UI.Panels.ModePanel uncovered = GetPanel(windowStates.Peek());
            uncovered.gameObject.SetActive(true);
            uncovered.FocusAcquired();
        }
    }
}
