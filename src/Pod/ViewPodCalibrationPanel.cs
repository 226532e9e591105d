/*
 * Shows a stored audiometric calibration as a table of left and right levels in dB, filtered by
 * stimulus type and hearing level. FocusAcquired loads the profile and fills the type dropdown,
 * then TypeSelectionChanged fills the level dropdown and picks a default level.
 * LevelSelectionChanged rebuilds the table rows for the chosen type and level. Profile, levels and
 * the pooled row objects are shared state that all three read and change. FocusLost drops the
 * profile so that the next focus reloads it.
 */
using BGC.Audio.Audiometry;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Pod
{
    public class ViewPodCalibrationPanel : BGC.UI.Panels.ModePanel
    {
        [Header("Panel UI")]
        [SerializeField]
        private Button backButton = default;
        [SerializeField]
        private Dropdown typeDropdown = default;
        [SerializeField]
        private Dropdown levelDropdown = default;
        [SerializeField]
        private Text calibrationDateText = default;
        [SerializeField]
        private RectTransform tableContent = default;

        [Header("Prefabs")]
        [SerializeField]
        private GameObject freqRowPrefab = default;

        /// <summary>
        /// Pool of row instances that only grows. Rows beyond the current result set are kept but
        /// hidden.
        /// </summary>
        private List<GameObject> tableRowObjects = new List<GameObject>();

        private MenuManager menuManager = default;

        private CalibrationProfile profile = default;
        /// <summary>
        /// Parallels the level dropdown options one for one, in ascending order, so a dropdown
        /// index is also an index into this list. It is null when the selected type has no levels.
        /// </summary>
        private List<double> levels;

        #region Monobehavior

        private void Awake()
        {
            // The lambda reads menuManager only when clicked, so Initialize must have run before
            // the back button is used.
            backButton.onClick.AddListener(() => menuManager.PopWindowState());
            typeDropdown.onValueChanged.AddListener(TypeSelectionChanged);
            levelDropdown.onValueChanged.AddListener(LevelSelectionChanged);
        }

        #endregion

        #region API

        /// <summary>Provides a link to the parent menuManager so the panel can send events.</summary>
        public void Initialize(MenuManager menuManager) => this.menuManager = menuManager;

        #endregion

        #region Private methods

        private void TypeSelectionChanged(int newIndex)
        {
            if (profile is null)
                return;

            levelDropdown.ClearOptions();

            // A SortedSet removes duplicate levels shared by several frequencies and keeps them in
            // ascending order for the dropdown.
            var newLevels = new SortedSet<double>();

            // Index 0 is pure tone, 1 is narrowband, and any other index falls through to
            // broadband, which has level points but no frequencies.
            switch (newIndex)
            {
                // Pure Tone
                case 0:
                    foreach (var point in profile.PureTone.Points)
                    {
                        foreach (var rms in point.Levels.Points)
                        {
                            newLevels.Add(rms.LevelHL);
                        }
                    }
                    break;

                // Narrowband
                case 1:
                    foreach (var point in profile.Narrowband.Points)
                    {
                        foreach (var rms in point.Levels.Points)
                        {
                            newLevels.Add(rms.LevelHL);
                        }
                    }
                    break;

                // Broadband
                default:
                    foreach (var rms in profile.Broadband.Points)
                    {
                        newLevels.Add(rms.LevelHL);
                    }
                    break;
            }

            if (newLevels.Count > 0)
            {
                levels = newLevels.ToList();
                levelDropdown.AddOptions(levels.Select(d => $"{d} dB").ToList());

                // Picks the level nearest 70. Because the comparison is strict, a tie keeps the
                // lower level: with 60 and 80 both 10 away, 60 is chosen, and with 40, 65 and 75
                // the result is 65.
                var closest = levels[0];
                var closestIndex = 0;

                for (var i = 1; i < levels.Count; i++)
                {
                    if (System.Math.Abs(levels[i] - 70) < System.Math.Abs(closest - 70))
                    {
                        closest = levels[i];
                        closestIndex = i;
                    }
                }

                levelDropdown.value = closestIndex;
                // The direct call refreshes the table even when assigning the value raises no
                // change event, for example when the closest index equals the dropdown's current
                // one.
                LevelSelectionChanged(closestIndex);
            }

            else
            {
                // With no levels, the level dropdown stays empty and passing -1 makes
                // LevelSelectionChanged hide every row.
                levels = null;
                LevelSelectionChanged(-1);
            }
        }

        /// <summary>
        /// Converts an RMS ratio to decibels: an RMS of 1 gives 0 dB, 0.1 gives -20 dB, and 0 gives
        /// negative infinity.
        /// </summary>
        private static double RMSToDB(double rms) => 20 * System.Math.Log10(rms);

        private void LevelSelectionChanged(int newIndex)
        {
            // Every pooled row is hidden first, so stale rows vanish even when the guard below
            // returns early.
            foreach (var row in tableRowObjects)
            {
                row.SetActive(false);
            }

            if (profile is null ||
                levels is null ||
                newIndex < 0 ||
                newIndex >= levels.Count)
            {
                return;
            }

            var level = levels[newIndex];

            // Gather all the available frequencies and rms values
            var rows = new List<(double frequency, double leftRms, double rightRms)>();
            // The type comes from the dropdown's current value, not from an argument, so it must
            // already be set before this runs.
            switch (typeDropdown.value)
            {
                // Pure Tone
                case 0:
                    foreach (var point in profile.PureTone.Points)
                    {
                        foreach (var rms in point.Levels.Points)
                        {
                            // Exact equality works because level was taken from these same LevelHL
                            // values when the list was built.
                            if (rms.LevelHL == level)
                            {
                                rows.Add((point.Frequency, rms.LeftRMS, rms.RightRMS));
                            }
                        }
                    }
                    break;

                // Narrowband
                case 1:
                    foreach (var point in profile.Narrowband.Points)
                    {
                        foreach (var rms in point.Levels.Points)
                        {
                            if (rms.LevelHL == level)
                            {
                                rows.Add((point.Frequency, rms.LeftRMS, rms.RightRMS));
                            }
                        }
                    }
                    break;

                // Broadband
                default:
                    foreach (var rms in profile.Broadband.Points)
                    {
                        if (rms.LevelHL == level)
                        {
                            // -1 stands in for the missing frequency and is shown as "Broadband"
                            // below.
                            rows.Add((-1, rms.LeftRMS, rms.RightRMS));
                        }
                    }
                    break;
            }

            // Get game objects
            while (tableRowObjects.Count < rows.Count)
            {
                // New rows are created only when the pool is short, and they are parented under
                // tableContent without keeping world position.
                var row = Instantiate(freqRowPrefab, tableContent, false);
                row.SetActive(false);
                tableRowObjects.Add(row);
            }

            for (var i = 0; i < rows.Count; i++)
            {
                var (frequency, leftRms, rightRms) = rows[i];
                var rowObject = tableRowObjects[i];

                // Assumes the row prefab has Text components on its first three children:
                // frequency, left and right.
                var frequencyText = rowObject.transform.GetChild(0).GetComponent<Text>();
                var leftText = rowObject.transform.GetChild(1).GetComponent<Text>();
                var rightText = rowObject.transform.GetChild(2).GetComponent<Text>();

                frequencyText.text = frequency >= 0 ? $"{frequency} Hz" : "Broadband";
                // A NaN RMS means that ear has no value and shows "n/a". Other values are shown in
                // dB to one decimal place.
                leftText.text = double.IsNaN(leftRms) ? "n/a" : $"{RMSToDB(leftRms):F1} dB";
                rightText.text = double.IsNaN(rightRms) ? "n/a" : $"{RMSToDB(rightRms):F1} dB";

                rowObject.SetActive(true);
            }
        }

        #endregion

        #region Base Panel Methods

        public override void FocusAcquired()
        {
            // Reloaded on each focus, so a calibration saved while the panel was closed appears on
            // the next visit.
            profile = AudiometricCalibration.GetCustomCalibration();

            if (profile is null)
            {
                // With no calibration both dropdowns hold a single "n/a" entry; the handlers
                // return early because profile is null, and rows left from an earlier calibration
                // are hidden.
                typeDropdown.ClearOptions();
                typeDropdown.AddOptions(new List<string>() { "n/a" });
                typeDropdown.value = 0;

                levelDropdown.ClearOptions();
                levelDropdown.AddOptions(new List<string>() { "n/a" });
                levelDropdown.value = 0;

                calibrationDateText.text = "No Calibration";
                LevelSelectionChanged(-1);

                return;
            }

            typeDropdown.ClearOptions();
            typeDropdown.AddOptions(new List<string>() { "Pure Tone", "Narrowband", "Broadband" });
            typeDropdown.value = 0;

            // Shows the calibration date and time in the current culture's short formats.
            calibrationDateText.text = $"{profile.CalibrationDate.ToShortDateString()} {profile.CalibrationDate.ToShortTimeString()}";

            // Prefill options
            TypeSelectionChanged(0);
        }

        public override void FocusLost()
        {
            // Clearing the profile makes both selection handlers return early until FocusAcquired
            // runs again. Table rows are not hidden here, and that next FocusAcquired rebuilds
            // them.
            profile = null;

            typeDropdown.ClearOptions();
            levelDropdown.ClearOptions();
        }
        #endregion
    }
}
