/*
 * Defines the settings entry for a battery stage that initializes the pod, with one editable
 * RequirePod flag shown as a Require Pod toggle. The stage always reports its values as valid and
 * always runs. It is neither testable nor visualizable, skips the standard editor, and adds
 * nothing to the input rectifier.
 */
using BGC.Parameters;
using BGC.Scripting;
using UnityEngine;

namespace Stimuli.Pod
{
    [PropertyChoiceTitle("Pod Initialization", "")]
    [PropertyChoiceInfo("Initialize the Pod stimulus delivery device.")]
    [BoolDisplay("RequirePod", "Require Pod", true)]
    public class PodInitializationStageInfo : BatteryStageInfo
    {
        [DisplayInputField("RequirePod")]
        public bool RequirePod { get; set; }

        public override string DisplayStageTypeText => "Pod Initialization";
        public override string DisplayText => "Pod Initialization";
        public override string DisplayName => "Pod Initialization";
        public override bool IsTestable => false;
        public override bool IsVisualizable => false;
        public override bool UsesStandardEditor => false;

        public override bool CurrentValuesValid()
        {
            return true;
        }

        public override bool GetShouldRun(GlobalRuntimeContext globalContext)
        {
            return true;
        }

        public override void UpdateStateVarRectifier(InputRectificationContainer rectifier)
        {
            
        }
    }
}
